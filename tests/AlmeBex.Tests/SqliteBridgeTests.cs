/*
 * Tests call SqliteBridge through its string-returning methods and parse each reply as JSON,
 * asserting on fields such as success, records, count and rows_purged. Each test instance makes a
 * fresh temp folder, points XDG_DATA_HOME at it and only then builds its bridge, so every test
 * starts from an empty database. Dispose releases pooled SQLite connections before deleting that
 * folder. Small helpers pull the records array or the unassigned-order count out of a reply.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using AlmeBex;
using Microsoft.Data.Sqlite;
using Xunit;

namespace AlmeBex.Tests;

/// <summary>
/// Calls SqliteBridge as page script does and reads its JSON. Each test gets its own empty
/// per-user data folder; the tests of this class run one after another, so the process-wide
/// XDG_DATA_HOME is never shared.
/// </summary>
public class SqliteBridgeTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each instance gets its own folder
    /// name.
    /// </summary>
    private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "almebex-test-" + Guid.NewGuid().ToString("N"));
    private readonly SqliteBridge _bridge;

    public SqliteBridgeTests()
    {
        // On Linux LocalApplicationData follows XDG_DATA_HOME, and only an existing folder counts.
        Directory.CreateDirectory(_dataHome);
        // This must come before the bridge is built; the status test expects the database file
        // under this folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        _bridge = new SqliteBridge();
    }

    public void Dispose()
    {
        // Pooled connections can keep the database file open, and on Windows an open file makes
        // the recursive delete fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dataHome, recursive: true);
    }

    private static JsonElement Json(string result) => JsonDocument.Parse(result).RootElement;

    /// <summary>
    /// Each element of records is expected to be a string holding one stored JSON payload, hence
    /// the null-forgiving operator.
    /// </summary>
    private static string[] Records(string result) =>
        Json(result).GetProperty("records").EnumerateArray().Select(r => r.GetString()!).ToArray();

    /// <summary>
    /// Unassigned means an unsynced order whose store cannot be found; the tests below pin down
    /// which orders count.
    /// </summary>
    private int UnassignedCount() => Json(_bridge.GetUnassignedOfflineCount()).GetProperty("count").GetInt32();

    [Fact]
    public void OfflineRecordsAreSavedReadAndPurged()
    {
        Assert.True(Json(_bridge.SaveOfflineData("cart", "c1", "s1", "{\"n\":1}")).GetProperty("success").GetBoolean());
        // Same kind, id and store as the first save, so this replaces it; only the second payload
        // is read back.
        _bridge.SaveOfflineData("cart", "c1", "s1", "{\"n\":2,\"completed\":true}");

        Assert.Equal(new[] { "{\"n\":2,\"completed\":true}" }, Records(_bridge.GetOfflineData("cart", "s1")));

        Assert.Equal(1, Json(_bridge.PurgeCompletedOfflineData("cart", "s1", 0)).GetProperty("rows_purged").GetInt32());
        Assert.Empty(Records(_bridge.GetOfflineData("cart", "s1")));
    }

    [Fact]
    public void OfflineOrdersWaitInTheOutboxUntilSynced()
    {
        _bridge.SaveOfflineOrder("o1", "s1", "{\"storeId\":\"s1\"}", 12.5);
        _bridge.SaveOfflineOrder("o2", "", "{}", 3);

        var orders = Json(_bridge.GetUnsyncedOrders()).GetProperty("orders");
        Assert.Equal(new[] { "o1", "o2" }, orders.EnumerateArray().Select(o => o.GetProperty("id").GetString()));
        Assert.Equal(12.5, orders[0].GetProperty("total_amount").GetDouble());
        Assert.Equal(1, UnassignedCount());

        // Once o2 is synced it leaves the unsynced list and the count falls to 0, so only unsynced
        // orders are counted.
        Assert.Equal(1, Json(_bridge.MarkOrderSynced("o2")).GetProperty("affected").GetInt32());
        Assert.Equal("o1", Json(_bridge.GetUnsyncedOrders()).GetProperty("orders")[0].GetProperty("id").GetString());
        Assert.Equal(0, UnassignedCount());
    }

    [Fact]
    public void ProductCatalogIsSavedAndReadPerStore()
    {
        // Both a numeric id and a string id are accepted, and count is the number of array
        // elements stored.
        var saved = Json(_bridge.SaveProductCatalog("s1", "[{\"id\":1,\"name\":\"Çay\"},{\"id\":\"p2\"}]"));
        Assert.Equal(2, saved.GetProperty("count").GetInt32());
        _bridge.SaveProductCatalog("s2", "[{\"id\":\"p3\"}]");

        // Sorting ordinally means the test does not depend on the order the bridge returns rows
        // in.
        Assert.Equal(new[] { "{\"id\":\"p2\"}", "{\"id\":1,\"name\":\"Çay\"}" },
            Records(_bridge.GetProductCatalog("s1")).OrderBy(r => r, StringComparer.Ordinal));
        // An empty store id reads every store's products, 2 from s1 plus 1 from s2, unlike
        // GetOfflineData, which refuses it.
        Assert.Equal(3, Records(_bridge.GetProductCatalog("")).Length);
    }

    [Fact]
    public void DomainTablesTakeSingleAndBatchWrites()
    {
        var single = Json(_bridge.SaveGenericEntity("categories", "k1", "s1", "{\"id\":\"k1\",\"v\":1}"));
        Assert.Equal("categories", single.GetProperty("table").GetString());
        // The batch takes each element's id as its key, so k1 is overwritten with v 2 and k2 is
        // added.
        _bridge.SaveBatchEntities("categories", "s1", "[{\"id\":\"k1\",\"v\":2},{\"id\":\"k2\"}]");
        _bridge.SaveGenericEntity("categories", "k3", "s2", "{\"id\":\"k3\"}");

        Assert.Equal(new[] { "{\"id\":\"k1\",\"v\":2}", "{\"id\":\"k2\"}" },
            Records(_bridge.GetGenericEntities("categories", "s1")).OrderBy(r => r, StringComparer.Ordinal));
        // Categories go into their own table, so the s1 product catalog stays empty.
        Assert.Empty(Records(_bridge.GetProductCatalog("s1")));
    }

    [Fact]
    public void StatusNamesTheDatabaseInTheUsersDataFolder()
    {
        var status = Json(_bridge.GetStatus());
        Assert.True(status.GetProperty("success").GetBoolean());
        string dbPath = status.GetProperty("dbPath").GetString()!;
        Assert.Equal(Path.Combine(_dataHome, "AlmeBex"), Path.GetDirectoryName(dbPath));
        Assert.True(File.Exists(dbPath));
    }

    [Fact]
    public void BlankStoreIdIsRefused()
    {
        // A store id of only whitespace is refused just like an empty one.
        Assert.False(Json(_bridge.SaveOfflineData("cart", "c1", " ", "{}")).GetProperty("success").GetBoolean());
        Assert.False(Json(_bridge.GetOfflineData("cart", "")).GetProperty("success").GetBoolean());
        Assert.False(Json(_bridge.PurgeCompletedOfflineData("cart", "")).GetProperty("success").GetBoolean());
    }

    [Fact]
    public void PurgeRemovesOnlyOldCompletedRecordsOfThatKindAndStore()
    {
        // Records a, b and c count as completed (true, the string "true", status completed); d
        // does not, e is another kind and f another store.
        _bridge.SaveOfflineData("cart", "a", "s1", "{\"completed\":true}");
        _bridge.SaveOfflineData("cart", "b", "s1", "{\"completed\":\"true\"}");
        _bridge.SaveOfflineData("cart", "c", "s1", "{\"status\":\"completed\"}");
        _bridge.SaveOfflineData("cart", "d", "s1", "{\"completed\":false,\"status\":\"open\"}");
        _bridge.SaveOfflineData("note", "e", "s1", "{\"completed\":true}");
        _bridge.SaveOfflineData("cart", "f", "s2", "{\"completed\":true}");

        Assert.Equal(0, Json(_bridge.PurgeCompletedOfflineData("cart", "s1", 1)).GetProperty("rows_purged").GetInt32());
        Assert.Equal(3, Json(_bridge.PurgeCompletedOfflineData("cart", "s1", 0)).GetProperty("rows_purged").GetInt32());

        Assert.Equal(new[] { "{\"completed\":false,\"status\":\"open\"}" }, Records(_bridge.GetOfflineData("cart", "s1")));
        Assert.Single(Records(_bridge.GetOfflineData("note", "s1")));
        Assert.Single(Records(_bridge.GetOfflineData("cart", "s2")));
    }

    [Fact]
    public void UnassignedCountSkipsOrdersWhosePayloadNamesAStore()
    {
        // Expected unassigned are blank, whose ids are whitespace or absent, and broken, whose
        // payload is not JSON; top and open name s1, and assigned has its column set.
        _bridge.SaveOfflineOrder("top", "", "{\"storeId\":\"s1\"}", 1);
        _bridge.SaveOfflineOrder("open", "", "{\"openPayload\":{\"storeId\":\"s1\"}}", 1);
        _bridge.SaveOfflineOrder("blank", "", "{\"storeId\":\" \",\"openPayload\":{}}", 1);
        _bridge.SaveOfflineOrder("broken", "", "not json", 1);
        _bridge.SaveOfflineOrder("assigned", "s1", "not json", 1);

        Assert.Equal(2, UnassignedCount());
    }

    [Fact]
    public void SyncedOrderSavedAgainGoesBackToTheOutbox()
    {
        // Saving o1 again after it was synced puts it back among unsynced orders with the new
        // payload.
        _bridge.SaveOfflineOrder("o1", "s1", "{}", 1);
        _bridge.MarkOrderSynced("o1");
        _bridge.SaveOfflineOrder("o1", "s1", "{\"edited\":true}", 2);

        Assert.Equal("{\"edited\":true}", Json(_bridge.GetUnsyncedOrders()).GetProperty("orders")[0].GetProperty("order_data").GetString());
    }

    [Fact]
    public void DomainTablesAreWrittenThroughTheColumnsTheyHave()
    {
        // stores has no store_id, orders has created_at for updated_at, store_settings is keyed by key.
        _bridge.SaveGenericEntity("stores", "s1", "s1", "{\"id\":\"s1\"}");
        // The test expects exactly one unsynced order after this batch, the sync mark and the
        // single write of o1 below.
        _bridge.SaveBatchEntities("orders", "s1", "[{\"id\":\"o1\"}]");
        _bridge.MarkOrderSynced("o1");
        _bridge.SaveGenericEntity("orders", "o1", "s1", "{\"id\":\"o1\"}");
        _bridge.SaveGenericEntity("store_settings", "theme", "s1", "{\"v\":1}");
        _bridge.SaveBatchEntities("store_settings", "s1", "[{\"id\":\"theme\",\"v\":2}]");

        // Reading with s2 still returns the s1 store.
        Assert.Equal(new[] { "{\"id\":\"s1\"}" }, Records(_bridge.GetGenericEntities("stores", "s2")));
        Assert.Equal(new[] { "{\"id\":\"o1\"}" }, Records(_bridge.GetGenericEntities("orders", "s1")));
        Assert.Single(Json(_bridge.GetUnsyncedOrders()).GetProperty("orders").EnumerateArray());
        // The batch element's id, theme, matches the key of the single write, so it replaces that
        // row.
        Assert.Equal(new[] { "{\"id\":\"theme\",\"v\":2}" }, Records(_bridge.GetGenericEntities("store_settings", "s1")));
        // Reading sync_queue succeeds even though nothing was written to it.
        Assert.True(Json(_bridge.GetGenericEntities("sync_queue", "s1")).GetProperty("success").GetBoolean());

        // pos_payments has no JSON column, so a payload is never written into its amount.
        Assert.False(Json(_bridge.SaveGenericEntity("pos_payments", "p1", "s1", "{\"amount\":5}")).GetProperty("success").GetBoolean());
        // Reading pos_payments is refused as well, not only writing.
        Assert.False(Json(_bridge.GetGenericEntities("pos_payments", "s1")).GetProperty("success").GetBoolean());
    }

    [Fact]
    public void BatchThatFailsWritesNothing()
    {
        // A JSON object that is not an array is refused.
        Assert.False(Json(_bridge.SaveBatchEntities("categories", "s1", "{\"id\":\"k1\"}")).GetProperty("success").GetBoolean());
        Assert.False(Json(_bridge.SaveBatchEntities("categories", "s1", "[{\"id\":\"k2\"},5]")).GetProperty("success").GetBoolean());

        Assert.Empty(Records(_bridge.GetGenericEntities("categories", "s1")));
    }

    [Fact]
    public void UnknownTableReadsAndWritesProducts()
    {
        // An unknown table name falls back to products, and the reply names products as the table
        // written.
        Assert.Equal("products", Json(_bridge.SaveGenericEntity("no_such_table", "p1", "s1", "{\"id\":\"p1\"}")).GetProperty("table").GetString());

        Assert.Equal(new[] { "{\"id\":\"p1\"}" }, Records(_bridge.GetProductCatalog("s1")));
        // Reading an unknown name such as Bogus also reads products.
        Assert.Equal(new[] { "{\"id\":\"p1\"}" }, Records(_bridge.GetGenericEntities("Bogus", "s1")));
    }
}
