/*
 * Builds a small topmost tool window with a label, a progress bar from 0 to 100 and a status line.
 * A caller creates and shows it, then reports byte counts through SetProgress.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AlmeBex;

public class DownloadProgressWindow : Window
{
    private readonly ProgressBar _progressBar;
    private readonly TextBlock _statusText;

    /// <summary>
    /// The owner is optional. When one is given, CenterOwner centers the window over it.
    /// </summary>
    public DownloadProgressWindow(Window? owner = null)
    {
        Title = "Güncelleme İndiriliyor";
        Width = 420;
        Height = 140;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.ToolWindow;
        Topmost = true;
        Owner = owner;

        var grid = new Grid { Margin = new Thickness(20) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var label = new TextBlock
        {
            Text = "Güncelleme indiriliyor, lütfen bekleyin...",
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 12),
        };
        Grid.SetRow(label, 0);

        _progressBar = new ProgressBar
        {
            Height = 20,
            Minimum = 0,
            Maximum = 100,
            Value = 0,
        };
        Grid.SetRow(_progressBar, 1);

        _statusText = new TextBlock
        {
            Text = "0%",
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
            Foreground = Brushes.Gray,
        };
        Grid.SetRow(_statusText, 2);

        grid.Children.Add(label);
        grid.Children.Add(_progressBar);
        grid.Children.Add(_statusText);
        Content = grid;
    }

    public void SetProgress(long downloaded, long total)
    {
        // Dispatcher.Invoke runs the update on the window's UI thread. A download loop on another
        // thread can call this safely, but the call blocks until the update is done.
        Dispatcher.Invoke(() =>
        {
            // For example, 5,242,880 of 10,485,760 bytes gives 50 and the text "5.0 MB / 10.0 MB
            // (50%)". A total of zero leaves the bar at 0 and avoids dividing by zero.
            double pct = total > 0 ? (double)downloaded / total * 100 : 0;
            _progressBar.Value = pct;
            double dlMb = downloaded / 1024.0 / 1024.0;
            double totalMb = total / 1024.0 / 1024.0;
            _statusText.Text = $"{dlMb:F1} MB / {totalMb:F1} MB  ({pct:F0}%)";
        });
    }
}
