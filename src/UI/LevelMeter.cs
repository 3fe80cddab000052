/*
 * Draws a 0-to-1 level as a rounded bar in an 8-pixel track; setting Level clamps the value and
 * resizes the bar, and a resize of the track redoes it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace HappyRec.UI;

/// <summary>The microphone's live level: a bar as long as the latest peak (0 to 1).</summary>
public sealed class LevelMeter : Grid
{
    private readonly Rectangle _bar = new() { HorizontalAlignment = HorizontalAlignment.Left, RadiusX = 4, RadiusY = 4 };
    private float _level;

    public LevelMeter()
    {
        Height = 8;
        CornerRadius = new CornerRadius(4);
        Background = (Brush)Application.Current.Resources["HRWhite05"];
        _bar.Fill = (Brush)Application.Current.Resources["HRBlue"];
        Children.Add(_bar);
        SizeChanged += (_, _) => UpdateBar();
    }

    public float Level
    {
        get => _level;
        set
        {
            _level = Math.Clamp(value, 0f, 1f);
            UpdateBar();
        }
    }

    /// <summary>
    /// ActualWidth is 0 before layout, so SizeChanged redoes this later; a 200-pixel track at level
    /// 0.25 gives a 50-pixel bar.
    /// </summary>
    private void UpdateBar() => _bar.Width = ActualWidth * _level;
}
