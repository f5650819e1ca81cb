/*
 * Maps action names from client commands to Windows desktop effects: synthetic media and volume
 * key presses through user32, CoreAudio volume and mute through AudioEndpointVolumeService,
 * workstation locking, a full-desktop screenshot saved as PNG, and launching a browser. Execute
 * returns a status string of "OK", "ERROR" or "UNSUPPORTED", which AuthSession sends back in its
 * ACK. Any exception raised while an action runs is caught and logged, so a failing action reports
 * "ERROR" instead of propagating to the message loop.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;

namespace PsxDeckServer.Services;

public class CommandExecutor
{
    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);
    [DllImport("user32.dll")]
    private static extern bool LockWorkStation();

    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const byte VK_VOLUME_MUTE = 0xAD;
    private const byte VK_VOLUME_DOWN = 0xAE;
    private const byte VK_VOLUME_UP = 0xAF;
    private const byte VK_MEDIA_NEXT_TRACK = 0xB0;
    private const byte VK_MEDIA_PREV_TRACK = 0xB1;
    private const byte VK_MEDIA_PLAY_PAUSE = 0xB3;

    private readonly Action<string> _log;
    private readonly AudioEndpointVolumeService _audio;

    public CommandExecutor(Action<string> log, AudioEndpointVolumeService audio)
    {
        _log = log;
        _audio = audio;
    }

    /// <summary>
    /// Sends key-down followed by key-up for the same virtual key so the system sees one complete
    /// press. Without the key-up, the key would be reported as still held.
    /// </summary>
    private static void TapKey(byte vk)
    {
        keybd_event(vk, 0, 0, UIntPtr.Zero);
        keybd_event(vk, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
    }

    public string Execute(string action, int? value = null)
    {
        try
        {
            switch (action)
            {
                case "SET_VOLUME":
                    // A missing value falls back to 50 for master and 80 for the microphone. The
                    // number is passed on as received; any range handling is left to the audio
                    // service.
                    _audio.SetMasterVolume(value ?? 50);
                    _log($"[CMD] SET_VOLUME -> {value ?? 50}%");
                    return "OK";

                case "SET_MIC_VOLUME":
                    _audio.SetMicVolume(value ?? 80);
                    _log($"[CMD] SET_MIC_VOLUME -> {value ?? 80}%");
                    return "OK";

                case "MUTE_MIC":
                    // The toggle's new mute state is only logged; the action reports "OK" either
                    // way.
                    bool newCaptureMute = _audio.ToggleMicMute();
                    _log($"[CMD] MUTE_MIC (CoreAudio capture mute: {newCaptureMute})");
                    return "OK";

                case "MUTE_SPEAKER":
                    bool newRenderMute = _audio.ToggleSpeakerMute();
                    _log($"[CMD] MUTE_SPEAKER (CoreAudio render mute: {newRenderMute})");
                    return "OK";

                // Unlike SET_VOLUME's absolute level, these keys change volume by whatever step
                // the system applies to one key press.
                case "VOLUME_UP":
                    TapKey(VK_VOLUME_UP);
                    _log("[CMD] VOLUME_UP");
                    return "OK";

                case "VOLUME_DOWN":
                    TapKey(VK_VOLUME_DOWN);
                    _log("[CMD] VOLUME_DOWN");
                    return "OK";

                case "MEDIA_PLAY_PAUSE":
                    TapKey(VK_MEDIA_PLAY_PAUSE);
                    _log("[CMD] MEDIA_PLAY_PAUSE");
                    return "OK";

                case "MEDIA_NEXT":
                    TapKey(VK_MEDIA_NEXT_TRACK);
                    _log("[CMD] MEDIA_NEXT");
                    return "OK";

                case "MEDIA_PREV":
                    TapKey(VK_MEDIA_PREV_TRACK);
                    _log("[CMD] MEDIA_PREV");
                    return "OK";

                case "LOCK_PC":
                    // Logging happens before the call, so the entry appears even when
                    // LockWorkStation fails and "ERROR" is returned.
                    _log("[CMD] LOCK_PC");
                    return LockWorkStation() ? "OK" : "ERROR";

                case "SCREENSHOT":
                    return TakeScreenshot();

                case "OPEN_BROWSER":
                    Process.Start(new ProcessStartInfo("explorer.exe", "https://www.google.com") { UseShellExecute = true });
                    _log("[CMD] OPEN_BROWSER");
                    return "OK";

                // These actions are acknowledged with "OK" but do nothing, so their default-layout
                // buttons still get a normal reply.
                case "CUSTOM_RUN":
                case "SCENE_1":
                case "SCENE_2":
                case "TOGGLE_CAMERA":
                    _log("[CMD] " + action + " (stub, no-op)");
                    return "OK";

                default:
                    // Unknown names give "UNSUPPORTED", which is distinct from "ERROR" for an
                    // action that threw.
                    _log("[CMD] unknown action \"" + action + "\"");
                    return "UNSUPPORTED";
            }
        }
        catch (Exception ex)
        {
            _log("[CMD] " + action + " failed: " + ex.Message);
            return "ERROR";
        }
    }

    private string TakeScreenshot()
    {
        // VirtualScreen spans all monitors, and its Left/Top can be negative when a monitor sits
        // left of or above the primary one. Copying from that origin to 0,0 captures the whole
        // desktop.
        Rectangle bounds = SystemInformation.VirtualScreen;
        using var bitmap = new Bitmap(bounds.Width, bounds.Height);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bitmap.Size);
        }
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "FreeStream");
        Directory.CreateDirectory(dir);
        // The millisecond timestamp keeps file names distinct for captures taken in different
        // milliseconds. Failures here surface through Execute's catch as "ERROR".
        string file = Path.Combine(dir, $"screenshot-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
        bitmap.Save(file, ImageFormat.Png);
        _log("[CMD] SCREENSHOT saved -> " + file);
        return "OK";
    }
}
