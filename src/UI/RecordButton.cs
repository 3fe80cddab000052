/*
 * A round-cornered button whose colour and label follow IsRecording, switching between a red
 * record look and a midnight stop look.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace HappyRec.UI;

/// <summary>The record button: "Record" while idle, "Stop" while recording.</summary>
public sealed class RecordButton : Button
{
    private bool _isRecording;

    public RecordButton()
    {
        MinWidth = 140;
        Height = 44;
        CornerRadius = new CornerRadius(22);
        Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        UpdateLook();
    }

    public bool IsRecording
    {
        get => _isRecording;
        set
        {
            // Every set redraws, even with an unchanged value, and the constructor calls
            // UpdateLook too, so the idle look shows before the first set.
            _isRecording = value;
            UpdateLook();
        }
    }

    private void UpdateLook()
    {
        Background = (Brush)Application.Current.Resources[_isRecording ? "HRMidnight" : "HRRed"];
        Content = _isRecording ? "\u25A0  Stop" : "\u25CF  Record";
    }
}
