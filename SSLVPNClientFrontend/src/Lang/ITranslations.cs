/*
 * Declares one read-only string per user-facing label (menu entries, tooltips, settings sections,
 * the footer's last-sync caption) for the interface to display.
 */
namespace SSLVPNClientFrontend.Lang;

public interface ITranslations
{
    string AddModule { get; }
    string ChangeTheme { get; }
    string Exit { get; }
    string General { get; }
    string InterfaceLanguage { get; }
    string MainWindows_Footer_Label_LastSync { get; }
    string Online { get; }
    string Open { get; }
    string PopupManager_ToolTip_PendingModals { get; }
    string Settings { get; }
    string Systray_Tooltip_Title_Loading { get; }
    string Updates { get; }
}
