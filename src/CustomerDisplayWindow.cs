/*
 * Shows a web page in WebView2 on a borderless window with no taskbar button, placed at screen
 * bounds chosen by the caller. Browser setup waits until the window has loaded. It uses the
 * environment the caller supplies, not a default one.
 */
using System;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace AlmeBex;

/// <summary>
/// Müşteri ekranı için çerçevesiz WebView2 penceresi.
/// </summary>
public class CustomerDisplayWindow : Window
{
    private const string CustomerDisplayUrl = "https://pos.example/customer-display";

    public CustomerDisplayWindow(CoreWebView2Environment env, Rect bounds)
    {
        Title = "Telterio POS - Müşteri Ekranı";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.Manual;

        Left = bounds.Left;
        Top = bounds.Top;
        Width = bounds.Width;
        Height = bounds.Height;

        var webView = new Microsoft.Web.WebView2.Wpf.WebView2();
        Content = webView;

        Loaded += async (s, e) =>
        {
            try
            {
                // The window is set back to Normal and given the target bounds before it is
                // maximized. WPF maximizes a window on the monitor that holds it, so this puts the
                // window on the screen covering bounds, not the primary screen.
                WindowState = WindowState.Normal;
                Left = bounds.Left;
                Top = bounds.Top;
                Width = bounds.Width;
                Height = bounds.Height;
                WindowState = WindowState.Maximized;

                await webView.EnsureCoreWebView2Async(env);
                // These settings turn off the context menu, developer tools, status bar and zoom.
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                webView.CoreWebView2.Settings.IsZoomControlEnabled = false;

                webView.CoreWebView2.PermissionRequested += (_, pArgs) =>
                    pArgs.State = CoreWebView2PermissionState.Allow;

                webView.Source = new Uri(CustomerDisplayUrl);
            }
            // A display that cannot show the page closes rather than stay blank on the customer's
            // screen.
            catch (Exception) { Close(); }
        };
    }
}
