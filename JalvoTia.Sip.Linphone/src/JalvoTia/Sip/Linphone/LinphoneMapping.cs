using JalvoTia.Core.Models;
using LSPD = Linphone;

namespace JalvoTia.Sip.Linphone;

/// <summary>Translations between the SDK's types and the domain's.</summary>
public static class LinphoneMapping
{
    /// <summary>Gain used for a volume of zero (silence), and the floor below which gain reads as zero.</summary>
    private const float SilenceDb = -60f;

    public static LSPD.MediaEncryption ToMediaEncryption(MediaEncryptionMode mode) => mode switch
    {
        MediaEncryptionMode.Srtp => LSPD.MediaEncryption.SRTP,
        MediaEncryptionMode.Zrtp => LSPD.MediaEncryption.ZRTP,
        _ => LSPD.MediaEncryption.None,
    };

    public static LSPD.TransportType ToTransport(SipTransport transport) => transport switch
    {
        SipTransport.Tcp => LSPD.TransportType.Tcp,
        SipTransport.Tls => LSPD.TransportType.Tls,
        _ => LSPD.TransportType.Udp,
    };

    /// <summary>Null for the SDK states the domain does not show (Idle, Released, updates…).</summary>
    public static CallPhase? ToPhase(LSPD.CallState state) => state switch
    {
        LSPD.CallState.OutgoingInit or LSPD.CallState.OutgoingProgress => CallPhase.Dialing,
        LSPD.CallState.OutgoingRinging or LSPD.CallState.OutgoingEarlyMedia => CallPhase.Ringing,
        LSPD.CallState.IncomingReceived or LSPD.CallState.PushIncomingReceived or LSPD.CallState.IncomingEarlyMedia => CallPhase.Incoming,
        LSPD.CallState.Connected => CallPhase.Connecting,
        LSPD.CallState.StreamsRunning => CallPhase.Active,
        LSPD.CallState.Paused => CallPhase.OnHold,
        LSPD.CallState.PausedByRemote => CallPhase.HeldByRemote,
        LSPD.CallState.Pausing or LSPD.CallState.Resuming => CallPhase.Transitioning,
        LSPD.CallState.End => CallPhase.Ended,
        LSPD.CallState.Error => CallPhase.Failed,
        _ => null,
    };

    /// <summary>A plain end without a reason is Normal; an error without a known reason is Error.</summary>
    public static CallEndReason ToEndReason(LSPD.Reason reason, LSPD.CallState state) => reason switch
    {
        LSPD.Reason.Declined => CallEndReason.Declined,
        LSPD.Reason.Busy => CallEndReason.Busy,
        LSPD.Reason.NotFound => CallEndReason.NotFound,
        LSPD.Reason.NotAnswered => CallEndReason.NoAnswer,
        LSPD.Reason.Unauthorized or LSPD.Reason.Forbidden => CallEndReason.Unauthorized,
        LSPD.Reason.IOError => CallEndReason.Unreachable,
        LSPD.Reason.Transferred => CallEndReason.Transferred,
        _ => state == LSPD.CallState.Error ? CallEndReason.Error : CallEndReason.Normal,
    };

    public static RegistrationStatus ToRegistrationStatus(LSPD.RegistrationState state, LSPD.Reason reason, int protocolCode) => state switch
    {
        LSPD.RegistrationState.Ok => RegistrationStatus.Connected,
        LSPD.RegistrationState.Progress => RegistrationStatus.Registering,
        LSPD.RegistrationState.Failed when protocolCode is 401 or 403
            || reason is LSPD.Reason.Unauthorized or LSPD.Reason.Forbidden => RegistrationStatus.AuthenticationError,
        LSPD.RegistrationState.Failed => RegistrationStatus.ConnectionError,
        _ => RegistrationStatus.Disconnected,
    };

    /// <summary>Gain in dB to a linear volume (0 dB is 1).</summary>
    public static float DbToVolume(float db) => db <= SilenceDb ? 0f : MathF.Pow(10f, db / 20f);

    /// <summary>Linear volume to gain in dB (1 is 0 dB).</summary>
    public static float VolumeToDb(float volume) => volume <= 0f ? SilenceDb : 20f * MathF.Log10(volume);

    public static bool IsHeadsetType(LSPD.AudioDeviceType type) => type is LSPD.AudioDeviceType.Headset
        or LSPD.AudioDeviceType.Headphones or LSPD.AudioDeviceType.Bluetooth or LSPD.AudioDeviceType.BluetoothA2DP
        or LSPD.AudioDeviceType.HearingAid;
}
