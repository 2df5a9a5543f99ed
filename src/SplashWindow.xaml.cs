/*
 * Builds a borderless, topmost, centred 500 by 400 splash window entirely in code. A logo, a
 * loading spinner and a status line are stacked in the middle. The logo pulses in scale and
 * opacity through AnimateDouble, and the spinner rotates an orange quarter Arc over a faint ring
 * of the same size. Every animation repeats forever and starts in the constructor, so it keeps
 * running until the window is closed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WpfShapes = System.Windows.Shapes;

namespace AlmeBex
{
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            Width = 500;
            Height = 400;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = false;
            Background = new SolidColorBrush(Color.FromRgb(0xFA, 0xFA, 0xFA));
            Topmost = true;

            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xFA, 0xFA, 0xFA))
            };

            var mainPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            var logoImage = new Image
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/assets/logo.png")),
                MaxWidth = 300,
                Stretch = Stretch.Uniform,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new ScaleTransform(1, 1),
            };

            // The cast holds because the ScaleTransform was assigned just above. Centring the
            // origin at 0.5, 0.5 makes the logo grow and shrink about its middle.
            var logoScale = (ScaleTransform)logoImage.RenderTransform;
            // ScaleX and ScaleY share the same range and timing, so they stay in step and keep the
            // aspect ratio. With auto-reverse, each pulse takes 2 seconds.
            AnimateDouble(logoScale, ScaleTransform.ScaleXProperty, 0.95, 1.05, 1.0, true);
            AnimateDouble(logoScale, ScaleTransform.ScaleYProperty, 0.95, 1.05, 1.0, true);
            AnimateDouble(logoImage, OpacityProperty, 0.8, 1.0, 1.0, true);

            mainPanel.Children.Add(logoImage);

            var spinnerGrid = new Grid
            {
                Width = 40,
                Height = 40,
                Margin = new Thickness(0, 20, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // This is the background track: alpha 51 gives 20 percent opacity of the same orange
            // used by the arc.
            spinnerGrid.Children.Add(new WpfShapes.Ellipse
            {
                Width = 40,
                Height = 40,
                Stroke = new SolidColorBrush(Color.FromArgb(51, 253, 120, 13)),
                StrokeThickness = 4,
                Fill = Brushes.Transparent
            });

            // The arc uses the same 40 by 40 box and stroke thickness 4 as the track, so it lies
            // on top of the ring.
            var arc = new Arc
            {
                Width = 40,
                Height = 40,
                StartAngle = 0,
                EndAngle = 90,
                Stroke = new SolidColorBrush(Color.FromRgb(0xFD, 0x78, 0x0D)),
                StrokeThickness = 4,
                Fill = Brushes.Transparent,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(0)
            };

            var arcRotate = (RotateTransform)arc.RenderTransform;
            var rotateAnim = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.0))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            // Rotating the transform, rather than changing StartAngle and EndAngle, keeps
            // DefiningGeometry from being rebuilt every frame. The linear 0 to 360 run over 1
            // second repeats without a visible jump because 360 and 0 look the same.
            arcRotate.BeginAnimation(RotateTransform.AngleProperty, rotateAnim);

            spinnerGrid.Children.Add(arc);
            mainPanel.Children.Add(spinnerGrid);

            mainPanel.Children.Add(new TextBlock
            {
                Text = "SİSTEM BAŞLATILIYOR...",
                Foreground = new SolidColorBrush(Color.FromRgb(253, 120, 13)),
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Segoe UI"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 20, 0, 0)
            });

            border.Child = mainPanel;
            Content = border;
        }

        /// <summary>
        /// Takes IAnimatable so that both a ScaleTransform and a UIElement can be animated. The
        /// sine ease-in-out slows the motion at each end, so the auto-reversed turnaround looks
        /// smooth.
        /// </summary>
        private static void AnimateDouble(
            IAnimatable target,
            DependencyProperty property,
            double from, double to, double durationSecs, bool autoReverse)
        {
            var animation = new DoubleAnimation(from, to, TimeSpan.FromSeconds(durationSecs))
            {
                AutoReverse = autoReverse,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            target.BeginAnimation(property, animation);
        }
    }
}
