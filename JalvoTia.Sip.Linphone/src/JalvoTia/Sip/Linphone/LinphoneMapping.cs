using JalvoTia.Core.Models;

namespace JalvoTia.Sip.Linphone;

// Inside this namespace a bare "Linphone" means JalvoTia.Sip.Linphone; the alias names the SDK.
using Linphone = global::Linphone;

/// <summary>Translations between the SDK's types and the domain's.</summary>
public static class LinphoneMapping
{
    /// <summary>Gain used for a volume of zero (silence), and the floor below which gain reads as zero.</summary>
    private const float SilenceDb = -60f;

    public static Linphone.MediaEncryption ToMediaEncryption(MediaEncryptionMode mode) => mode switch
    {
        MediaEncryptionMode.Srtp => Linphone.MediaEncryption.SRTP,
        MediaEncryptionMode.Zrtp => Linphone.MediaEncryption.ZRTP,
        _ => Linphone.MediaEncryption.None,
    };

    public static Linphone.TransportType ToTransport(SipTransport transport) => transport switch
    {
        SipTransport.Tcp => Linphone.TransportType.Tcp,
        SipTransport.Tls => Linphone.TransportType.Tls,
        _ => Linphone.TransportType.Udp,
    };

    /// <summary>Null for the SDK states the domain does not show (Idle, Released, updates…).</summary>
    public static CallPhase? ToPhase(Linphone.CallState state) => state switch
    {
        Linphone.CallState.OutgoingInit or Linphone.CallState.OutgoingProgress => CallPhase.Dialing,
        Linphone.CallState.OutgoingRinging or Linphone.CallState.OutgoingEarlyMedia => CallPhase.Ringing,
        Linphone.CallState.IncomingReceived or Linphone.CallState.PushIncomingReceived or Linphone.CallState.IncomingEarlyMedia => CallPhase.Incoming,
        Linphone.CallState.Connected => CallPhase.Connecting,
        Linphone.CallState.StreamsRunning => CallPhase.Active,
        Linphone.CallState.Paused => CallPhase.OnHold,
        Linphone.CallState.PausedByRemote => CallPhase.HeldByRemote,
        Linphone.CallState.Pausing or Linphone.CallState.Resuming => CallPhase.Transitioning,
        Linphone.CallState.End => CallPhase.Ended,
        Linphone.CallState.Error => CallPhase.Failed,
        _ => null,
    };

    /// <summary>A plain end without a reason is Normal; an error without a known reason is Error.</summary>
    public static CallEndReason ToEndReason(Linphone.Reason reason, Linphone.CallState state) => reason switch
    {
        Linphone.Reason.Declined => CallEndReason.Declined,
        Linphone.Reason.Busy => CallEndReason.Busy,
        Linphone.Reason.NotFound => CallEndReason.NotFound,
        Linphone.Reason.NotAnswered => CallEndReason.NoAnswer,
        Linphone.Reason.Unauthorized or Linphone.Reason.Forbidden => CallEndReason.Unauthorized,
        Linphone.Reason.IOError => CallEndReason.Unreachable,
        Linphone.Reason.Transferred => CallEndReason.Transferred,
        _ => state == Linphone.CallState.Error ? CallEndReason.Error : CallEndReason.Normal,
    };

    public static RegistrationStatus ToRegistrationStatus(Linphone.RegistrationState state, Linphone.Reason reason, int protocolCode) => state switch
    {
        Linphone.RegistrationState.Ok => RegistrationStatus.Connected,
        Linphone.RegistrationState.Progress => RegistrationStatus.Registering,
        Linphone.RegistrationState.Failed when protocolCode is 401 or 403
            || reason is Linphone.Reason.Unauthorized or Linphone.Reason.Forbidden => RegistrationStatus.AuthenticationError,
        Linphone.RegistrationState.Failed => RegistrationStatus.ConnectionError,
        _ => RegistrationStatus.Disconnected,
    };

    /// <summary>Gain in dB to a linear volume (0 dB is 1).</summary>
    public static float DbToVolume(float db) => db <= SilenceDb ? 0f : MathF.Pow(10f, db / 20f);

    /// <summary>Linear volume to gain in dB (1 is 0 dB).</summary>
    public static float VolumeToDb(float volume) => volume <= 0f ? SilenceDb : 20f * MathF.Log10(volume);

    public static bool IsHeadsetType(Linphone.AudioDeviceType type) => type is Linphone.AudioDeviceType.Headset
        or Linphone.AudioDeviceType.Headphones or Linphone.AudioDeviceType.Bluetooth or Linphone.AudioDeviceType.BluetoothA2DP
        or Linphone.AudioDeviceType.HearingAid;
}
