using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ReactiveUI;
using SSLVPNCommon.Models.Vpn;
using SSLVPNFrontend.Lang;
using SSLVPNFrontend.Models;
using SharedUi;

namespace SSLVPNFrontend.ViewModels.ConnectionModal;

/// <summary>
/// Viewmodel for connection animation segments display and management.
/// </summary>
/// <seealso cref="ViewModelBase" />
public class ConnectionAnimationViewmodel : ViewModelBase
{
    private bool _isAnimating;
    private bool _reverse;
    private readonly ITranslations _translations;
    private string _connectingText;
    private bool _showConnectingText;
    private ConnectionStateLevel _level;
    
    public ConnectionAnimationViewmodel(ITranslations translations) {
        _translations = translations;
        // Six segments make one sweep; at 200 ms per step a full pass takes about 1.2 seconds
        // before the loop resets them.
        Segments = new ObservableCollection<AnimationSegment>() { new(), new(), new(), new(), new(), new() };
        _connectingText = string.Empty;
    }

    /// <summary>
    /// Collection of animated segments.
    /// </summary>
    public ObservableCollection<AnimationSegment> Segments { get; }

    /// <summary>
    /// The translated text describing the connecting status.
    /// </summary>
    public string ConnectingText { get => _connectingText; internal set => this.RaiseAndSetIfChanged(ref _connectingText, value); }
    /// <summary>
    /// Indicates whether the connecting text should be displayed.
    /// </summary>
    public bool ShowConnectingText{ get => _showConnectingText; internal set => this.RaiseAndSetIfChanged(ref _showConnectingText, value); }
    /// <summary>
    /// The color scheme to use for the connecting text.
    /// </summary>
    public ConnectionStateLevel Level { get => _level; internal set => this.RaiseAndSetIfChanged(ref _level, value); }
    
    /// <summary>
    /// Starts the animation cycle with the specified status, level and connection status text.
    /// </summary>
    /// <param name="level">The initial visual level for the connecting animation.</param>
    /// <param name="connectingStatus">The current <see cref="OpenvpnStatus"/> providing the text to display.</param>
    /// <returns>A <see cref="Task"/> that runs until animation is stopped.</returns>
    public Task StartAnimate(ConnectionStateLevel level, OpenvpnStatus connectingStatus) {
        // A second start while running would launch a parallel loop over the same segments, so it
        // is ignored and returns an already completed task.
        if (_isAnimating) {
            return Task.CompletedTask;
        }

        Level = level;
        ShowConnectingText = true;
        // The flag must be set before InternalAnimate runs, otherwise its while condition is false
        // and the loop exits at once.
        _isAnimating = true;
        _reverse = false;
        ConnectingText = OpenVpnStatusHelper.ConvertToString(connectingStatus, _translations);
        return InternalAnimate();
    }

    /// <summary>
    /// Updates the connecting status text displayed in the plugin display.
    /// </summary>
    /// <param name="connectingStatus">The current <see cref="OpenvpnStatus"/> providing the text.</param>
    public void UpdateConnectingStatus(OpenvpnStatus connectingStatus) {
        // Status text is only refreshed during an animation; calls made after StopAnimate leave
        // the last text untouched.
        if (!_isAnimating) {
            return;
        }

        ConnectingText = OpenVpnStatusHelper.ConvertToString(connectingStatus, _translations);
    }
    
    /// <summary>
    /// Stops the animation cycle.
    /// </summary>
    /// <param name="level">The <see cref="ConnectionStateLevel"/> to visually display upon animation completion.</param>
    public void StopAnimate(ConnectionStateLevel level) {
        if (!_isAnimating) {
            return;
        }

        Level = level;
        ShowConnectingText = false;
        // Clearing the flag ends the loop only after its current 200 ms delay, so the loop may
        // write one more segment level after this reset.
        _isAnimating = false;
        ResetAllSegmentsColor(level);
        _reverse = false;
    }
    
    /// <summary>
    /// Takes effect on the next segment painted: segments lit from then on use Connecting instead
    /// of Connected, until StopAnimate or StartAnimate clears it.
    /// </summary>
    public void Reverse() {
        _reverse = true;
    }

    private async Task InternalAnimate() {
        while (_isAnimating) {
            // Every pass begins from all segments at None, so the lit segments appear to grow from
            // the first to the last.
            ResetAllSegmentsColor(ConnectionStateLevel.None);
            for (var i = 0; i < Segments.Count; i++) {
                Segments[i].Level = _reverse ? ConnectionStateLevel.Connecting : ConnectionStateLevel.Connected;
                await Task.Delay(200);
                // Checked after each delay so a stop does not wait for the remaining segments of
                // the pass.
                if (_isAnimating == false) {
                    break;
                }
            }
        }
    }
    private void ResetAllSegmentsColor(ConnectionStateLevel level) {
        foreach (var segment in Segments) {
            segment.Level = level;
        }
    }
}
