namespace evvoVik.Models;

/// <summary>
/// Online orders ke toggle: master switch aur har channel ka apna switch.
/// </summary>
public class OnlineChannelSettings : ObservableObject
{
    /// <summary>
    /// Every switch starts on, so a fresh setup accepts all channels.
    /// </summary>
    private bool _accepting = true;
    private bool _zomato = true;
    private bool _swiggy = true;
    private bool _evvovik = true;
    public bool Accepting { get => _accepting; set => SetField(ref _accepting, value); }
    public bool Zomato { get => _zomato; set => SetField(ref _zomato, value); }
    public bool Swiggy { get => _swiggy; set => SetField(ref _swiggy, value); }
    public bool Evvovik { get => _evvovik; set => SetField(ref _evvovik, value); }
}
