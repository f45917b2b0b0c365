/*
 * Declares the SIP engine the app drives. It covers lifecycle (start, apply account, register,
 * stop), call control with calls identified by a string callId, and audio device and volume
 * control. Changes are reported through three events. Because it extends IDisposable, whoever
 * holds it must dispose it.
 */
using JalvoTia.Core.Models;

namespace JalvoTia.Core.Abstractions;

public interface ISipEngine : IDisposable
{
    event EventHandler<RegistrationSnapshot>? RegistrationChanged;
    event EventHandler<CallStateEvent>? CallStateChanged;
    event EventHandler? AudioDevicesChanged;

    bool IsStarted { get; }
    RegistrationSnapshot Registration { get; }

    /// <summary>
    /// Start and ApplyAccount take the password separately from the settings record, which carries
    /// no password field here.
    /// </summary>
    void Start(SipAccountSettings settings, string password);
    void ApplyAccount(SipAccountSettings settings, string password);
    void Register();
    void Unregister();
    void Stop();
    void Iterate();

    string Dial(string sipUri);
    void Answer(string callId);
    void Decline(string callId);
    void Hangup(string callId);
    void Hold(string callId);
    void Resume(string callId);
    void SetMicrophoneMuted(string callId, bool muted);
    bool IsMicrophoneMuted(string callId);
    void SendDtmf(string callId, char digit);
    void TransferBlind(string callId, string sipUri);
    /// <summary>
    /// Takes two call IDs, where TransferBlind takes a SIP URI as the target.
    /// </summary>
    void TransferAttended(string callId, string targetCallId);

    IReadOnlyList<AudioDeviceInfo> GetAudioDevices();
    /// <summary>
    /// Both current devices are nullable, so callers must handle a missing device.
    /// </summary>
    AudioDeviceInfo? CurrentInputDevice { get; }
    AudioDeviceInfo? CurrentOutputDevice { get; }
    void SetInputDevice(string deviceId);
    void SetOutputDevice(string deviceId);
    float PlaybackVolume { get; set; }
    float MicrophoneVolume { get; set; }
}
