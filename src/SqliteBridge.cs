/*
 * Keeps a per-user SQLite database for offline point-of-sale data and exposes it through methods
 * that take strings and return JSON strings. The constructor fixes the file path, builds one
 * connection string and creates the schema. Each method that touches the database then opens its
 * own short-lived connection from that string. Three paths share the schema: a keyed JSON cache in
 * pos_offline_data, an outbox of orders flagged by is_synced, and generic upsert and read methods.
 * Those generic methods pass a table name through SanitizeTableName, find its JSON column with
 * GetContentColumnName and read its real columns with GetGenericColumns before building SQL.
 * Failures come back as JSON with success false rather than as exceptions, except in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AlmeBex
{
    /// <summary>
    /// Callers see only strings going in and JSON strings coming out. Result objects keep the
    /// lower-case property names exactly as written in the anonymous types, because JsonSerializer
    /// leaves names unchanged by default.
    /// </summary>
    [ComVisible(true)]
    public class SqliteBridge
    {
        /// <summary>
        /// Used to build the connection string. After that it is read only by GetStatus.
        /// </summary>
        private readonly string _dbPath;
        /// <summary>
        /// Built once in the constructor. Each database method opens and disposes its own
        /// connection from it, so no connection or transaction is held between calls.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Throws if the folder or database cannot be created, unlike the public methods, which
        /// catch their errors.
        /// </summary>
        public SqliteBridge()
        {
            // Places the file in the current user's local application data folder, so each user
            // account gets its own database.
            string appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlmeBex");
            // SQLite creates a missing database file but not missing folders, so the folder must
            // exist first. CreateDirectory does nothing when it already exists.
            Directory.CreateDirectory(appDir);
            _dbPath = Path.Combine(appDir, "telterio_offline.db");

            // ReadWriteCreate creates the file on first run and opens the existing file for
            // reading and writing afterwards.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = _dbPath,
                Mode = SqliteOpenMode.ReadWriteCreate
            };
            _connectionString = builder.ToString();

            // Runs on every construction. CREATE TABLE IF NOT EXISTS leaves existing tables and
            // their rows as they are, so a column added to a CREATE statement below never reaches
            // a database file that already has that table. GetGenericColumns therefore reads the
            // columns actually present rather than assuming them.
            InitializeDatabase();
        }

        private void InitializeDatabase()
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            // journal_mode = WAL is recorded in the database file, so it also applies to later
            // connections. pos_offline_data is keyed by kind, store and id together, so the same
            // id may exist under several kinds or stores. The other tables keep the full record as
            // text in one JSON column; plain columns beside it that no SQL here writes stay at
            // their default or NULL.
            string createSql = @"
    PRAGMA journal_mode = WAL;
    PRAGMA synchronous = FULL;

    -- Durable store-scoped POS cache/outbox. Independent of fiscal payment tables.
    CREATE TABLE IF NOT EXISTS pos_offline_data (
        kind TEXT NOT NULL, id TEXT NOT NULL, store_id TEXT NOT NULL,
        record_json TEXT NOT NULL, updated_at TEXT NOT NULL,
        PRIMARY KEY (kind, store_id, id)
    );

    -- 1-10: POS & Sipariş Core
    CREATE TABLE IF NOT EXISTS orders (id TEXT PRIMARY KEY, store_id TEXT, order_data TEXT NOT NULL, total_amount REAL DEFAULT 0, is_synced INTEGER DEFAULT 0, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS order_items (id TEXT PRIMARY KEY, order_id TEXT NOT NULL, product_id TEXT, item_json TEXT NOT NULL, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS order_activities (id TEXT PRIMARY KEY, order_id TEXT NOT NULL, activity_json TEXT NOT NULL, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS order_priorities (id TEXT PRIMARY KEY, order_id TEXT NOT NULL, priority INTEGER DEFAULT 0, note TEXT, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS order_item_modifiers (id TEXT PRIMARY KEY, order_item_id TEXT NOT NULL, modifier_json TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS products (id TEXT PRIMARY KEY, store_id TEXT NOT NULL, category_id TEXT, product_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS categories (id TEXT PRIMARY KEY, store_id TEXT NOT NULL, name TEXT, sort_order INTEGER DEFAULT 0, category_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS product_modifier_groups (id TEXT PRIMARY KEY, store_id TEXT, product_id TEXT, group_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS product_modifiers (id TEXT PRIMARY KEY, group_id TEXT, modifier_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS pos_payments (id TEXT PRIMARY KEY, order_id TEXT, store_id TEXT NOT NULL, payment_type TEXT, amount REAL DEFAULT 0, is_synced INTEGER DEFAULT 0, created_at TEXT NOT NULL);

    -- 11-20: Masalar, Garson & Kasa
    CREATE TABLE IF NOT EXISTS table_regions (id TEXT PRIMARY KEY, store_id TEXT NOT NULL, name TEXT, sort_order INTEGER DEFAULT 0, region_json TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS restaurant_tables (id TEXT PRIMARY KEY, region_id TEXT, store_id TEXT NOT NULL, table_number TEXT, status TEXT, table_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS waiter_calls (id TEXT PRIMARY KEY, table_id TEXT, store_id TEXT NOT NULL, status TEXT, call_json TEXT NOT NULL, is_synced INTEGER DEFAULT 0, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS reservations (id TEXT PRIMARY KEY, store_id TEXT NOT NULL, table_id TEXT, customer_name TEXT, reservation_time TEXT, status TEXT, reservation_json TEXT NOT NULL, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS cash_drawer_transactions (id TEXT PRIMARY KEY, store_id TEXT NOT NULL, shift_id TEXT, transaction_type TEXT, amount REAL DEFAULT 0, drawer_json TEXT NOT NULL, is_synced INTEGER DEFAULT 0, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS register_shift_sessions (id TEXT PRIMARY KEY, store_id TEXT NOT NULL, user_id TEXT, opening_balance REAL DEFAULT 0, closing_balance REAL DEFAULT 0, session_json TEXT NOT NULL, is_synced INTEGER DEFAULT 0, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS z_reports (id TEXT PRIMARY KEY, store_id TEXT NOT NULL, report_date TEXT, total_sales REAL DEFAULT 0, report_json TEXT NOT NULL, is_synced INTEGER DEFAULT 0, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS pos_audit_logs (id TEXT PRIMARY KEY, store_id TEXT NOT NULL, user_id TEXT, action TEXT, log_json TEXT NOT NULL, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS store_settings (key TEXT PRIMARY KEY, store_id TEXT, value_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS site_contents (id TEXT PRIMARY KEY, key TEXT NOT NULL, content_json TEXT NOT NULL, updated_at TEXT NOT NULL);

    -- 21-30: Cari, Stok & Reçete
    CREATE TABLE IF NOT EXISTS cari_customers (id TEXT PRIMARY KEY, store_id TEXT NOT NULL, name TEXT, phone TEXT, balance REAL DEFAULT 0, customer_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS cari_transactions (id TEXT PRIMARY KEY, customer_id TEXT NOT NULL, order_id TEXT, amount REAL DEFAULT 0, transaction_type TEXT, is_synced INTEGER DEFAULT 0, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS inventory_items (id TEXT PRIMARY KEY, store_id TEXT NOT NULL, name TEXT, current_stock REAL DEFAULT 0, item_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS recipes (id TEXT PRIMARY KEY, store_id TEXT NOT NULL, product_id TEXT NOT NULL, recipe_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS recipe_ingredients (id TEXT PRIMARY KEY, recipe_id TEXT NOT NULL, inventory_item_id TEXT NOT NULL, quantity REAL DEFAULT 0, ingredient_json TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS inventory_transactions (id TEXT PRIMARY KEY, inventory_item_id TEXT NOT NULL, quantity_change REAL DEFAULT 0, is_synced INTEGER DEFAULT 0, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS customer_loyalty_wallets (id TEXT PRIMARY KEY, customer_id TEXT NOT NULL, store_id TEXT NOT NULL, points_balance REAL DEFAULT 0, wallet_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS loyalty_point_transactions (id TEXT PRIMARY KEY, wallet_id TEXT NOT NULL, order_id TEXT, points REAL DEFAULT 0, is_synced INTEGER DEFAULT 0, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS campaign_rules (id TEXT PRIMARY KEY, store_id TEXT NOT NULL, title TEXT, rule_json TEXT NOT NULL, is_active INTEGER DEFAULT 1, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS pricing_packages (id TEXT PRIMARY KEY, title TEXT NOT NULL, package_json TEXT NOT NULL, is_active INTEGER DEFAULT 1, updated_at TEXT NOT NULL);

    -- 31-40: E-Fatura, Pazaryeri & Kurye
    CREATE TABLE IF NOT EXISTS store_einvoice_settings (id TEXT PRIMARY KEY, store_id TEXT NOT NULL, setting_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS einvoice_documents (id TEXT PRIMARY KEY, order_id TEXT, store_id TEXT NOT NULL, invoice_number TEXT, status TEXT, document_json TEXT NOT NULL, is_synced INTEGER DEFAULT 0, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS couriers (id TEXT PRIMARY KEY, store_id TEXT, full_name TEXT, phone TEXT, status TEXT, courier_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS courier_telemetries (id TEXT PRIMARY KEY, courier_id TEXT NOT NULL, latitude REAL, longitude REAL, telemetry_json TEXT NOT NULL, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS courier_settlement_transactions (id TEXT PRIMARY KEY, courier_id TEXT NOT NULL, amount REAL DEFAULT 0, transaction_json TEXT NOT NULL, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS courier_performance_reviews (id TEXT PRIMARY KEY, courier_id TEXT NOT NULL, rating REAL DEFAULT 0, review_json TEXT NOT NULL, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS courier_agreement_templates (id TEXT PRIMARY KEY, title TEXT, template_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS stores (id TEXT PRIMARY KEY, name TEXT, slug TEXT, store_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS store_marketplace_integrations (id TEXT PRIMARY KEY, store_id TEXT NOT NULL, provider TEXT NOT NULL, is_active INTEGER DEFAULT 1, integration_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS marketplace_order_syncs (id TEXT PRIMARY KEY, store_id TEXT NOT NULL, provider TEXT NOT NULL, sync_json TEXT NOT NULL, created_at TEXT NOT NULL);

    -- 41-50: Webhook, Bölge & Finans
    CREATE TABLE IF NOT EXISTS marketplace_webhook_logs (id TEXT PRIMARY KEY, provider TEXT, log_json TEXT NOT NULL, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS store_settlement_transactions (id TEXT PRIMARY KEY, store_id TEXT NOT NULL, amount REAL DEFAULT 0, transaction_json TEXT NOT NULL, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS store_agreement_versions (id TEXT PRIMARY KEY, store_id TEXT NOT NULL, version_json TEXT NOT NULL, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS store_module_subscriptions (id TEXT PRIMARY KEY, store_id TEXT NOT NULL, module_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS regions (id TEXT PRIMARY KEY, city TEXT, district TEXT, region_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS region_monthly_targets (id TEXT PRIMARY KEY, region_id TEXT NOT NULL, target_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS credits (id TEXT PRIMARY KEY, manager_id TEXT NOT NULL, balance REAL DEFAULT 0, credit_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS credit_transactions (id TEXT PRIMARY KEY, manager_id TEXT NOT NULL, amount REAL DEFAULT 0, transaction_json TEXT NOT NULL, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS credit_requests (id TEXT PRIMARY KEY, manager_id TEXT NOT NULL, amount REAL DEFAULT 0, request_json TEXT NOT NULL, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS merchant_applications (id TEXT PRIMARY KEY, company_name TEXT, application_json TEXT NOT NULL, created_at TEXT NOT NULL);

    -- 51-65: Sistem, Güvenlik, Destek & Kuyruk
    CREATE TABLE IF NOT EXISTS admin_alert_settings (id TEXT PRIMARY KEY, setting_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS alert_histories (id TEXT PRIMARY KEY, alert_json TEXT NOT NULL, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS activity_filter_presets (id TEXT PRIMARY KEY, user_id TEXT NOT NULL, preset_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS admin_audit_logs (id TEXT PRIMARY KEY, user_id TEXT, action TEXT, log_json TEXT NOT NULL, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS admin_role_permissions (id TEXT PRIMARY KEY, role TEXT NOT NULL, permission_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS report_schedules (id TEXT PRIMARY KEY, name TEXT, schedule_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS report_dispatch_logs (id TEXT PRIMARY KEY, schedule_id TEXT, log_json TEXT NOT NULL, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS security_login_events (id TEXT PRIMARY KEY, user_id TEXT, event_json TEXT NOT NULL, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS push_device_tokens (id TEXT PRIMARY KEY, user_id TEXT NOT NULL, token_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS client_telemetry_logs (id TEXT PRIMARY KEY, client_id TEXT, telemetry_json TEXT NOT NULL, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS integration_logos (id TEXT PRIMARY KEY, provider TEXT NOT NULL, logo_data TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS support_tickets (id TEXT PRIMARY KEY, user_id TEXT, subject TEXT, ticket_json TEXT NOT NULL, updated_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS support_ticket_messages (id TEXT PRIMARY KEY, ticket_id TEXT NOT NULL, message_json TEXT NOT NULL, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS site_content_histories (id TEXT PRIMARY KEY, key TEXT NOT NULL, history_json TEXT NOT NULL, created_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS sync_queue (id INTEGER PRIMARY KEY AUTOINCREMENT, entity_type TEXT NOT NULL, action_type TEXT NOT NULL, payload_json TEXT NOT NULL, is_synced INTEGER DEFAULT 0, created_at TEXT NOT NULL);";

            using var cmd = conn.CreateCommand();
            cmd.CommandText = createSql;
            // ExecuteNonQuery runs the statements in the text one after another. If one fails, the
            // exception leaves the constructor, and the statements before it stay applied.
            cmd.ExecuteNonQuery();
        }

        public string SaveOfflineData(string kind, string id, string storeId, string recordJson)
        {
            // A blank or null storeId is refused before any database work, and that result carries
            // no error field.
            if (string.IsNullOrWhiteSpace(storeId)) return JsonSerializer.Serialize(new { success = false });
            try
            {
                using var conn=new SqliteConnection(_connectionString);conn.Open();
                // Upsert keyed on (kind, store_id, id). Saving the same triple again replaces
                // record_json and updated_at in place, so the row count does not grow.
                using var cmd=conn.CreateCommand();cmd.CommandText=@"INSERT INTO pos_offline_data (kind, id, store_id, record_json, updated_at)
VALUES ($kind, $id, $store, $record, $updated)
ON CONFLICT(kind, store_id, id) DO UPDATE SET
    record_json = excluded.record_json, updated_at = excluded.updated_at;";
                // recordJson is stored as given, without parsing. updated_at is a UTC round-trip
                // string; every value has the same Z suffix and fixed-width fraction, so text
                // comparison matches time order, which PurgeCompletedOfflineData relies on.
                cmd.Parameters.AddWithValue("$kind",kind);cmd.Parameters.AddWithValue("$id",id);cmd.Parameters.AddWithValue("$store",storeId);cmd.Parameters.AddWithValue("$record",recordJson);cmd.Parameters.AddWithValue("$updated",DateTime.UtcNow.ToString("o"));cmd.ExecuteNonQuery();return JsonSerializer.Serialize(new{success=true});
            } catch(Exception ex){return JsonSerializer.Serialize(new{success=false,error=ex.Message});}
        }
        /// <summary>
        /// Returns the stored record_json strings for one kind and store, unparsed. There is no
        /// ORDER BY, so row order is not fixed, and an unknown kind gives success true with an
        /// empty list.
        /// </summary>
        public string GetOfflineData(string kind, string storeId)
        {
            if (string.IsNullOrWhiteSpace(storeId)) return JsonSerializer.Serialize(new { success = false });
            try
            {
                // record_json is NOT NULL, so GetString(0) yields a string for every row.
                using var conn=new SqliteConnection(_connectionString);conn.Open();using var cmd=conn.CreateCommand();cmd.CommandText="SELECT record_json FROM pos_offline_data WHERE kind = $kind AND store_id = $store";cmd.Parameters.AddWithValue("$kind",kind);cmd.Parameters.AddWithValue("$store",storeId);using var reader=cmd.ExecuteReader();var list=new List<string>();while(reader.Read())list.Add(reader.GetString(0));return JsonSerializer.Serialize(new{success=true,records=list});
            } catch(Exception ex){return JsonSerializer.Serialize(new{success=false,error=ex.Message});}
        }
        /// <summary>
        /// Counts unsynced orders that belong to no store. It reuses the JSON output of
        /// GetUnsyncedOrders instead of querying, so it depends on that method's store_id and
        /// order_data property names.
        /// </summary>
        public string GetUnassignedOfflineCount()
        {
            try
            {
                // If GetUnsyncedOrders reports failure, or any exception other than the
                // JsonException caught per row occurs, the bare catch yields success false without
                // a count or error text.
                using var doc=JsonDocument.Parse(GetUnsyncedOrders());if(!doc.RootElement.GetProperty("success").GetBoolean())return JsonSerializer.Serialize(new{success=false});var count=0;
                foreach(var row in doc.RootElement.GetProperty("orders").EnumerateArray()) {
                    // An order counts only if its store_id is blank and its order_data names no
                    // store, neither as a top-level storeId nor inside an openPayload object. For
                    // example, store_id "" with order_data {"openPayload":{"storeId":"s1"}} is
                    // skipped. order_data that is not valid JSON throws JsonException, which is
                    // caught here, so that order is counted.
                    if(string.IsNullOrWhiteSpace(row.GetProperty("store_id").GetString())) { try{using var payload=JsonDocument.Parse(row.GetProperty("order_data").GetString()!);var root=payload.RootElement;if(root.TryGetProperty("storeId",out var canonical)&&!string.IsNullOrWhiteSpace(canonical.GetString()))continue;if(root.TryGetProperty("openPayload",out var open)&&open.ValueKind==JsonValueKind.Object&&open.TryGetProperty("storeId",out canonical)&&!string.IsNullOrWhiteSpace(canonical.GetString()))continue;}catch(JsonException){}count++; }
                }
                return JsonSerializer.Serialize(new{success=true,count});
            }catch{return JsonSerializer.Serialize(new{success=false});}
        }

        public string SaveOfflineOrder(string orderId, string storeId, string orderDataJson, double totalAmount)
        {
            try
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();

                using var cmd = conn.CreateCommand();
                // On conflict, order_data, total_amount and created_at are replaced and is_synced
                // goes back to 0, so an order edited after it was synced is sent again. store_id
                // keeps its stored value. Because created_at is refreshed, a re-saved order moves
                // to the end of the ORDER BY created_at list in GetUnsyncedOrders.
                cmd.CommandText = @"
    INSERT INTO orders (id, store_id, order_data, total_amount, is_synced, created_at)
    VALUES ($id, $store_id, $order_data, $total_amount, 0, $created_at)
    ON CONFLICT(id) DO UPDATE SET
        order_data = $order_data,
        total_amount = $total_amount,
        is_synced = 0,
        created_at = $created_at;";

                cmd.Parameters.AddWithValue("$id", orderId);
                // A null storeId is stored as an empty string, which GetUnsyncedOrders returns
                // unchanged and GetUnassignedOfflineCount treats as no store.
                cmd.Parameters.AddWithValue("$store_id", storeId ?? "");
                cmd.Parameters.AddWithValue("$order_data", orderDataJson);
                cmd.Parameters.AddWithValue("$total_amount", totalAmount);
                // Uses the same UTC round-trip format as the other timestamps, so sorting
                // created_at as text puts the oldest first.
                cmd.Parameters.AddWithValue("$created_at", DateTime.UtcNow.ToString("o"));

                cmd.ExecuteNonQuery();
                return JsonSerializer.Serialize(new { success = true, id = orderId });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Returns every order with is_synced 0, oldest created_at first, with order_data as the
        /// raw stored JSON string. An order leaves this list when MarkOrderSynced is called for it,
        /// and comes back whenever SaveOfflineOrder saves it again.
        /// </summary>
        public string GetUnsyncedOrders()
        {
            try
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();

                using var cmd = conn.CreateCommand();
                // created_at is compared as text. Every value is a UTC round-trip string of the
                // same width, so text order is time order.
                cmd.CommandText = "SELECT id, store_id, order_data, total_amount, created_at FROM orders WHERE is_synced = 0 ORDER BY created_at ASC";

                using var reader = cmd.ExecuteReader();
                var list = new List<object>();
                while (reader.Read())
                {
                    // A NULL store_id becomes an empty string, so callers never see null for a row
                    // without a store.
                    list.Add(new
                    {
                        id = reader.GetString(0),
                        store_id = reader.IsDBNull(1) ? "" : reader.GetString(1),
                        order_data = reader.GetString(2),
                        total_amount = reader.GetDouble(3),
                        created_at = reader.GetString(4)
                    });
                }
                return JsonSerializer.Serialize(new { success = true, orders = list });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Sets is_synced to 1 for one order. affected is 0 when no order has that id, yet the
        /// result still reports success true, so callers must read affected to tell the two cases
        /// apart.
        /// </summary>
        public string MarkOrderSynced(string orderId)
        {
            try
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();

                using var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE orders SET is_synced = 1 WHERE id = $id";
                cmd.Parameters.AddWithValue("$id", orderId);
                int affected = cmd.ExecuteNonQuery();

                return JsonSerializer.Serialize(new { success = true, affected = affected });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Delegates to SaveBatchEntities for products, so productsJson must be a JSON array of
        /// objects, each stored under its id property.
        /// </summary>
        public string SaveProductCatalog(string storeId, string productsJson)
        {
            return SaveBatchEntities("products", storeId, productsJson);
        }

        /// <summary>
        /// Returns product_json strings for one store, or for all stores when storeId is empty or
        /// null.
        /// </summary>
        public string GetProductCatalog(string storeId)
        {
            return GetGenericEntities("products", storeId);
        }

        /// <summary>
        /// Upserts one record into a listed table. An unknown table name is not rejected:
        /// SanitizeTableName turns it into products, so the record lands there. Tables with no case
        /// in GetContentColumnName make that call throw, and the result is success false with the
        /// exception message.
        /// </summary>
        public string SaveGenericEntity(string tableName, string id, string storeId, string jsonPayload)
        {
            try
            {
                // Only table names from the fixed list reach the interpolated SQL, and values are
                // passed only as parameters. Only the key, store and time columns that the table
                // has are written.
                string safeTable = SanitizeTableName(tableName);
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();

                using var cmd = conn.CreateCommand();
                // The JSON column name is needed first because GetGenericColumns splices it into
                // all three SQL fragments.
                string columnName = GetContentColumnName(safeTable);
                var written = GetGenericColumns(conn, safeTable, columnName);
                // For store_settings this becomes INSERT INTO store_settings (key, store_id,
                // value_json, updated_at) VALUES ($id, $store_id, $json_payload, $updated_at) ON
                // CONFLICT(key) DO UPDATE SET value_json = $json_payload, updated_at =
                // $updated_at. The id argument therefore fills the key column, and store_id is
                // never changed on conflict.
                cmd.CommandText = $@"
    INSERT INTO {safeTable} ({written.Columns})
    VALUES ({written.Values})
    ON CONFLICT({written.Key}) DO UPDATE SET
        {written.Updates};";

                cmd.Parameters.AddWithValue("$id", id);
                cmd.Parameters.AddWithValue("$store_id", storeId ?? "");
                cmd.Parameters.AddWithValue("$json_payload", jsonPayload);
                // Goes into updated_at, or into created_at on tables that have only that column,
                // so a re-save there moves created_at forward.
                cmd.Parameters.AddWithValue("$updated_at", DateTime.UtcNow.ToString("o"));

                cmd.ExecuteNonQuery();
                return JsonSerializer.Serialize(new { success = true, id = id, table = safeTable });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Upserts each element of a JSON array into one table inside a single transaction, using
        /// the same SQL as SaveGenericEntity. Each element must be a JSON object. Its id property
        /// is the row key, or a new GUID when absent, so an element sent twice without an id makes
        /// two rows.
        /// </summary>
        public string SaveBatchEntities(string tableName, string storeId, string jsonArrayPayload)
        {
            try
            {
                string safeTable = SanitizeTableName(tableName);
                string columnName = GetContentColumnName(safeTable);

                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                // Column discovery runs before BeginTransaction. Microsoft.Data.Sqlite refuses to
                // execute a command that has no Transaction set while its connection has a pending
                // transaction, and the command inside GetGenericColumns sets none.
                var written = GetGenericColumns(conn, safeTable, columnName);

                using var transaction = conn.BeginTransaction();
                using var cmd = conn.CreateCommand();
                // Required for the same reason. It also ties every insert to the single commit
                // below.
                cmd.Transaction = transaction;
                cmd.CommandText = $@"
    INSERT INTO {safeTable} ({written.Columns})
    VALUES ({written.Values})
    ON CONFLICT({written.Key}) DO UPDATE SET
        {written.Updates};";

                // The JSON literal null gives a null array, which commits nothing and reports
                // count 0. A payload that is not a JSON array throws here, so the method returns
                // success false before any insert.
                var items = JsonSerializer.Deserialize<JsonElement[]>(jsonArrayPayload);
                string now = DateTime.UtcNow.ToString("o");

                if (items != null)
                {
                    foreach (var item in items)
                    {
                        // JsonElement.ToString returns a string id without its quotes and a
                        // numeric id as its raw text, so "id":"7" and "id":7 both give key 7. An
                        // element that is not an object makes TryGetProperty throw, which fails
                        // the whole batch.
                        string itemId = item.TryGetProperty("id", out var idProp) ? idProp.ToString() : Guid.NewGuid().ToString();

                        // The command is reused for every item, so the previous item's parameters
                        // are cleared first. Without this, each parameter name would be added
                        // twice.
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("$id", itemId);
                        cmd.Parameters.AddWithValue("$store_id", storeId ?? "");
                        cmd.Parameters.AddWithValue("$json_payload", item.GetRawText());
                        // All items in one call share this single timestamp.
                        cmd.Parameters.AddWithValue("$updated_at", now);

                        cmd.ExecuteNonQuery();
                    }
                }

                // Reached only if every item was written. An exception earlier skips Commit, and
                // disposing the transaction rolls it back, so a failed batch leaves none of its
                // items behind.
                transaction.Commit();
                // count is the array length, including elements that updated existing rows instead
                // of adding new ones.
                return JsonSerializer.Serialize(new { success = true, table = safeTable, count = items?.Length ?? 0 });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Returns the JSON column of each row in a listed table. Unknown names fall back to
        /// products, and tables with no JSON column fail, the same as for the save methods.
        /// </summary>
        public string GetGenericEntities(string tableName, string storeId)
        {
            try
            {
                string safeTable = SanitizeTableName(tableName);
                string columnName = GetContentColumnName(safeTable);

                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                // Only the key name and whether the table has store_id are used here; the INSERT
                // fragments are discarded.
                var (key, storeScoped, _, _, _) = GetGenericColumns(conn, safeTable, columnName);

                using var cmd = conn.CreateCommand();
                // An empty or null storeId matches every row, so the caller gets records from all
                // stores. Any other value filters to that store only. A table without a store_id
                // column belongs to no store, and every row is returned.
                cmd.CommandText = $@"SELECT {key}, {(storeScoped ? "store_id" : "NULL")}, {columnName} FROM {safeTable}{(storeScoped ? " WHERE store_id = $store_id OR $store_id = ''" : "")}";
                // Example: storeId "s1" makes the test store_id = 's1' OR 's1' = '', which is true
                // only for s1 rows. A null storeId becomes '', which makes the second test true
                // for every row. There is no ORDER BY, so row order is not fixed.
                cmd.Parameters.AddWithValue("$store_id", storeId ?? "");

                using var reader = cmd.ExecuteReader();
                var list = new List<string>();
                while (reader.Read())
                {
                    // Only the JSON content column is returned. The key and store_id columns are
                    // selected but not included in the result.
                    list.Add(reader.GetString(2));
                }

                return JsonSerializer.Serialize(new { success = true, table = safeTable, records = list });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Deletes cached records of one kind and store that are marked completed and were last
        /// saved more than olderThanDays days ago. Records with no completion mark are never
        /// removed here.
        /// </summary>
        public string PurgeCompletedOfflineData(string kind, string storeId, int olderThanDays = 7)
        {
            // Unlike SaveOfflineData and GetOfflineData, this refusal includes an error message.
            if (string.IsNullOrWhiteSpace(storeId)) return JsonSerializer.Serialize(new { success = false, error = "storeId zorunludur" });
            try
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                // json_extract returns 1 for a JSON true, so the first test matches both
                // completed: true and completed: 1. The second test matches the string "true", and
                // the third matches status "completed". A row whose record_json is not valid JSON
                // can make json_extract raise an error, which fails the whole DELETE with success
                // false.
                cmd.CommandText = @"DELETE FROM pos_offline_data 
                WHERE kind = @kind 
                AND store_id = @store_id 
                AND updated_at < @threshold 
                AND (json_extract(record_json, '$.completed') = 1 
                     OR json_extract(record_json, '$.completed') = 'true' 
                     OR json_extract(record_json, '$.status') = 'completed')";
                // Microsoft.Data.Sqlite accepts the @ prefix just like the $ prefix used elsewhere
                // in this class.
                cmd.Parameters.AddWithValue("@kind", kind);
                cmd.Parameters.AddWithValue("@store_id", storeId);
                // With the default of 7, the threshold is now minus seven days, so a completed
                // record saved three days ago stays. A value of 0 removes every completed record
                // saved before now, and a negative value moves the threshold into the future. Both
                // sides of the comparison are UTC round-trip text.
                cmd.Parameters.AddWithValue("@threshold", DateTime.UtcNow.AddDays(-olderThanDays).ToString("o"));

                int affected = cmd.ExecuteNonQuery();
                return JsonSerializer.Serialize(new { success = true, rows_purged = affected });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, error = ex.Message });
            }
        }

        private static string SanitizeTableName(string tableName)
        {
            // The returned name is always one of the literals below, and it is what gets
            // interpolated into SQL. Matching ignores case through ToLowerInvariant. Null and any
            // unlisted name, including pos_offline_data, become products: "Orders" gives orders,
            // while "orders;--" gives products.
            string lower = (tableName ?? "products").ToLowerInvariant();
            return lower switch
            {
                "products" or "categories" or "stores" or
                "orders" or "order_items" or "order_activities" or "order_priorities" or "order_item_modifiers" or
                "product_modifier_groups" or "product_modifiers" or
                "table_regions" or "restaurant_tables" or "waiter_calls" or "reservations" or
                "cash_drawer_transactions" or "register_shift_sessions" or "z_reports" or "pos_audit_logs" or
                "store_settings" or "site_contents" or "site_content_histories" or
                "cari_customers" or "cari_transactions" or "inventory_items" or "recipes" or "recipe_ingredients" or
                "inventory_transactions" or "customer_loyalty_wallets" or "loyalty_point_transactions" or
                "campaign_rules" or "pricing_packages" or "store_einvoice_settings" or "einvoice_documents" or
                "couriers" or "courier_telemetries" or "courier_settlement_transactions" or "courier_performance_reviews" or
                "courier_agreement_templates" or "store_marketplace_integrations" or "marketplace_order_syncs" or
                "marketplace_webhook_logs" or "store_settlement_transactions" or "store_agreement_versions" or
                "store_module_subscriptions" or "regions" or "region_monthly_targets" or "credits" or "credit_transactions" or "credit_requests" or "merchant_applications" or "admin_alert_settings" or "alert_histories" or "activity_filter_presets" or
                "admin_audit_logs" or "admin_role_permissions" or "report_schedules" or "report_dispatch_logs" or
                "security_login_events" or "push_device_tokens" or "client_telemetry_logs" or "integration_logos" or
                "support_tickets" or "support_ticket_messages" or "sync_queue" or "pos_payments" => lower,
                _ => "products"
            };
        }

        /// <summary>
        /// The result must be the JSON-holding column of the table that SanitizeTableName returned.
        /// Tables without a case here, such as pos_payments, hold no JSON column, and the generic
        /// methods refuse them.
        /// </summary>
        private static string GetContentColumnName(string tableName)
        {
            // Column names spliced into SQL come only from the literals here. Besides
            // pos_payments, the names order_priorities, cari_transactions, inventory_transactions
            // and loyalty_point_transactions pass SanitizeTableName but reach the throw, so
            // generic calls on them return success false.
            return tableName switch
            {
                "orders" => "order_data",
                "order_items" => "item_json",
                "order_activities" => "activity_json",
                "order_item_modifiers" => "modifier_json",
                "products" => "product_json",
                "categories" => "category_json",
                "product_modifier_groups" => "group_json",
                "product_modifiers" => "modifier_json",
                "table_regions" => "region_json",
                "restaurant_tables" => "table_json",
                "cash_drawer_transactions" => "drawer_json",
                "register_shift_sessions" => "session_json",
                "cari_customers" => "customer_json",
                "inventory_items" => "item_json",
                "recipes" => "recipe_json",
                "recipe_ingredients" => "ingredient_json",
                "z_reports" => "report_json",
                "reservations" => "reservation_json",
                "store_einvoice_settings" => "setting_json",
                "einvoice_documents" => "document_json",
                "customer_loyalty_wallets" => "wallet_json",
                "campaign_rules" => "rule_json",
                "pricing_packages" => "package_json",
                "couriers" => "courier_json",
                "courier_telemetries" => "telemetry_json",
                "courier_settlement_transactions" => "transaction_json",
                "courier_performance_reviews" => "review_json",
                "courier_agreement_templates" => "template_json",
                "stores" => "store_json",
                "store_marketplace_integrations" => "integration_json",
                "marketplace_order_syncs" => "sync_json",
                "marketplace_webhook_logs" => "log_json",
                "store_settlement_transactions" => "transaction_json",
                "store_agreement_versions" => "version_json",
                "store_module_subscriptions" => "module_json",
                "regions" => "region_json",
                "region_monthly_targets" => "target_json",
                "credits" => "credit_json",
                "credit_transactions" => "transaction_json",
                "credit_requests" => "request_json",
                "merchant_applications" => "application_json",
                "admin_alert_settings" => "setting_json",
                "alert_histories" => "alert_json",
                "activity_filter_presets" => "preset_json",
                "admin_audit_logs" => "log_json",
                "admin_role_permissions" => "permission_json",
                "report_schedules" => "schedule_json",
                "report_dispatch_logs" => "log_json",
                "security_login_events" => "event_json",
                "push_device_tokens" => "token_json",
                "client_telemetry_logs" => "telemetry_json",
                "integration_logos" => "logo_data",
                "support_tickets" => "ticket_json",
                "support_ticket_messages" => "message_json",
                "site_content_histories" => "history_json",
                "waiter_calls" => "call_json",
                "pos_audit_logs" => "log_json",
                "site_contents" => "content_json",
                "store_settings" => "value_json",
                "sync_queue" => "payload_json",
                _ => throw new NotSupportedException($"{tableName} tablosunda JSON sütunu yok")
            };
        }

        /// <summary>
        /// The generic methods name only the columns the table has. Key is id, or key where the
        /// table has no id (store_settings). The written columns are the key, store_id where the
        /// table has one, the JSON column, and updated_at, else created_at, where it has either. A
        /// row saved again goes back to is_synced 0 where the table has that column.
        /// </summary>
        private static (string Key, bool StoreScoped, string Columns, string Values, string Updates) GetGenericColumns(SqliteConnection conn, string tableName, string columnName)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT name FROM pragma_table_info($table)";
            cmd.Parameters.AddWithValue("$table", tableName);
            using var reader = cmd.ExecuteReader();
            var names = new HashSet<string>();
            while (reader.Read()) names.Add(reader.GetString(0));

            // Every table in the schema has an id column except store_settings, which is keyed by
            // key.
            string key = names.Contains("id") ? "id" : "key";
            bool storeScoped = names.Contains("store_id");
            // Prefers updated_at, falls back to created_at, and uses no time column when the table
            // has neither, as with integration_logos.
            string? time = names.Contains("updated_at") ? "updated_at" : names.Contains("created_at") ? "created_at" : null;
            // Example for orders (id, store_id, order_data, total_amount, is_synced, created_at):
            // Columns is id, store_id, order_data, created_at; Values is $id, $store_id,
            // $json_payload, $updated_at; Updates is order_data = $json_payload, created_at =
            // $updated_at, is_synced = 0. total_amount is not written, so a new order saved this
            // way keeps its default 0.
            return (key, storeScoped,
                $"{key}, {(storeScoped ? "store_id, " : "")}{columnName}{(time == null ? "" : ", " + time)}",
                $"$id, {(storeScoped ? "$store_id, " : "")}$json_payload{(time == null ? "" : ", $updated_at")}",
                $"{columnName} = $json_payload{(time == null ? "" : $", {time} = $updated_at")}{(names.Contains("is_synced") ? ", is_synced = 0" : "")}");
        }

        /// <summary>
        /// Reports fixed text and counts together with the path and the current UTC time. It does
        /// not open the database, so it succeeds even when the file cannot be reached.
        /// </summary>
        public string GetStatus()
        {
            return JsonSerializer.Serialize(new { success = true, dbPath = _dbPath, engine = "SQLite 3 Master Telterio Platform Schema - All 65 Domain Tables (Microsoft.Data.Sqlite)", tablesCount = 65, timestamp = DateTime.UtcNow.ToString("o") });
        }
    }
}
