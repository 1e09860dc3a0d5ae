/*
 * Plain data item with id, name, last-connection flag and header flag; its setters raise no change
 * notifications.
 */
using ReactiveUI;
using SSLVPNFrontend.Models;

namespace SSLVPNFrontend.ViewModels;

public class EntryMetadataItemViewModel : ReactiveObject
{
    public required int Id { get; set; }

    public required string Name { get; set; }

    public required bool IsLastConnection { get; set; }

    public required bool IsHeader { get; init; }
}
