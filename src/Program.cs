/*
 * Runs a password-protected WebSocket deck server. Main takes a password and an optional port,
 * calls Start, then blocks forever. Start loads one layout store and builds one command executor,
 * and every connection shares both. Each connection gets its own DeckConnection, which on open
 * creates an AuthSession that replies through camelCase JSON text frames. Incoming text frames are
 * parsed and passed to that session: a false result closes the socket, and any exception is logged
 * while the frame is dropped.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PsxDeckServer.Services;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace PsxDeckServer;

public static class Program
{
    /// <summary>
    /// camelCase turns the layout's property names lowercase on the wire, so clients read
    /// "controls" while the layout file keeps "Controls".
    /// </summary>
    private static readonly JsonSerializerOptions EnvelopeOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public static int Main(string[] args)
    {
        // An empty password is rejected in the same way as a missing one, with exit code 2.
        if (args.Length < 1 || args[0].Length == 0)
        {
            Console.Error.WriteLine("usage: PsxDeckServer <password> [port]   (port defaults to 8765)");
            return 2;
        }
        // A port argument that is not a number makes int.Parse throw before any server starts.
        Start(args[0], args.Length > 1 ? int.Parse(args[1]) : 8765, Console.WriteLine);
        // Start returns once the server is listening, so the main thread parks here and the return
        // below is never reached.
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <summary>
    /// Creates the layout store, the audio service and the executor, and serves the deck panel on
    /// the port, path "/", on all interfaces.
    /// </summary>
    public static WebSocketServer Start(string password, int port, Action<string> log)
    {
        var store = new LayoutStore();
        // The layout is loaded once, before serving. Because this single store is shared, a layout
        // saved on one connection is what later connections receive.
        store.Load();
        var executor = new CommandExecutor(log, new AudioEndpointVolumeService());
        var server = new WebSocketServer(port);
        // websocket-sharp calls this factory for each new connection, so each connection has its
        // own DeckConnection and session but the same executor and store.
        server.AddWebSocketService("/", () => new DeckConnection(password, log, executor, store));
        server.Start();
        log($"[NET] listening on port {port}");
        return server;
    }

    private class DeckConnection : WebSocketBehavior
    {
        private readonly string _password;
        private readonly Action<string> _log;
        private readonly CommandExecutor _executor;
        private readonly LayoutStore _store;
        /// <summary>
        /// Null until OnOpen runs. OnMessage dereferences it with "!" and relies on OnOpen having
        /// run first.
        /// </summary>
        private AuthSession? _session;

        public DeckConnection(string password, Action<string> log, CommandExecutor executor, LayoutStore store)
        {
            _password = password;
            _log = log;
            _executor = executor;
            _store = store;
        }

        protected override void OnOpen()
        {
            // The send callback sends synchronously and hands back an already completed task.
            _session = new AuthSession(_password, envelope =>
            {
                Send(JsonSerializer.Serialize(envelope, EnvelopeOptions));
                return Task.CompletedTask;
            }, _log, _executor, Context.UserEndPoint.ToString());
            // The store's Current value is read when the session raises ClientReady, which the
            // tests see right after AUTH_OK, so the client gets the latest saved layout.
            _session.ClientReady += session => session.SendAsync(new { type = "LAYOUT", payload = _store.Current });
            _session.LayoutUpdated += _store.Update;
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            // Binary frames are dropped without a log line or a reply.
            if (!e.IsText) return;
            try
            {
                using var doc = JsonDocument.Parse(e.Data);
                // Blocks on the session's async handler, so frames on one connection are processed
                // one at a time. A false result, as after a failed login or a command sent before
                // login, closes the connection.
                if (!_session!.HandleAsync(doc.RootElement).GetAwaiter().GetResult())
                    Context.WebSocket.Close();
            }
            catch (Exception ex)
            {
                // Both JSON parse errors and exceptions thrown while handling a frame end up here,
                // and the connection stays open.
                _log($"[NET] {Context.UserEndPoint}: bad frame ignored: {ex.Message}");
            }
        }
    }
}
