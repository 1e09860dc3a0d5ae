using Avalonia.Controls;

namespace SharedUi.Utils.Controls;

/// <summary>
/// A tab of a TabControl, shown as the theme shows tabs.
/// </summary>
public class TabItemButton : TabItem
{
    protected override Type StyleKeyOverride => typeof(TabItem);
}
