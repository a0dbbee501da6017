using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace evvoVik.Views;

/// <summary>
/// Uniform scale-down so the child's natural <see cref="DesignWidth"/> fits
/// the available width, top-left anchored; the child is never scaled above 1:1.
/// </summary>
public class WidthFit : Decorator
{
    public static readonly DependencyProperty DesignWidthProperty =
        DependencyProperty.Register(nameof(DesignWidth), typeof(double), typeof(WidthFit),
            new FrameworkPropertyMetadata(1280.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    private readonly ScaleTransform _scale = new(1, 1);
    private double _layoutWidth = 1;
    private double _layoutHeight = 1;

    public WidthFit() => ClipToBounds = true;

    public double DesignWidth
    {
        get => (double)GetValue(DesignWidthProperty);
        set => SetValue(DesignWidthProperty, value);
    }

    protected override Size MeasureOverride(Size available)
    {
        if (Child is null) return new Size(0, 0);

        // Infinite or non-positive space falls back to the design width and a height of 720.
        double aw = Finite(available.Width, DesignWidth);
        double ah = Finite(available.Height, 720);
        double intrinsic = DesignWidth > 1 ? DesignWidth : aw;
        // The content keeps at least the design width or its MinWidth, whichever is larger;
        // DesignWidth ≤ 1 uses the available width.
        double width = ContentWidth(intrinsic);
        // A little slack for rounding, so a 1-2px overshoot does not
        // scale (and blur) the whole content.
        double scale = aw + 0.5 >= width ? 1.0 : Math.Max(0.01, (aw - 2) / width);
        // Changes under 0.004, other than a return to 1:1, are ignored so small resizes do not
        // restart layout from a new transform.
        if (Math.Abs(_scale.ScaleX - scale) > 0.004 || (scale == 1.0 && _scale.ScaleX != 1.0))
        {
            _scale.ScaleX = scale;
            _scale.ScaleY = scale;
        }
        Child.RenderTransform = _scale;
        // When scaled, the child is measured at full content width and a height grown by 1/scale,
        // so after scaling it fills the area: scale 0.5 on height 720 gives 1440.
        _layoutWidth = scale < 0.999 ? width : aw;
        _layoutHeight = scale < 0.999 ? ah / scale : ah;
        Child.Measure(new Size(_layoutWidth, _layoutHeight));
        return new Size(aw, ah);
    }

    private double ContentWidth(double design)
    {
        double natural = 0;
        try
        {
            // Measured unconstrained to learn the natural width; a failure counts as 0.
            Child!.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            natural = Child?.DesiredSize.Width ?? 0;
        }
        catch
        {
            natural = 0;
        }

        double minimum = (Child as FrameworkElement)?.MinWidth ?? 0;
        if (double.IsNaN(minimum) || double.IsInfinity(minimum) || minimum < 0) minimum = 0;
        if (double.IsNaN(natural) || double.IsInfinity(natural) || natural < 1) natural = 0;

        double thisWindow = Math.Max(design, minimum);
        // Content that measures up to 25% wider than the design width counts
        // as intrinsic instead of forcing a scale-down.
        if (natural > thisWindow && natural <= thisWindow * 1.25) return natural;
        return thisWindow;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Child is null) return finalSize;
        // At 1:1 the child fills the final size as usual.
        if (_scale.ScaleX >= 0.999)
        {
            Child.Arrange(new Rect(finalSize));
            return finalSize;
        }

        // The render transform scales from the child's top-left corner;
        // arranging the child at its layout size keeps the scaled content
        // anchored instead of stretching it into the leftover space.
        Child.Arrange(new Rect(0, 0, _layoutWidth, _layoutHeight));
        return finalSize;
    }

    private static double Finite(double value, double fallback) =>
        double.IsNaN(value) || double.IsInfinity(value) || value <= 0 ? fallback : value;
}
