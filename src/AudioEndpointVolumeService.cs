using System;
using NAudio.CoreAudioApi;

namespace PsxDeckServer.Services;

/// <summary>
/// Master level and mute of the default render (speaker) and capture (microphone) endpoints,
/// through Windows Core Audio.
/// </summary>
public class AudioEndpointVolumeService
{
    public void SetMasterVolume(int percent) => SetLevel(DataFlow.Render, percent);

    public void SetMicVolume(int percent) => SetLevel(DataFlow.Capture, percent);

    public bool ToggleMicMute() => ToggleMute(DataFlow.Capture);

    public bool ToggleSpeakerMute() => ToggleMute(DataFlow.Render);

    private static void SetLevel(DataFlow flow, int percent)
    {
        using var device = GetDefaultDevice(flow);
        device.AudioEndpointVolume.MasterVolumeLevelScalar = Math.Max(0, Math.Min(100, percent)) / 100f;
    }

    private static bool ToggleMute(DataFlow flow)
    {
        using var device = GetDefaultDevice(flow);
        var volume = device.AudioEndpointVolume;
        volume.Mute = !volume.Mute;
        return volume.Mute;
    }

    // Each device is disposed when the call is done: under Mono one left to its finalizer aborts
    // the process.
    private static MMDevice GetDefaultDevice(DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        return enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
    }
}
