using System.ComponentModel;

namespace Sender.Desktop;

/// <summary>
/// A Wi-Fi network the host can see during setup. The list shows networks, picking
/// one highlights it, and the signal icon reflects how strong the reading is.
/// </summary>
public class WifiNetwork : INotifyPropertyChanged
{
    private bool _isSelected;

    public string Ssid { get; }
    public int Signal { get; }   // 0–100

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // The setter raises both events even when the value has not changed.
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            // IsNotSelected is derived and has no setter, so it needs its own change event or
            // bindings to it go stale.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNotSelected)));
        }
    }

    public bool IsNotSelected => !IsSelected;

    /// <summary>
    /// Each threshold is an inclusive lower bound: 75 picks the first glyph and 74 the second.
    /// Anything below 25, negatives included, gets the last.
    /// </summary>
    public string SignalIcon => Signal switch
    {
        >= 75 => "\ue871",
        >= 50 => "\ue870",
        >= 25 => "\ue86f",
        _ => "\ue86e",
    };

    public WifiNetwork(string ssid, int signal)
    {
        Ssid = ssid;
        Signal = signal;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
