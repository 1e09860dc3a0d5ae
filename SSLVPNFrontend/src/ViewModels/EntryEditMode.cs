namespace SSLVPNFrontend.ViewModels;

/// <summary>
/// Deal with the view editing mode.
/// </summary>
public enum EntryEditMode
{
    /// <summary>
    /// View the current entry.
    /// </summary>
    View,
    /// <summary>
    /// Create a new entry.
    /// </summary>
    Create,
    /// <summary>
    /// Update an existing entry.
    /// </summary>
    Update,
}
