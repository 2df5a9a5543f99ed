/*
 * Checks a remote latest.yml for a version newer than the running assembly and asks the user
 * through a dialog. If the user agrees, it streams the new exe to the temp folder and writes a
 * batch script that kills the running processes and copies the file over the current exe. It then
 * starts that script and shuts the application down. CheckForUpdatesAsync is the entry point,
 * called directly or from the loop that StartPeriodicCheck starts, and one shared semaphore lets
 * only one check run at a time. DownloadAndInstallAsync runs on the dispatcher, so its progress
 * window and message boxes use WPF directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace AlmeBex;

/// <summary>
/// AlmeBex otomatik güncelleme hizmeti.
///
/// İş Akışı:
/// 1. Arka planda veya istek üzerine latest.yml dosyasını kontrol eder.
/// 2. Mevcut sürüm (çalışan derlemenin sürümü) ile kıyaslama yapar.
/// 3. Daha güncel sürüm varsa; kullanıcıyı modal diyaloguyla uyarır.
/// 4. Kullanıcı onay verirse yeni exe arka planda indirilir.
/// 5. İndirme tamamlandığında DownloadProgressWindow kapatılır.
/// 6. Geçici bat betiği çalıştırılarak mevcut exe üzerine yazılır ve kiosk yeniden başlatılır.
/// </summary>
public static class UpdaterService
{
    private const string UpdateBaseUrl  = "https://kiosk-updates.example/downloads/updates/";
    private const string LatestYmlUrl   = "https://kiosk-updates.example/downloads/updates/latest.yml";

    /// <summary>
    /// A count of 1 combined with a zero-wait acquire makes overlapping checks drop out instead of
    /// queueing.
    /// </summary>
    private static readonly SemaphoreSlim _checkLock = new(1, 1);
    /// <summary>
    /// Kept so that a later StartPeriodicCheck call can stop the previous loop.
    /// </summary>
    private static CancellationTokenSource? _periodicCts;

    /// <summary>
    /// Belirtilen aralıkla arka planda otomatik güncelleme kontrolü başlatır.
    /// </summary>
    public static void StartPeriodicCheck(Window owner, TimeSpan interval)
    {
        // Cancelling the old source ends any earlier loop, so repeated calls leave a single loop
        // running.
        _periodicCts?.Cancel();
        _periodicCts = new CancellationTokenSource();
        var token = _periodicCts.Token;

        // The loop waits before checking, so the first check happens one full interval after the
        // call, not immediately.
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Cancelling during the delay throws OperationCanceledException, which the
                    // catch below turns into leaving the loop.
                    await Task.Delay(interval, token);
                    if (token.IsCancellationRequested)
                        break;

                    // Other exceptions are swallowed, so one failed check does not stop later
                    // ones.
                    await CheckForUpdatesAsync(owner, silentIfUpToDate: true);
                }
                catch (OperationCanceledException) { break; }
                catch { /* yoksay */ }
            }
        }, token);
    }

    /// <summary>
    /// Manuel veya otomatik güncelleme denetimi.
    /// latest.yml dosyasını getirir, sürümü yüksekse kullanıcıyı bilgilendirir (y/n).
    /// Onaya bağlı olarak yeni sürümü indirip kurar ve yeniden başlatır.
    /// </summary>
    public static async Task CheckForUpdatesAsync(Window? owner = null, bool silentIfUpToDate = true)
    {
        // With a zero timeout, if another check already holds the lock, this call returns at once
        // and does nothing.
        if (!await _checkLock.WaitAsync(0))
            return;

        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

            // Cache-buster ile önbelleksiz latest.yml oku
            var cacheBust = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The millisecond timestamp makes every URL unique, e.g. latest.yml?t=1700000000000,
            // so intermediate caches cannot return a stale file.
            var ymlUrl = $"{LatestYmlUrl}?t={cacheBust}";

            using var req = new HttpRequestMessage(HttpMethod.Get, ymlUrl);
            req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
            {
                NoCache  = true,
                NoStore  = true,
                MustRevalidate = true
            };
            req.Headers.Pragma.ParseAdd("no-cache");

            using var resp = await client.SendAsync(req);
            // A failed status is handled like "no update" and shows no message, even for a manual
            // check.
            if (!resp.IsSuccessStatusCode)
                return;

            var yaml = await resp.Content.ReadAsStringAsync();
            var remoteVersion  = ParseVersion(yaml);
            // An assembly without a version is treated as 0.0.0.
            var currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

            // ParseVersion returns 0.0.0 for an unreadable file, so a malformed latest.yml always
            // ends here and never starts an update.
            if (remoteVersion <= currentVersion)
            {
                // Zaten güncel
                if (!silentIfUpToDate && owner is not null)
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        MessageBox.Show(
                            owner,
                            "Uygulamanız en güncel sürümde.",
                            "Güncelleme Kontrolü",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    });
                }
                return;
            }

            // Yeni sürüm bulundu: Kullanıcıyı modal pencereyle uyar
            // InvokeAsync hands back the lambda's task; awaiting that too holds the lock until an
            // accepted download has finished.
            await await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                // Yes is the default button, so pressing Enter accepts the update.
                var result = MessageBox.Show(
                    owner!,
                    $"AlmeBex için en güncel sürüm mevcut (v{remoteVersion}).\n\nMevcut Sürümünüz: v{currentVersion}\n\nUygulamayı şimdi doğrudan en güncel sürüme (v{remoteVersion}) yükseltmek ister misiniz?",
                    "Telterio Güncelleme Mevcut",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information,
                    MessageBoxResult.Yes);

                if (result == MessageBoxResult.Yes)
                {
                    await DownloadAndInstallAsync(yaml, remoteVersion, client, owner!);
                }
            });
        }
        catch
        {
            // Ağ hataları vs. yoksay
        }
        finally
        {
            // Runs on every path, including the early returns, so the next check can take the
            // lock.
            _checkLock.Release();
        }
    }

    private static async Task DownloadAndInstallAsync(string yaml, Version newVersion, HttpClient client, Window owner)
    {
        // Falls back to AlmeBex.exe when no path line exists; the value is appended as is to the
        // base URL.
        var downloadPath = ParsePath(yaml);
        var cacheBust = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // En güncel exe dosyasının adresi
        var downloadUrl = $"{UpdateBaseUrl}{downloadPath}?t={cacheBust}";
        // Putting the version in the name, e.g. AlmeBex_Latest_2.1.0.0.exe, keeps downloads apart;
        // FileMode.Create below overwrites a leftover file with the same name.
        var tempExe = Path.Combine(Path.GetTempPath(), $"AlmeBex_Latest_{newVersion}.exe");
        DownloadProgressWindow? progress = null;

        try
        {
            // İndirme İlerleme penceresini aç
            progress = new DownloadProgressWindow(owner);
            progress.Show();

            using var downloadClient = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            using var downloadRequest = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
            downloadRequest.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true,
                MustRevalidate = true
            };
            downloadRequest.Headers.Pragma.ParseAdd("no-cache");

            // ResponseHeadersRead lets the body stream in chunks instead of buffering the whole
            // exe in memory before reading starts.
            using var response = await downloadClient.SendAsync(downloadRequest, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // Without a Content-Length header the total is 0 and the progress window is never
            // updated, but the download still completes.
            var totalBytes = response.Content.Headers.ContentLength ?? 0;
            await using var stream = await response.Content.ReadAsStreamAsync();
            await using var fileStream = new FileStream(tempExe, FileMode.Create, FileAccess.Write, FileShare.None);

            var buffer = new byte[81920];
            var totalRead = 0L;
            int bytesRead;

            // Each pass writes only the bytes actually read; e.g. after 40 full reads of 81,920
            // bytes toward a 10,000,000-byte file, SetProgress receives 3,276,800 and 10,000,000.
            while ((bytesRead = await stream.ReadAsync(buffer)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                totalRead += bytesRead;

                if (totalBytes > 0)
                {
                    progress.SetProgress(totalRead, totalBytes);
                }
            }

            // İndirme bitti - İlerleme penceresini kapat
            progress.Close();

            // Mevcut exe dosyasının üzerine yazıp yeniden başlatacak betiği hazırla
            var currentExe = GetCurrentExePath();
            // The name is fixed, so each update overwrites the script left by a previous run.
            var batchPath = Path.Combine(Path.GetTempPath(), "telterio_update.bat");

            // Kilitli dosya (file lock) hatasını önlemek için güçlü bat denemesi döngüsü
            var batchText = $@"@echo off
chcp 65001 >nul
echo ========================================================
echo AlmeBex En Son Surume Guncelleniyor: v{newVersion}
echo Lutfen bekleyin, eski surecler kapatiliyor...
echo ========================================================

:: Calisan eski Kiosk ve Donanim kopru sureclerini zorla sonlandir (kiosk /T olmadan: bu betik onun alt sureci)
taskkill /F /IM AlmeBex.exe >nul 2>&1
taskkill /F /IM NexPrintBridge.exe /T >nul 2>&1
timeout /t 2 /nobreak >nul

:: Dosya kilitli kalma riskine karsi 15 denemelik kopyalama dongusu
set retry=0
:copy_loop
copy /Y ""{tempExe}"" ""{currentExe}"" >nul 2>&1
if %errorlevel% equ 0 goto copy_done

set /a retry+=1
if %retry% geq 15 goto copy_failed
echo Dosya kilidi cozuluyor, tekrar deneniyor (%retry%/15)...
timeout /t 1 /nobreak >nul
goto copy_loop

:copy_done
echo Guncelleme basariyla tamamlandi. Yeni surum baslatiliyor...
timeout /t 1 /nobreak >nul
start """" ""{currentExe}""
del ""{tempExe}"" >nul 2>&1
(goto) 2>nul & del ""%~0""
exit /b 0

:copy_failed
echo HATA: Guncel dosya kopyalanamadi! Lutfen uygulamayi Yonetici olarak calistirip tekrar deneyin.
:: Kiosk kapali kalmasin: eski surum yeniden baslatilir
start """" ""{currentExe}""
exit /b 1";

            // The script retries the copy up to 15 times, one second apart, to wait for the exe
            // lock to clear. On success it starts the new exe and deletes both the temp exe and
            // itself. After the last failure it restarts the old exe, so the kiosk is not left
            // closed.
            await File.WriteAllTextAsync(batchPath, batchText, Encoding.UTF8);

            MessageBox.Show(
                owner,
                $"En güncel sürüm (v{newVersion}) başarıyla indirildi!\nUygulama kapatılıp yeni sürüm hemen başlatılacak.",
                "İndirme Tamamlandı",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // The message box above blocks, so the script starts only after the user dismisses it;
            // the script then force-kills this process.
            Process.Start(new ProcessStartInfo("cmd.exe", $"/C \"{batchPath}\"")
            {
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            });

            // Exe kilitli kalmalarını önlemek için kiosk uygulamasını kapat
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            progress?.Close();
            MessageBox.Show(
                owner,
                "Güncelleme indirilemedi:\n" + ex.Message,
                "İndirme Hatası",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            // Removes a partial or unused download so a truncated exe is not left in the temp
            // folder.
            if (File.Exists(tempExe))
                File.Delete(tempExe);
        }
    }

    private static string GetCurrentExePath()
    {
        // The main module's file name is only a fallback; if both are null, the exception reaches
        // the catch in DownloadAndInstallAsync and shows an error.
        return Environment.ProcessPath ??
               Process.GetCurrentProcess().MainModule?.FileName ??
               throw new InvalidOperationException("Exe yolu alınamadı.");
    }

    // ---------------------------------------------------------------------
    //  Helpers
    // ---------------------------------------------------------------------

    private static Version ParseVersion(string yaml)
    {
        // Multiline makes ^ and $ match per line, so "version: 2.1.0" gives 2.1.0, and Trim drops
        // a trailing \r from Windows line endings. Values that Version.TryParse rejects, such as
        // "3" or "2.1.0-beta", give 0.0.0.
        var m = Regex.Match(yaml, @"^version:\s*(.+)$", RegexOptions.Multiline);
        return m.Success && Version.TryParse(m.Groups[1].Value.Trim(), out var v)
            ? v
            : new Version(0, 0, 0);
    }

    private static string ParsePath(string yaml)
    {
        // Uses the same per-line matching as ParseVersion; only the first path line counts.
        var m = Regex.Match(yaml, @"^path:\s*(.+)$", RegexOptions.Multiline);
        return m.Success ? m.Groups[1].Value.Trim() : "AlmeBex.exe";
    }
}
