/*
 * Draws an open circular or elliptical arc as a WPF Shape, sweeping clockwise from StartAngle to
 * EndAngle in degrees. Changing either angle triggers a redraw. DefiningGeometry then builds a
 * fresh single-segment StreamGeometry from the current size, stroke thickness and angles.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AlmeBex
{
    /// <summary>
    /// Başlangıç ve bitiş açısı arasında çember yayı çizen özel Shape.
    /// </summary>
    public class Arc : Shape
    {
        /// <summary>
        /// Both angle properties call InvalidateVisual on change, so the arc is redrawn with the
        /// new geometry.
        /// </summary>
        public static readonly DependencyProperty StartAngleProperty =
            DependencyProperty.Register(nameof(StartAngle), typeof(double), typeof(Arc),
                new PropertyMetadata(0.0, (d, _) => ((Arc)d).InvalidateVisual()));

        public static readonly DependencyProperty EndAngleProperty =
            DependencyProperty.Register(nameof(EndAngle), typeof(double), typeof(Arc),
                new PropertyMetadata(90.0, (d, _) => ((Arc)d).InvalidateVisual()));

        public double StartAngle
        {
            get => (double)GetValue(StartAngleProperty);
            set => SetValue(StartAngleProperty, value);
        }

        public double EndAngle
        {
            get => (double)GetValue(EndAngleProperty);
            set => SetValue(EndAngleProperty, value);
        }

        protected override Geometry DefiningGeometry
        {
            get
            {
                // Before layout, ActualWidth and ActualHeight are 0, so the explicitly set Width
                // and Height are used instead.
                double w = ActualWidth > 0 ? ActualWidth : Width;
                double h = ActualHeight > 0 ? ActualHeight : Height;
                double sw = StrokeThickness;

                // The radii are inset by the stroke thickness so the centred stroke stays inside
                // the box: width 40 and thickness 4 give rx 18, and the stroke then spans 0 to 40.
                double rx = (w - sw) / 2;
                double ry = (h - sw) / 2;
                Point center = new(w / 2, h / 2);

                double start = StartAngle * Math.PI / 180;
                double end = EndAngle * Math.PI / 180;

                Point startPt = new(center.X + rx * Math.Cos(start), center.Y + ry * Math.Sin(start));
                Point endPt = new(center.X + rx * Math.Cos(end), center.Y + ry * Math.Sin(end));

                var geometry = new StreamGeometry();
                using (StreamGeometryContext ctx = geometry.Open())
                {
                    ctx.BeginFigure(startPt, isFilled: false, isClosed: false);
                    // The sweep is normalised into the range 0 to 360 before choosing the large
                    // arc: 0 to 90 gives 90, a small arc, while 0 to -90 gives 270, a large one.
                    ctx.ArcTo(
                        point: endPt,
                        size: new Size(rx, ry),
                        rotationAngle: 0,
                        isLargeArc: ((EndAngle - StartAngle) % 360 + 360) % 360 > 180,
                        sweepDirection: SweepDirection.Clockwise,
                        isStroked: true,
                        isSmoothJoin: true);
                }
                geometry.Freeze();
                return geometry;
            }
        }
    }
}
