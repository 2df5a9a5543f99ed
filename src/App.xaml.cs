/*
 * Runs two startup tasks and one exit task for the WPF application. On startup it writes the
 * assembly's version into the current user's uninstall registry entry. It then ends any running
 * NexPrintBridge processes and launches a new one from the application folder. The static process
 * field holds that launched process from OnStartup to OnExit, so only that process is killed on
 * shutdown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using Microsoft.Win32;

namespace AlmeBex;

public partial class App : Application
{
    private static Process? _bridgeProcess;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        UpdateRegistryVersion();
        StartNexPrintBridge();
    }

    private static void UpdateRegistryVersion()
    {
        try
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            if (version == null) return;
            var versionStr = $"{version.Major}.{version.Minor}.{version.Build}";

            // The key is opened for writing. If the uninstall entry does not exist, OpenSubKey
            // returns null and nothing is written, because this code never creates the key.
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AlmeBex", true);
            key?.SetValue("DisplayVersion", versionStr);
        }
        catch (Exception)
        {
            // Registry guncellemesi basarisizsa sessizce devam et
        }
    }

    private static void StartNexPrintBridge()
    {
        try
        {
            // eski instance'lari temizle
            foreach (var proc in Process.GetProcessesByName("NexPrintBridge"))
            {
                // Each old instance gets up to one second to exit before the new bridge starts. A
                // failure on one process is ignored so the loop still reaches the rest.
                try { proc.Kill(entireProcessTree: true); proc.WaitForExit(1000); }
                catch { }
            }

            var baseDir = AppDomain.CurrentDomain.BaseDirectory;

            // Bridge iki konumda aranir:
            // 1) uygulamanin ayni dizininde
            // 2) assets/ alt dizinde
            var bridgePath = Path.Combine(baseDir, "NexPrintBridge.exe");
            if (!File.Exists(bridgePath))
            {
                bridgePath = Path.Combine(baseDir, "assets", "NexPrintBridge.exe");
            }
            // When neither location has the executable, the method returns and the field stays
            // null.
            if (!File.Exists(bridgePath)) return;

            // Process.Start can return null when no new process is started, so OnExit checks for
            // null.
            _bridgeProcess = Process.Start(new ProcessStartInfo
            {
                FileName = bridgePath,
                WorkingDirectory = Path.GetDirectoryName(bridgePath) ?? baseDir,
                UseShellExecute = true,
            });
        }
        catch (Exception)
        {
            // Bridge baslatma hatasi ana uygulamanin baslamasini engellememeli
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            if (_bridgeProcess != null && !_bridgeProcess.HasExited)
                _bridgeProcess.Kill(entireProcessTree: true);
        }
        catch (Exception) { }
        base.OnExit(e);
    }
}
