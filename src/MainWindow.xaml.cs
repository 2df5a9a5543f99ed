using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;

namespace AlmeBex;

/// <summary>
/// Tam ekran kiosk penceresi: POS sayfasını gösterir ve sayfa betiğine SqliteBridge'i verir.
/// </summary>
public partial class MainWindow : Window
{
    private const string PosUrl = "https://pos.example/";

    public MainWindow()
    {
        Title = "AlmeBex";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowState = WindowState.Maximized;

        var webView = new Microsoft.Web.WebView2.Wpf.WebView2();
        Content = webView;

        var splash = new SplashWindow();
        splash.Show();

        // The splash closes once, after the POS page's first navigation, or when the start fails.
        void CloseSplash(object? sender, EventArgs e)
        {
            webView.NavigationCompleted -= CloseSplash;
            splash.Close();
        }
        webView.NavigationCompleted += CloseSplash;

        Loaded += async (s, e) =>
        {
            try
            {
                // WebView2 keeps its data in the same per-user folder as SqliteBridge, because the
                // exe's folder may not be writable. The customer display shares this environment.
                string appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlmeBex");
                var env = await CoreWebView2Environment.CreateAsync(null, appDir);
                await webView.EnsureCoreWebView2Async(env);
                webView.CoreWebView2.AddHostObjectToScript("sqliteBridge", new SqliteBridge());
                webView.Source = new Uri(PosUrl);

                var second = Array.Find(System.Windows.Forms.Screen.AllScreens, screen => !screen.Primary);
                if (second != null)
                {
                    var b = second.Bounds;
                    new CustomerDisplayWindow(env, new Rect(b.X, b.Y, b.Width, b.Height)).Show();
                }
            }
            catch (Exception)
            {
                CloseSplash(this, EventArgs.Empty);
            }
        };

        // F9: elle güncelleme kontrolü; güncelse bunu da bildirir.
        PreviewKeyDown += async (s, e) =>
        {
            if (e.Key == Key.F9)
                await UpdaterService.CheckForUpdatesAsync(this, silentIfUpToDate: false);
        };

        UpdaterService.StartPeriodicCheck(this, TimeSpan.FromMinutes(30));
    }
}
