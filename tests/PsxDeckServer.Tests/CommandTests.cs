/*
 * Runs deck commands end to end. Each test gets its own server fixture and a client that is
 * already logged in. A test sends COMMAND envelopes, checks the result carried in each ACK, and
 * checks the "[CMD]" lines the server logged. Dispose closes the client before it stops the server
 * and deletes the config directory.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PsxDeckServer.Tests;

/// <summary>Needs the stand-ins of stubs/ and an X display (see README).</summary>
public class CommandTests : IDisposable
{
    private readonly DeckServerFixture _server = new();
    private readonly DeckClient _client;

    public CommandTests()
    {
        _client = _server.Connect();
        _client.Login();
    }

    public void Dispose()
    {
        _client.Dispose();
        _server.Dispose();
    }

    [Fact]
    public void VolumeLevelsAreSetWithDefaultsForMissingValues()
    {
        Assert.Equal("OK", _client.Command("SET_VOLUME", 30));
        // A number is logged as that percentage. The non-numeric "loud" is expected to fall back
        // to 80%.
        Assert.Equal("OK", _client.Command("SET_MIC_VOLUME", "loud"));
        Assert.Contains("[CMD] SET_VOLUME -> 30%", _server.Log);
        Assert.Contains("[CMD] SET_MIC_VOLUME -> 80%", _server.Log);
    }

    [Theory]
    [InlineData("MUTE_MIC", "capture")]
    [InlineData("MUTE_SPEAKER", "render")]
    public void MuteTogglesOnThenOff(string action, string endpoint)
    {
        Assert.Equal("OK", _client.Command(action));
        Assert.Equal("OK", _client.Command(action));
        // Only lines for this action are kept, in order. The first toggle must report mute True
        // and the second False, so the endpoint has to start unmuted.
        Assert.Equal(new[] { $"[CMD] {action} (CoreAudio {endpoint} mute: True)", $"[CMD] {action} (CoreAudio {endpoint} mute: False)" },
            _server.Log.Where(line => line.StartsWith($"[CMD] {action}")));
    }

    [Fact]
    public void KeyActionIsPressed()
    {
        Assert.Equal("OK", _client.Command("MEDIA_PLAY_PAUSE"));
    }

    [Fact]
    public void LockAndBrowserRun()
    {
        Assert.Equal("OK", _client.Command("LOCK_PC"));
        Assert.Equal("OK", _client.Command("OPEN_BROWSER"));
    }

    [Fact]
    public void TwoScreenshotsGiveTwoScreenSizedFiles()
    {
        Assert.Equal("OK", _client.Command("SCREENSHOT"));
        Assert.Equal("OK", _client.Command("SCREENSHOT"));
        // Substring(26) removes the 26-character prefix "[CMD] SCREENSHOT saved -> " and leaves
        // just the file path.
        var files = _server.Log.Where(line => line.StartsWith("[CMD] SCREENSHOT saved -> ")).Select(line => line.Substring(26)).ToList();
        // Two distinct paths show that the second screenshot did not overwrite the first.
        Assert.Equal(2, files.Distinct().Count());
        foreach (string file in files)
        {
            // The image is disposed before File.Delete, because Image.FromFile keeps the file open
            // until then. VirtualScreen spans every monitor.
            using (var image = Image.FromFile(file))
                Assert.Equal(SystemInformation.VirtualScreen.Size, image.Size);
            File.Delete(file);
        }
    }
}
