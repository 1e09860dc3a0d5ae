/*
 * Holds one animation segment's level and raises change notifications so bound views restyle it.
 */
using ReactiveUI;
using SharedUi;

namespace SSLVPNFrontend.ViewModels.ConnectionModal;



public class AnimationSegment : ViewModelBase
{
    private ConnectionStateLevel _level;

    public ConnectionStateLevel Level
    {
        get => _level;
        internal set => this.RaiseAndSetIfChanged(ref _level, value);
    }
}
