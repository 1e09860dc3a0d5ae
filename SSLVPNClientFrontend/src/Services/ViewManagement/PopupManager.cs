/*
 * Keeps a stack of shown modal views and a first-in, first-out queue of requests that the current
 * modal refuses as children, and reports changes through two events. Map registers a view factory
 * for each contract type. Show drops duplicates, asks the top modal whether the request may stack
 * on it, and then builds, binds, pushes and announces the view. Remove pops the top view and shows
 * its parent again; when the stack empties it announces null content and shows the oldest queued
 * request. PendingModalsChanged fires true on each enqueue and false when the queue empties.
 */
using Avalonia.Controls;
using ModuleApi;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SSLVPNClientFrontend.Services.ViewManagement;

internal class PopupManager : IPopupManagerConfig, IPopupManager
{
    /// <summary>
    /// Keyed by the contract's exact runtime type; Dictionary.Add makes a second Map for the same
    /// type throw.
    /// </summary>
    private readonly Dictionary<Type, Func<UserControl>> _map;
    private readonly ILog _logger;
    /// <summary>
    /// Holds requests refused by the top modal; one is taken out per Remove that empties the stack.
    /// </summary>
    private readonly Queue<IModalContract> _pendingModals;

    public PopupManager(INamedLoggerProvider namedLoggerProvider)
    {
        _map = [];

        _logger = namedLoggerProvider.GetLogger("PopupManager");

        Contents = new();
        _pendingModals = new();
    }

    public event PopupContentChangedEvent? PopupContentChanged;

    public event PendingModalsChangedEvent? PendingModalsChanged;

    private Stack<UserControl> Contents { get; }

    public void Show(IModalContract requestedModalContract)
    {
        // Ignore any extra calls if modal content of this type is already in the displayed stack.
        if (Contents.Any(content => content?.DataContext?.GetType() == requestedModalContract.GetType()))
        {
            return;
        }

        _logger.LogDebugDump("Modal content requested", "Type", requestedModalContract.GetType().Name);
        if (Contents.Count > 0)
        {
            // We have a parent modal; check if childs are allowed to be shown.
            if (Contents.Peek().DataContext is not IModalContract parentModalContract)
            {
                throw new ArgumentException();
            }

            if (!parentModalContract.AllowedChildrenModalPredicate(requestedModalContract))
            {
                // Child is currently not allowed to show, queue for later.
                _pendingModals.Enqueue(requestedModalContract);
                _logger.LogDebugDump(
                    "Modal queued for later display",
                    "Requested modal type", requestedModalContract.GetType().Name,
                    "Current modal type", parentModalContract.GetType().Name,
                    "Queue size", _pendingModals.Count.ToString()
                );
                OnPendingModalsChanged(true);
                return;
            }

            _logger.LogDebugDump("Requested modal is a child modal", "Current parent", parentModalContract.GetType().Name);
        }

        if (!_map.TryGetValue(requestedModalContract.GetType(), out var modalView))
        {
            throw new InvalidOperationException($"The view provider is not defined for the given modal contract of type '{requestedModalContract.GetType()}'");
        }

        // The factory runs on every Show, and the view is bound to the requesting contract before
        // it is announced.
        var modalContent = modalView();
        modalContent.DataContext = requestedModalContract;
        Contents.Push(modalContent);
        OnPopupContentChanged(modalContent);
    }

    public void Remove()
    {
        if (Contents.Count > 0)
        {
            var content = Contents.Pop();
            // The popped view is unbound from its contract before the parent is considered.
            content.DataContext = null;
            _logger.LogDebugDump("Removing current modal", "Current modal type", content.GetType().Name);

            // If this was a child modal, we need to display the parent again and don't stop the popup from beeing shown.
            if (Contents.Count > 0)
            {
                var parentModal = Contents.Peek();
                // The parent view is announced again with its DataContext kept, and the pending
                // queue stays untouched while any parent is open.
                OnPopupContentChanged(parentModal);
                _logger.LogDebugDump("Found a parent after popup removal. Displaying it again.", "Parent modal type", parentModal.GetType().Name);
                return;
            }

            _logger.Log(ELogSeverity.Debug, "No parent modal to display. Hiding popup.");
            RemovePopup();
            // Null content is announced first, then the dequeued request is shown on an empty
            // stack, so the parent check is skipped. Example: A is shown and B is refused and
            // queued; Remove pops A, announces null, dequeues B, raises
            // PendingModalsChanged(false) and shows B.
            ProcessPendingModals();
        }
        else
        {
            // An empty stack still announces null so the container hides.
            RemovePopup();
        }
    }

    private void RemovePopup()
    {
        OnPopupContentChanged(null);
    }

    private void ProcessPendingModals()
    {
        if (_pendingModals.Count > 0)
        {
            var pendingModal = _pendingModals.Dequeue();
            _logger.LogDebugDump("Processing pending modal", "Modal type", pendingModal.GetType().Name, "Remaining in queue", _pendingModals.Count.ToString());

            // False is raised only once the last queued request has been taken, before it is
            // shown.
            if (_pendingModals.Count == 0)
            {
                OnPendingModalsChanged(false);
            }

            Show(pendingModal);
        }
    }

    public void Map(Type popupViewModelType, Func<UserControl> modalViewProvider, string modalViewTypeName)
    {
        _logger.LogDebugDump("Mapping modal contract to view provider", "View model type", popupViewModelType.Name, "View type", modalViewTypeName);
        _map.Add(popupViewModelType, modalViewProvider);
    }

    protected virtual void OnPopupContentChanged(UserControl? content)
    {
        PopupContentChanged?.Invoke(content);
    }

    protected virtual void OnPendingModalsChanged(bool hasPendingModals)
    {
        PendingModalsChanged?.Invoke(hasPendingModals);
    }
}
