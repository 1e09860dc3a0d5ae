/*
 * Drives a six-segment connection animation. StartAnimate sets the level, shows the translated
 * OpenVPN status and starts a loop that lights the segments one by one every 200 ms, then starts
 * again from the first. UpdateConnectingStatus only refreshes the text while the loop runs.
 * StopAnimate ends the loop and paints every segment with the final level. The _isAnimating flag
 * is shared state: it guards repeated calls and tells the loop when to exit.
 */
using System.Collections.ObjectModel;
using ReactiveUI;
using SSLVPNCommon.Models.Vpn;
using SharedUi;
using SSLVPNFrontend.Lang;
using SSLVPNFrontend.Models;

namespace SSLVPNFrontend.ViewModels.ConnectionModal;

/// <summary>
/// View model related to the ConnectionAnimation component.
/// </summary>
public class ConnectionAnimationViewModel : ViewModelBase
{
    private bool _isAnimating;
    private bool _reverse;
    private readonly ITranslations _translations;
    private string _connectingText;
    private bool _showConnectingText;
    private ConnectionStateLevel _level;

    public ConnectionAnimationViewModel(
        ITranslations translations
    )
    {
        _translations = translations;
        Segments =
        [
            new AnimationSegment(), new AnimationSegment(), new AnimationSegment(), new AnimationSegment(),
            new AnimationSegment(), new AnimationSegment()
        ];
        _connectingText = string.Empty;
    }

    #region public properties

    public ObservableCollection<AnimationSegment> Segments { get; }

    public string ConnectingText
    {
        get => _connectingText;
        internal set => this.RaiseAndSetIfChanged(ref _connectingText, value);
    }

    public bool ShowConnectingText
    {
        get => _showConnectingText;
        internal set => this.RaiseAndSetIfChanged(ref _showConnectingText, value);
    }

    public ConnectionStateLevel Level
    {
        get => _level;
        internal set => this.RaiseAndSetIfChanged(ref _level, value);
    }

    #endregion

    #region public methods

    public Task StartAnimate(ConnectionStateLevel level, OpenvpnState openvpnConnectingState)
    {
        // A second start while running is ignored, so only one loop drives Segments; the caller
        // gets an already completed task.
        if (_isAnimating)
        {
            return Task.CompletedTask;
        }

        Level = level;
        ShowConnectingText = true;
        _isAnimating = true;
        _reverse = false;
        ConnectingText = OpenVpnStatusHelper.ConvertToString(openvpnConnectingState, _translations);
        // The returned task keeps looping until StopAnimate clears _isAnimating, so awaiting it
        // waits for the whole animation.
        return InternalAnimate();
    }

    /// <summary>
    /// Updates only the connecting state verbose.
    /// </summary>
    /// <param name="openvpnConnectingState">The new openvpn state.</param>
    public void UpdateConnectingStatus(OpenvpnState openvpnConnectingState)
    {
        if (!_isAnimating)
        {
            return;
        }

        ConnectingText = OpenVpnStatusHelper.ConvertToString(openvpnConnectingState, _translations);
    }

    public void StopAnimate(ConnectionStateLevel level)
    {
        if (!_isAnimating)
        {
            return;
        }

        Level = level;
        ShowConnectingText = false;
        _isAnimating = false;
        // The final level is painted here. After its current 200 ms delay the loop sees the
        // cleared flag and exits without resetting these segments.
        ResetAllSegmentsColor(level);
        _reverse = false;
    }

    public void Reverse()
    {
        // Only segments lit after this call take the Reverse level; the flag stays set until the
        // next StartAnimate or StopAnimate clears it.
        _reverse = true;
    }

    #endregion

    #region private methods

    private async Task InternalAnimate()
    {
        while (_isAnimating)
        {
            // Each pass clears all segments to None, so the lit run grows again from the first
            // segment; with six segments a full pass takes 6 × 200 = 1200 ms.
            ResetAllSegmentsColor(ConnectionStateLevel.None);
            for (var i = 0; i < Segments.Count; i++)
            {
                Segments[i].Level = _reverse ? ConnectionStateLevel.Reverse : ConnectionStateLevel.Animate;
                await Task.Delay(200);
                {
                    if (!_isAnimating)
                    {
                        break;
                    }
                }
            }
        }
    }

    private void ResetAllSegmentsColor(ConnectionStateLevel level)
    {
        foreach (var segment in Segments)
        {
            segment.Level = level;
        }
    }

    #endregion
}
