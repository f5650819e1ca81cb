/*
 * Handles one client's JSON message envelopes: a challenge-response login, keep-alive pings and,
 * once logged in, commands passed to the CommandExecutor and layout updates raised as an event.
 * HandleAsync reads each envelope's "type" and "payload", replies through the injected send
 * delegate, and returns false when the caller should drop the connection. Besides IsAuthenticated,
 * the only state carried between messages is the nonce issued for AUTH_REQUEST, which a later
 * AUTH_RESPONSE consumes.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace PsxDeckServer.Services;

/// <summary>
/// Per-client auth handler.
/// </summary>
public class AuthSession
{
    private readonly string _password;
    private readonly Func<object, Task> _send;
    private readonly Action<string> _log;
    private readonly CommandExecutor _executor;
    private readonly string _peerLabel;
    /// <summary>
    /// Hex nonce from the latest AUTH_REQUEST. It is null when no challenge is outstanding, so an
    /// AUTH_RESPONSE with no request before it fails.
    /// </summary>
    private string? _nonce;
    public bool IsAuthenticated { get; private set; }

    public event Action? Authenticated;
    public event Func<AuthSession, Task>? ClientReady;
    public event Action<DeckLayoutConfig>? LayoutUpdated;

    public AuthSession(string password, Func<object, Task> send, Action<string> log, CommandExecutor executor, string peerLabel)
    {
        _password = password;
        _send = send;
        _log = log;
        _executor = executor;
        _peerLabel = peerLabel;
    }

    public Task SendAsync(object envelope) => _send(envelope);

    /// <returns>false -> close the connection.</returns>
    public async Task<bool> HandleAsync(JsonElement envelope)
    {
        if (envelope.ValueKind != JsonValueKind.Object) return true;
        string? type = envelope.TryGetProperty("type", out var t) ? t.GetString() : null;
        // When "payload" is absent, payload stays a default element with Undefined kind, so every
        // case checks ValueKind before reading properties from it.
        envelope.TryGetProperty("payload", out var payload);

        switch (type)
        {
            case "AUTH_REQUEST":
                string device = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("device", out var d) ? d.GetString() ?? "unknown" : "unknown";
                // 32 random bytes become a 64-character lowercase hex string, and a repeated
                // request replaces any earlier nonce.
                _nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                _log($"[AUTH] {_peerLabel}: request from \"{device}\", challenge sent");
                await _send(new { type = "AUTH_CHALLENGE", payload = new { nonce = _nonce } });
                return true;

            case "AUTH_RESPONSE":
                string hash = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("hash", out var h) ? h.GetString() ?? "" : "";
                string? nonce = _nonce;
                // The nonce is cleared before the check, so each challenge can be answered only
                // once, whatever the outcome.
                _nonce = null;
                if (nonce != null && VerifyHash(nonce, hash))
                {
                    IsAuthenticated = true;
                    _log($"[AUTH] {_peerLabel}: authenticated");
                    await _send(new { type = "AUTH_OK", payload = new { } });
                    Authenticated?.Invoke();
                    // ClientReady handlers run only after AUTH_OK has been sent, and any exception
                    // they throw is discarded so it cannot end the session.
                    if (ClientReady != null) { try { await ClientReady(this); } catch { } }
                    return true;
                }
                _log($"[AUTH] {_peerLabel}: BAD PASSWORD, closing");
                await _send(new { type = "AUTH_FAIL", payload = new { reason = "BAD_PASSWORD" } });
                return false;

            case "PING":
                await _send(new { type = "PONG", payload = new { } });
                return true;

            case "PONG":
                return true;

            case "COMMAND":
                // A COMMAND before login closes the connection, while an UPDATE_LAYOUT before
                // login is silently ignored further down.
                if (!IsAuthenticated)
                {
                    _log($"[AUTH] {_peerLabel}: COMMAND before auth, closing");
                    await _send(new { type = "AUTH_FAIL", payload = new { reason = "NOT_AUTHENTICATED" } });
                    return false;
                }
                string id = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("id", out var cid) ? cid.GetString() ?? "" : "";
                string action = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("action", out var act) ? act.GetString() ?? "" : "";
                int? value = null;
                // value is set only for a JSON number that fits an Int32. For example, 42 gives
                // 42, but 42.5 or "42" give null, so the executor falls back to its own default.
                if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("value", out var cvalue) && cvalue.ValueKind == JsonValueKind.Number && cvalue.TryGetInt32(out int vi))
                    value = vi;
                string result = _executor.Execute(action, value);
                await _send(new { type = "ACK", payload = new { id, action, result } });
                return true;

            case "UPDATE_LAYOUT":
                if (!IsAuthenticated) return true;
                try
                {
                    // A malformed layout is logged and the connection kept. A JSON null payload
                    // yields null and raises no event.
                    var layout = JsonSerializer.Deserialize<DeckLayoutConfig>(payload.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (layout != null) LayoutUpdated?.Invoke(layout);
                }
                catch (Exception ex)
                {
                    _log($"[LAYOUT] error parsing UPDATE_LAYOUT: {ex.Message}");
                }
                return true;

            default:
                _log($"[NET] {_peerLabel}: ignoring unknown message type \"{type}\"");
                return true; // don't close the connection on unknown types (tolerant)
        }
    }

    /// <summary>
    /// Lowercasing the received hash accepts uppercase hex. FixedTimeEquals returns false when the
    /// lengths differ, so an empty or truncated hash fails.
    /// </summary>
    private bool VerifyHash(string nonce, string receivedHash)
    {
        string expected = ComputeHash(nonce, _password);
        var expectedBytes = Encoding.ASCII.GetBytes(expected);
        var receivedBytes = Encoding.ASCII.GetBytes(receivedHash.ToLowerInvariant());
        return CryptographicOperations.FixedTimeEquals(expectedBytes, receivedBytes);
    }

    /// <summary>
    /// SHA-256 over the UTF-8 bytes of nonce + ":" + password, as 64 lowercase hex characters. The
    /// client must send this same string as "hash".
    /// </summary>
    public static string ComputeHash(string nonce, string password)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(nonce + ":" + password))).ToLowerInvariant();
}
