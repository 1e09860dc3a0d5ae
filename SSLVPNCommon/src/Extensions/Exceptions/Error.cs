namespace SSLVPNCommon.Extensions.Exceptions
{
    /// <summary>
    /// Values are sent as numbers by the service, so existing values must never be renumbered. Each
    /// thousand is one family: 1000 address book, 2000 entry, 3000 OpenVPN, 4000 BRIVAVIK, 6000 session,
    /// 7000 settings, 8000 generic.
    /// </summary>
    public enum Error
    {
        ServiceInternalError = 1,

        // Address book error
        AddressBookNotFound = 1000,
        AddressBookCannotBeRead = 1001,
        AddressBookCannotBeWritten = 1002,
        OldAddressBookCannotBeFoundOnUnixSystem = 1003,
        AddressBookIsEncrypted = 1004,
        InvalidPath = 1005,
        AddressBookMetadataNotFound = 1006,
        InvalidInput = 1007,
        UserNotFound = 1008,
        InvalidAddressBookFile = 1009,
        CannotAcquireAddressBookLock = 1010,

        // Entry Errors
        AddressBookEntryNotFound = 2000,
        AddressBookEntryConflictingType = 2001,
        ConfigFileCannotBeCopied = 2002,
        AddressBookEntryNameAlreadyExists = 2003,

        // Openvpn errors
        OpenVpnAuthenticationFailed = 3000,
        OpenVpnBadConfig = 3001,
        OpenVpnConnectionFailed = 3002,
        OpenVpnNoStatus = 3003,
        OpenVpnInternalError = 3004,
        OpenVpnNotConnected = 3005,
        OpenVpnConnected = 3006,
        OpenVpnDisconnectedButAfterDecoScriptFailed = 3007,
        OpenVpnConnectedButAfterCoScriptFailed = 3008,
        OpenVpnOperationCanceled = 3009,
        InvalidOpenVpnFilePath = 3010,
        OpenVpnConfigFileContainsUnsecureScripts = 3011,
        OpenVpnConnectionTimeout = 3012,
        OpenVpnStartFailed = 3013,
        OpenVpnNoMoreAvailableNetworkTapAdapter = 3014,

        // Not sent by service, used in slotgui only
        OpenVpnUnexpectedCredentials = 3015,
        OpenVpnMissingCredentials = 3016,
        OpenVpnUnexpectedStart = 3017,

        // BRIVAVIK errors
        BrivavikAuthenticationFailed = 4000,
        BrivavikBadConfig = 4001,
        BrivavikCertificateVerificationFailed = 4002,
        BrivavikCertificateVerificationNeedValidation = 4003,
        BrivavikInternalError = 4004,
        BrivavikTotpNeeded = 4005,
        BrivavikHostcheckVerificationFailed = 4006,
        BrivavikOperationCanceled = 4007,
        BrivavikTotpAlreadyUsed = 4008,
        BrivavikAuthorizationCodeNeeded = 4009,

        // Not sent by service, used in slotgui only
        BrivavikMissingCredentials = 4010,
        BrivavikNoScriptFound = 4011,

        SessionIdNotFound = 6000,
        SettingsFileCannotBeRead = 7000,
        SettingsSerializationFailed = 7001,
        SettingsWriteFailed = 7002,
        SettingsReadFailed = 7003,
        UnknownError = 8000,
        ConnectionTimedOut = 8001,

        // Errors of the service without an equivalent above
        OpenVpnPromptHasDisappeared = 3018,
        OpenVpnNoCredentialsAvailable = 3019,
        OpenVpnUserChanged = 3020,
        BrivavikConnectionFailed = 4012,
        BrivavikSiteAlreadyExists = 4013,
        BrivavikCertificateHashMismatch = 4014,

        // Errors the module names that the service never sends
        MissingResultFile = 4015,
        MissingRuntime = 4016,
        ERROR_KEY_EXPIRES_SOON = 4017,
        SetCdbFailed = 4018,
        NoDefaultGateway = 4019,
        UnknowProfIP = 4020,
        NoFingerPrints = 4021,

    }
}
