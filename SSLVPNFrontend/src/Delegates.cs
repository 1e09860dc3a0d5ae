/*
 * Declares a callback type that is handed the current content view model, possibly null.
 */
using SharedUi;

namespace SSLVPNFrontend;

internal delegate void InternalModuleContentChangedEventHandler(ViewModelBase? currentContent);
