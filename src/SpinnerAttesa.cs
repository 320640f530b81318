using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Photobooth;

/// <summary>Un arco che gira mentre si aspetta la fine di un lavoro: gira solo tra Start e Stop.</summary>
public sealed class SpinnerAttesa : Border
{
    private readonly RotateTransform _rotazione = new();

    public SpinnerAttesa()
    {
        Width = Height = 56;
        Child = new Ellipse
        {
            Stroke = Brushes.White, StrokeThickness = 5,
            StrokeDashArray = new DoubleCollection { 8, 4 },
            RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = _rotazione,
        };
    }

    public void Start() => _rotazione.BeginAnimation(RotateTransform.AngleProperty,
        new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });

    public void Stop() => _rotazione.BeginAnimation(RotateTransform.AngleProperty, null);
}
