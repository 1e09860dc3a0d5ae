/*
 * Modal view-model contract: light-dismiss flag plus optional predicate over other modals.
 */
using System;

namespace ModuleApi;

public interface IModalContract
{
    public bool IsLightDismiss { get; }
    public Func<IModalContract, bool>? AllowedChildrenModalPredicate { get; set; }
}
