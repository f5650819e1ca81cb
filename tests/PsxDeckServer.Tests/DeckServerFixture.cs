/*
 * Starts a real server through Program.Start, each under its own config directory, and provides a
 * WebSocket client with helpers for the deck protocol. Test parallelization is turned off for the
 * whole assembly because XDG_CONFIG_HOME is a process-wide variable that each fixture overwrites.
 * The server starts lazily on the first Connect, so a test can first place a layout file at
 * LayoutPath for the server to load. DeckClient queues every incoming message, and its Receive
 * waits for the next one and checks its type.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using PsxDeckServer.Services;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PsxDeckServer.Tests;

/// <summary>
/// A server started as Program starts it, on a free loopback port, with its layout file under a
/// fresh XDG_CONFIG_HOME.
/// </summary>
public class DeckServerFixture : IDisposable
{
    public const string Password = "s3cret";
    /// <summary>
    /// The server logs from its own threads, so its log delegate is this queue's Enqueue method.
    /// </summary>
    public readonly ConcurrentQueue<string> Log = new();
    /// <summary>
    /// Format "N" writes the GUID as 32 digits without hyphens.
    /// </summary>
    public readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "psxdeck-" + Guid.NewGuid().ToString("N"));
    public string LayoutPath => Path.Combine(ConfigHome, "FreeStreamServer", "layout.json");
    public int Port { get; private set; }
    private WebSocketServer? _server;

    public DeckServerFixture()
    {
        // Set before Start, so the store loads and saves under this directory.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
    }

    public void Start()
    {
        // Binding to port 0 lets the OS choose a free loopback port. The probe is stopped so the
        // server can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = Program.Start(Password, Port, Log.Enqueue);
    }

    public DeckClient Connect()
    {
        // Starts the server only on the first Connect, so files written earlier are what the store
        // loads.
        if (_server == null) Start();
        return new DeckClient(Port);
    }

    public void Dispose()
    {
        _server?.Stop();
        // Deletes the directory and its contents, but only if something created it.
        if (Directory.Exists(ConfigHome)) Directory.Delete(ConfigHome, true);
    }
}

public sealed class DeckClient : IDisposable
{
    private readonly WebSocket _ws;
    /// <summary>
    /// Carries messages from websocket-sharp's receive thread to the test thread.
    /// </summary>
    private readonly BlockingCollection<JsonElement> _inbox = new();
    public readonly ManualResetEventSlim Closed = new();

    public DeckClient(int port)
    {
        _ws = new WebSocket($"ws://127.0.0.1:{port}/");
        // Clone detaches the element from its JsonDocument, so it can be kept in the queue.
        _ws.OnMessage += (_, e) => _inbox.Add(JsonDocument.Parse(e.Data).RootElement.Clone());
        _ws.OnClose += (_, _) => Closed.Set();
        _ws.Connect();
    }

    /// <summary>
    /// Default serializer options keep anonymous property names exactly as written.
    /// </summary>
    public void Send(object envelope) => _ws.Send(JsonSerializer.Serialize(envelope));

    public void SendRaw(string frame) => _ws.Send(frame);

    /// <summary>The next message, checked to be of the type, and its payload.</summary>
    public JsonElement Receive(string type)
    {
        // Waits at most 5000 ms. A message of the wrong type fails the test; it is not skipped.
        Assert.True(_inbox.TryTake(out var message, 5000), "no message, wanted " + type);
        Assert.Equal(type, message.GetProperty("type").GetString());
        return message.GetProperty("payload");
    }

    public string RequestNonce()
    {
        Send(new { type = "AUTH_REQUEST", payload = new { device = "test-tablet" } });
        return Receive("AUTH_CHALLENGE").GetProperty("nonce").GetString()!;
    }

    public void SendHash(string hash) => Send(new { type = "AUTH_RESPONSE", payload = new { hash } });

    /// <summary>Logs in and returns the LAYOUT payload that follows AUTH_OK.</summary>
    public JsonElement Login()
    {
        // The hash is computed with the same Password the fixture passed to Program.Start.
        SendHash(AuthSession.ComputeHash(RequestNonce(), DeckServerFixture.Password));
        Receive("AUTH_OK");
        return Receive("LAYOUT");
    }

    /// <summary>Sends a COMMAND and returns the result of its ACK.</summary>
    public string Command(string action, object? value = null)
    {
        // Every command uses id "t1". With no value given, "value" is sent as JSON null.
        Send(new { type = "COMMAND", payload = new { id = "t1", action, value } });
        var ack = Receive("ACK");
        // The ACK echoes the action, which shows that this reply belongs to this command.
        Assert.Equal(action, ack.GetProperty("action").GetString());
        return ack.GetProperty("result").GetString()!;
    }

    public void Dispose() => _ws.Close();
}
