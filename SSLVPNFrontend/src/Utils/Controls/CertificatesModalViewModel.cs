/*
 * View model for a modal that lists certificate details. The chain starts empty and is filled by
 * callers, CloseCommand must be set when the object is created, and child modals are refused by
 * default.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using ModuleApi;
using SharedUi;
using SSLVPNCommon.Models.Session;
using SSLVPNCommon.Utils.Certificate;

namespace SSLVPNFrontend.Utils.Controls;

public class CertificatesModalViewModel : ViewModelBase, IModalContract
{
    /// <summary>
    /// Rejects every modal until a caller replaces the predicate.
    /// </summary>
    public Func<IModalContract, bool> AllowedChildrenModalPredicate { get; set; } = _ => false;


    public ObservableCollection<CertificateDetails> CertificateErrorChain { get; }
    
    public required ICommand CloseCommand { get; init; }

    public bool IsLightDismiss => false;

    public CertificatesModalViewModel()
    {
        CertificateErrorChain = [];
    }
}
