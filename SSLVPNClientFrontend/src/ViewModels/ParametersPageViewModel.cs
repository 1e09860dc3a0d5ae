using Avalonia.Styling;
using ReactiveUI;
using SharedUi;
using SSLVPNClientFrontend.Lang;
using SSLVPNClientFrontend.Services.Themes;

namespace SSLVPNClientFrontend.ViewModels;

/// <summary>
/// The general settings page: the interface theme goes straight to the application through
/// IThemeManager.
/// </summary>
internal sealed class ParametersPageViewModel(ITranslations translations, IThemeManager themeManager) : ViewModelBase
{
    public ITranslations Translations { get; } = translations;

    public IReadOnlyList<ThemeVariant> Themes { get; } = [ThemeVariant.Default, ThemeVariant.Light, ThemeVariant.Dark];

    public ThemeVariant SelectedTheme
    {
        get => themeManager.ThemeVariant;
        set
        {
            themeManager.ThemeVariant = value;
            this.RaisePropertyChanged();
        }
    }
}
