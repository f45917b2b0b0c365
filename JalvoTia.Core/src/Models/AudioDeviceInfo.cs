/*
 * Describes an audio device and the directions it supports, stored as combinable flags.
 */
namespace JalvoTia.Core.Models;

[Flags]
public enum AudioDeviceCapability
{
    None = 0,
    Capture = 1,
    Playback = 2,
}

public sealed record AudioDeviceInfo(
    string Id,
    string Name,
    AudioDeviceCapability Capabilities,
    bool IsHeadset)
{
    /// <summary>
    /// HasFlag checks only that bit, so Capabilities of 3 (Capture | Playback) makes both
    /// CanCapture and CanPlay true.
    /// </summary>
    public bool CanCapture => Capabilities.HasFlag(AudioDeviceCapability.Capture);
    public bool CanPlay => Capabilities.HasFlag(AudioDeviceCapability.Playback);
    public override string ToString() => Name;
}
