using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace evvoVik.Views
{
    // Visual "font zoom": scales everything the shell paints by wrapping it
    // in a Decorator with a ScaleTransform. The scale is compensated in
    // arrange/measure so the content still fits the window instead of being
    // clipped off the edge.
    public class ShellScale : Decorator
    {
        private readonly ScaleTransform _scale = new(1, 1);

        public static readonly DependencyProperty ScaleProperty =
            DependencyProperty.Register(nameof(Scale), typeof(double), typeof(ShellScale),
                new FrameworkPropertyMetadata(1.0,
                    FrameworkPropertyMetadataOptions.AffectsMeasure));

        public double Scale
        {
            get => (double)GetValue(ScaleProperty);
            set => SetValue(ScaleProperty, value);
        }

        protected override Size MeasureOverride(Size available)
        {
            if (Child == null) return new Size(0, 0);

            var s = Scale;
            // A NaN scale, or one at or above 0.999, means no zoom: the transform is dropped and
            // the child is measured as a plain decorator, so scaling up is never applied.
            if (double.IsNaN(s) || s >= 0.999)
            {
                Child.RenderTransform = null;
                Child.Measure(available);
                return Child.DesiredSize;
            }
            // Clamped so a zero or negative scale cannot divide by zero below; 0.01 is the
            // smallest visual scale.
            s = Math.Max(0.01, s);
            _scale.ScaleX = s;
            _scale.ScaleY = s;
            Child.RenderTransform = _scale;
            Child.RenderTransformOrigin = new Point(0, 0);

            // Give the child the unscaled viewport, then measure. Dividing by the scale gives the
            // child more room, so it fills the window once shrunk: at 0.8 a 1000-wide window gives
            // a 1250-wide layout.
            Child.Measure(new Size(available.Width / s, available.Height / s));

            // Claims the whole available size when it is finite; on an infinite or zero side it
            // reports the child's scaled desired size instead.
            return new Size(
                Finite(available.Width, Child.DesiredSize.Width * s),
                Finite(available.Height, Child.DesiredSize.Height * s));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (Child == null) return finalSize;

            var s = Scale;
            if (double.IsNaN(s) || s >= 0.999)
            {
                Child.Arrange(new Rect(finalSize));
                return finalSize;
            }
            s = Math.Max(0.01, s);

            // Arrange at unscaled size; RenderTransform handles the 'visual' scale.
            var arrangeW = finalSize.Width / s;
            var arrangeH = finalSize.Height / s;
            Child.Arrange(new Rect(0, 0, arrangeW, arrangeH));
            return finalSize;
        }

        /// <summary>
        /// Treats NaN, infinity, zero and negative values alike as unusable and returns the
        /// fallback.
        /// </summary>
        private static double Finite(double v, double fallback)
            => double.IsNaN(v) || double.IsInfinity(v) || v <= 0 ? fallback : v;
    }
}
