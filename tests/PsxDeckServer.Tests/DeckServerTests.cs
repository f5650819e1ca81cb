/*
 * Checks the deck protocol against a fresh server for each test. The tests cover the
 * challenge-response login and the default layout, failed or early authentication that closes the
 * socket, and frames that are ignored without closing it. They also check how layouts persist
 * across connections and on disk. Each test disposes its fixture, which stops the server and
 * removes its config directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using PsxDeckServer.Services;
using Xunit;

namespace PsxDeckServer.Tests;

public class DeckServerTests : IDisposable
{
    private readonly DeckServerFixture _server = new();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void LoginGivesChallengeOkAndDefaultLayout()
    {
        using var client = _server.Connect();
        string nonce = client.RequestNonce();
        // The nonce must be exactly 64 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{64}$", nonce);
        client.SendHash(AuthSession.ComputeHash(nonce, DeckServerFixture.Password));
        client.Receive("AUTH_OK");
        var layout = client.Receive("LAYOUT");
        // The default layout has 12 controls, and the first is labelled MASTER VOL.
        Assert.Equal(12, layout.GetProperty("controls").GetArrayLength());
        Assert.Equal("MASTER VOL", layout.GetProperty("controls")[0].GetProperty("label").GetString());
    }

    [Fact]
    public void WrongHashOrCommandBeforeLoginFailsAndCloses()
    {
        using var wrong = _server.Connect();
        wrong.RequestNonce();
        // A hash of the right length with the wrong value gives BAD_PASSWORD, and the server then
        // closes the connection.
        wrong.SendHash(new string('0', 64));
        Assert.Equal("BAD_PASSWORD", wrong.Receive("AUTH_FAIL").GetProperty("reason").GetString());
        Assert.True(wrong.Closed.Wait(5000));

        using var early = _server.Connect();
        // A COMMAND sent with no login at all gives NOT_AUTHENTICATED and a close, not an ACK.
        early.Send(new { type = "COMMAND", payload = new { id = "c1", action = "MEDIA_NEXT" } });
        Assert.Equal("NOT_AUTHENTICATED", early.Receive("AUTH_FAIL").GetProperty("reason").GetString());
        Assert.True(early.Closed.Wait(5000));
    }

    [Fact]
    public void PingGivesPong()
    {
        using var client = _server.Connect();
        // PING needs no login.
        client.Send(new { type = "PING", payload = new { } });
        client.Receive("PONG");
    }

    [Fact]
    public void UpdatedLayoutIsServedToTheNextConnection()
    {
        var edited = new { rows = 1, cols = 1, page = 0, controls = new[] { new { id = "x", type = "BUTTON", label = "ONLY", action = "LOCK_PC", row = 0, col = 0 } } };
        using (var client = _server.Connect())
        {
            // Before login the update is dropped and the connection stays open.
            client.Send(new { type = "UPDATE_LAYOUT", payload = edited });
            Assert.Equal(12, client.Login().GetProperty("controls").GetArrayLength());
            client.Send(new { type = "UPDATE_LAYOUT", payload = edited });
            // The PONG round trip makes sure the update frame was handled before this connection
            // closes and the next one logs in.
            client.Send(new { type = "PING", payload = new { } });
            client.Receive("PONG");
        }
        using var next = _server.Connect();
        // The new connection receives the edited layout through the shared store.
        var layout = next.Login();
        Assert.Equal(1, layout.GetProperty("rows").GetInt32());
        Assert.Equal("ONLY", layout.GetProperty("controls")[0].GetProperty("label").GetString());
    }

    [Fact]
    public void UnknownActionGivesUnsupported()
    {
        using var client = _server.Connect();
        client.Login();
        Assert.Equal("UNSUPPORTED", client.Command("FLY_TO_MOON"));
    }

    [Fact]
    public void UnknownTypeOrBadFrameLeavesConnectionOpen()
    {
        using var client = _server.Connect();
        // An unknown type is logged under "[NET]" with its name. Invalid JSON and a non-string
        // type each count as one bad frame, so two are expected. The final PONG shows the
        // connection is still open.
        client.Send(new { type = "HELLO", payload = new { } });
        client.SendRaw("not json");
        client.SendRaw("{\"type\": 5}");
        client.Send(new { type = "PING", payload = new { } });
        client.Receive("PONG");
        Assert.Contains(_server.Log, line => line.StartsWith("[NET]") && line.Contains("HELLO"));
        Assert.Equal(2, _server.Log.Count(line => line.StartsWith("[NET]") && line.Contains("bad frame")));
    }

    [Fact]
    public void NonceAnswersOnceAndOnlyTheLatest()
    {
        using var client = _server.Connect();
        string first = client.RequestNonce();
        // Requesting a second nonce makes the first one invalid, so a hash built from the first
        // fails.
        client.RequestNonce();
        client.SendHash(AuthSession.ComputeHash(first, DeckServerFixture.Password));
        client.Receive("AUTH_FAIL");

        using var again = _server.Connect();
        string hash = AuthSession.ComputeHash(again.RequestNonce(), DeckServerFixture.Password);
        again.SendHash(hash);
        again.Receive("AUTH_OK");
        again.Receive("LAYOUT");
        // Reusing a hash that already succeeded gives AUTH_FAIL, so a nonce works only once.
        again.SendHash(hash);
        again.Receive("AUTH_FAIL");
    }

    [Fact]
    public void UppercaseHashIsAccepted()
    {
        using var client = _server.Connect();
        // Hash comparison ignores case, so an uppercase hex hash is also accepted.
        client.SendHash(AuthSession.ComputeHash(client.RequestNonce(), DeckServerFixture.Password).ToUpperInvariant());
        client.Receive("AUTH_OK");
    }

    [Fact]
    public void CorruptLayoutFileGivesDefaultWrittenBack()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_server.LayoutPath)!);
        // The broken file is written before Connect, so the store reads it when the server starts.
        File.WriteAllText(_server.LayoutPath, "{ not a layout");
        using var client = _server.Connect();
        Assert.Equal(12, client.Login().GetProperty("controls").GetArrayLength());
        using var saved = JsonDocument.Parse(File.ReadAllText(_server.LayoutPath));
        // The default layout is written back to disk. The file uses "Controls" in PascalCase,
        // unlike the camelCase sent on the wire.
        Assert.Equal(12, saved.RootElement.GetProperty("Controls").GetArrayLength());
    }
}
