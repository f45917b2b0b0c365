// Tipos do Linphone SDK 5.4.130.
#pragma warning disable CS1591

namespace Linphone
{
    public enum AVPFMode
    {
        /// <summary>
        /// Default is -1, distinct from the explicit 0 and 1 values.
        /// </summary>
        Default = -1,
        Disabled = 0,
        Enabled = 1,
    }

    public enum AccountCreatorActivationCodeStatus
    {
        Ok = 0,
        TooShort = 1,
        TooLong = 2,
        InvalidCharacters = 3,
    }

    public enum AccountCreatorAlgoStatus
    {
        Ok = 0,
        NotSupported = 1,
    }

    /// <summary>
    /// No explicit values, so XMLRPC is 0 and FlexiAPI is 1.
    /// </summary>
    public enum AccountCreatorBackend
    {
        XMLRPC,
        FlexiAPI,
    }

    public enum AccountCreatorDomainStatus
    {
        Ok = 0,
        Invalid = 1,
    }

    public enum AccountCreatorEmailStatus
    {
        Ok = 0,
        Malformed = 1,
        InvalidCharacters = 2,
    }

    public enum AccountCreatorLanguageStatus
    {
        Ok = 0,
    }

    public enum AccountCreatorPasswordStatus
    {
        Ok = 0,
        TooShort = 1,
        TooLong = 2,
        InvalidCharacters = 3,
        MissingCharacters = 4,
    }

    /// <summary>
    /// Unlike the other AccountCreator statuses, these are single bits and Ok is 1, not 0, although
    /// the type has no Flags attribute.
    /// </summary>
    public enum AccountCreatorPhoneNumberStatus
    {
        Ok = 1 << 0,
        TooShort = 1 << 1,
        TooLong = 1 << 2,
        InvalidCountryCode = 1 << 3,
        Invalid = 1 << 4,
    }

    /// <summary>
    /// Values are explicit and contiguous from 0 to 25, so a new member must take the next free
    /// number.
    /// </summary>
    public enum AccountCreatorStatus
    {
        RequestOk = 0,
        RequestFailed = 1,
        MissingArguments = 2,
        MissingCallbacks = 3,
        AccountCreated = 4,
        AccountNotCreated = 5,
        AccountExist = 6,
        AccountExistWithAlias = 7,
        AccountNotExist = 8,
        AliasIsAccount = 9,
        AliasExist = 10,
        AliasNotExist = 11,
        AccountActivated = 12,
        AccountAlreadyActivated = 13,
        AccountNotActivated = 14,
        AccountLinked = 15,
        AccountNotLinked = 16,
        ServerError = 17,
        PhoneNumberInvalid = 18,
        WrongActivationCode = 19,
        PhoneNumberOverused = 20,
        AlgoNotSupported = 21,
        UnexpectedError = 22,
        NotImplementedError = 23,
        RequestNotAuthorized = 24,
        RequestTooManyRequests = 25,
    }

    public enum AccountCreatorTransportStatus
    {
        Ok = 0,
        Unsupported = 1,
    }

    public enum AccountCreatorUsernameStatus
    {
        Ok = 0,
        TooShort = 1,
        TooLong = 2,
        InvalidCharacters = 3,
        Invalid = 4,
    }

    public enum AccountManagerServicesRequestType
    {
        /// <summary>
        /// Ordinary requests are numbered 0 to 9, and the admin requests start at 100.
        /// </summary>
        SendAccountCreationTokenByPush = 0,
        AccountCreationRequestToken = 1,
        AccountCreationTokenFromAccountCreationRequestToken = 2,
        CreateAccountUsingToken = 3,
        SendPhoneNumberLinkingCodeBySms = 4,
        LinkPhoneNumberUsingCode = 5,
        SendEmailLinkingCodeByEmail = 6,
        LinkEmailUsingCode = 7,
        GetDevicesList = 8,
        DeleteDevice = 9,
        GetCreationTokenAsAdmin = 100,
        GetAccountInfoAsAdmin = 101,
        DeleteAccountAsAdmin = 102,
    }

    public enum AddressFamily
    {
        Inet = 0,
        Inet6 = 1,
        Unspec = 2,
    }

    /// <summary>
    /// Every value is explicit, 0 to 11, including the ones placed after the blank line.
    /// </summary>
    public enum AlertType
    {
        // QOS
        QoSCameraMisfunction = 0,
        QoSCameraLowFramerate = 1,

        QoSVideoStalled = 2,
        QoSHighLossLateRate = 3,
        QoSHighRemoteLossRate = 4,
        QoSBurstOccured = 5,
        QoSRetransmissionFailures = 6,
        QoSLowDownloadBandwidthEstimation = 7,
        QoSLowQualityReceivedVideo = 8,
        QoSLowQualitySentVideo = 9,
        QoSLowSignal = 10,
        QoSLostSignal = 11,
    }

    /// <summary>
    /// A bit set. CapabilityAll is 3, the union of record (1) and play (2), and the engine's ToInfo
    /// tests the two bits separately.
    /// </summary>
    [Flags]
    public enum AudioDeviceCapabilities
    {
        CapabilityRecord = 1 << 0,
        CapabilityPlay = 1 << 1,
        CapabilityAll = CapabilityRecord | CapabilityPlay,
    }

    /// <summary>
    /// Only Unknown has an explicit value, so the rest number by position from Microphone 1 to
    /// HearingAid 11, and reordering would change them. The engine passes these values to
    /// LinphoneMapping.IsHeadsetType.
    /// </summary>
    public enum AudioDeviceType
    {
        Unknown = 0,
        Microphone,
        Earpiece,
        Speaker,
        Bluetooth,
        BluetoothA2DP,
        Telephony,
        AuxLine,
        GenericUsb,
        Headset,
        Headphones,
        HearingAid,
    }

    public enum AuthMethod
    {
        HttpDigest,
        Tls,
        Bearer,
        Basic
    }

    public enum BaudotMode
    {
        Voice,
        Tty,
        HearingCarryOver,
        VoiceCarryOver,
    }

    public enum BaudotStandard
    {
        Us,
        Europe,
    }

    /// <summary>
    /// Outgoing is 0 and Incoming 1. The engine maps Incoming to CallDirection.Incoming and every
    /// other value to Outgoing.
    /// </summary>
    public enum CallDir
    {
        Outgoing = 0,
        Incoming,
    }

    /// <summary>
    /// Numbered by position from Idle 0 to EarlyUpdating 21, with Released at 19. The engine drops
    /// call ids on Released, pauses only from StreamsRunning, Connected or PausedByRemote, and
    /// resumes only from Paused.
    /// </summary>
    public enum CallState
    {
        Idle,
        IncomingReceived,
        PushIncomingReceived,
        OutgoingInit,
        OutgoingProgress,
        OutgoingRinging,
        OutgoingEarlyMedia,
        Connected,
        StreamsRunning,
        Pausing,
        Paused,
        Resuming,
        Referred,
        Error,
        End,
        PausedByRemote,
        UpdatedByRemote,
        IncomingEarlyMedia,
        Updating,
        Released,
        EarlyUpdatedByRemote,
        EarlyUpdating,
    }

    /// <summary>
    /// Numbered by position from Success 0 to DeclinedElsewhere 6.
    /// </summary>
    public enum CallStatus
    {
        Success,
        Aborted,
        Missed,
        Declined,
        EarlyAborted,
        AcceptedElsewhere,
        DeclinedElsewhere,
    }

    public enum ChatMessageDirection
    {
        Incoming,
        Outgoing
    }

    /// <summary>
    /// Numbered by position, so PendingDelivery is 9 and FileTransferCancelling 10.
    /// </summary>
    public enum ChatMessageState
    {
        Idle,
        InProgress,
        Delivered,
        NotDelivered,
        FileTransferError,
        FileTransferDone,
        DeliveredToUser,
        Displayed,
        FileTransferInProgress,
        PendingDelivery,
        FileTransferCancelling,
    }

    /// <summary>
    /// A bit set, so Basic | FlexisipChat is 3.
    /// </summary>
    [Flags]
    public enum ChatRoomBackend
    {
        Basic = 1 << 0,
        FlexisipChat = 1 << 1,
    }

    /// <summary>
    /// A bit set. For example, Basic | OneToOne | Encrypted is 1 + 32 + 64 = 97, and None is 0.
    /// </summary>
    [Flags]
    public enum ChatRoomCapabilities
    {
        None = 0,
        Basic = 1 << 0,
        RealTimeText = 1 << 1,
        Conference = 1 << 2,
        Proxy = 1 << 3,
        Migratable = 1 << 4,
        OneToOne = 1 << 5,
        Encrypted = 1 << 6,
        Ephemeral = 1 << 7,
    }

    [Flags]
    public enum ChatRoomEncryptionBackend
    {
        None = 0,
        Lime = 1 << 0,
    }

    public enum ChatRoomEphemeralMode
    {
        DeviceManaged,
        AdminManaged,
    }

    /// <summary>
    /// A bit set whose filters combine. Call | ChatMessage is 3.
    /// </summary>
    [Flags]
    public enum ChatRoomHistoryFilter
    {
        None = 0,
        Call = (1 << 0),
        ChatMessage = (1 << 1),
        ChatMessageSecurity = (1 << 2),
        Info = (1 << 3),
        InfoNoDevice = (1 << 4),
    }

    /// <summary>
    /// Numbered by position from Unsafe 0 to Safe 3.
    /// </summary>
    public enum ChatRoomSecurityLevel
    {
        Unsafe,
        ClearText,
        Encrypted,
        Safe
    }

    /// <summary>
    /// Numbered by position from None 0 to Deleted 8, the same layout as ConferenceState.
    /// </summary>
    public enum ChatRoomState
    {
        None,
        Instantiated,
        CreationPending,
        Created,
        CreationFailed,
        TerminationPending,
        Terminated,
        TerminationFailed,
        Deleted,
    }

    public enum CodecPriorityPolicy
    {
        Basic = 0,
        Auto = 1
    }

    public enum ConferenceInfoState
    {
        New,
        Updated,
        Cancelled
    }

    public enum ConferenceJoiningMode
    {
        DialIn = 0,
        DialOut = 1
    }

    public enum ConferenceLayout
    {
        Grid,
        ActiveSpeaker,
    }

    public enum ConferenceParticipantListType
    {
        Closed,
        Open,
    }

    public enum ConferenceSchedulerState
    {
        /// <summary>
        /// Only Idle is explicit, so Error is 1, AllocationPending 2, Ready 3 and Updating 4.
        /// </summary>
        Idle = 0,
        Error,
        AllocationPending,
        Ready,
        Updating,
    }

    public enum ConferenceSchedulerType
    {
        /// <summary>
        /// SIP is explicitly 0, so DB is 1 and CCMP 2.
        /// </summary>
        SIP = 0,
        DB,
        CCMP,
    }

    public enum ConferenceSecurityLevel
    {
        None = 0,
        PointToPoint,
        EndToEnd,
    }

    public enum ConferenceState
    {
        None,
        Instantiated,
        CreationPending,
        Created,
        CreationFailed,
        TerminationPending,
        Terminated,
        TerminationFailed,
        Deleted,
    }

    public enum ConfiguringState
    {
        /// <summary>
        /// Successful is 0, so Failed is 1 and Skipped 2.
        /// </summary>
        Successful = 0,
        Failed,
        Skipped
    }

    public enum ConsolidatedPresence
    {
        Online,
        Busy,
        DoNotDisturb,
        Offline,
    }

    public enum CoreLogCollectionUploadState
    {
        /// <summary>
        /// InProgress is 0, so Delivered is 1 and NotDelivered 2.
        /// </summary>
        InProgress = 0,
        Delivered,
        NotDelivered
    }

    public enum EcCalibratorStatus
    {
        /// <summary>
        /// InProgress is 0, so Done is 1, Failed 2 and DoneNoEcho 3.
        /// </summary>
        InProgress = 0,
        Done,
        Failed,
        DoneNoEcho
    }
}
