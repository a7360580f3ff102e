/*
 * Speaks the obs-websocket JSON protocol over one ClientWebSocket. ConnectAsync performs the
 * Hello, Identify and Identified handshake, answering OBS's challenge when it asks for
 * authentication. After that, CallAsync sends each request and reads messages until the response
 * carrying its request id arrives. A semaphore lets one request at a time own the socket. The
 * text, image and input-list methods are thin wrappers over CallAsync.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace FightScoreboard;

public class ObsWebSocketClient : IDisposable
{
    /// <summary>
    /// Null before the first connect and after DisconnectAsync.
    /// </summary>
    private ClientWebSocket? _ws;
    private int _requestId;
    /// <summary>
    /// Serializes CallAsync so only one caller sends and reads at a time; otherwise one caller
    /// could consume another's response.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private string _password = "";

    /// <summary>
    /// True only while the socket is Open; a socket OBS has closed reports false.
    /// </summary>
    public bool IsConnected => _ws?.State == WebSocketState.Open;

    public async Task ConnectAsync(string host, int port, string password, CancellationToken ct = default)
    {
        await DisconnectAsync();
        _password = password;
        _ws = new ClientWebSocket();
        var uri = new Uri($"ws://{host}:{port}");
        await _ws.ConnectAsync(uri, ct);

        var hello = await ReceiveAsync(ct)
            ?? throw new Exception("未收到 OBS Hello 消息");

        // The first message must be op 0 (Hello); anything else aborts the connect.
        if (hello["op"]?.GetValue<int>() != 0)
            throw new Exception("未收到 OBS Hello 消息");

        var d = hello["d"];
        // An authentication object in Hello means OBS requires a password.
        bool needsAuth = d?["authentication"] != null;
        string? challenge = null, salt = null;
        if (needsAuth)
        {
            challenge = d!["authentication"]!["challenge"]?.GetValue<string>();
            salt = d["authentication"]!["salt"]?.GetValue<string>();
        }

        var identify = new JsonObject
        {
            ["op"] = 1,
            ["d"] = new JsonObject { ["rpcVersion"] = 1 }
        };
        // The auth string is added only when a password was given; otherwise Identify goes without
        // it and OBS decides.
        if (needsAuth && !string.IsNullOrEmpty(password) && challenge != null && salt != null)
        {
            identify["d"]!["authentication"] = BuildAuth(challenge, salt, password);
        }

        await SendAsync(identify, ct);

        var identified = await ReceiveAsync(ct);
        // obs-websocket v5 refuses a login by closing the socket (4009 for a wrong password).
        if (_ws.CloseStatus is { } closeStatus)
            throw new Exception($"OBS 鉴权失败 (code={(int)closeStatus}): {_ws.CloseStatusDescription}");
        // Op 2 (Identified) is the only success. A missing reply counts as -1 and fails.
        var op = identified?["op"]?.GetValue<int>() ?? -1;
        if (op != 2)
        {
            if (op == 1)
            {
                var code = identified!["d"]!["code"]?.GetValue<int>() ?? -1;
                var msg = identified!["d"]!["comment"]?.GetValue<string>() ?? "";
                throw new Exception($"OBS 鉴权失败 (code={code}): {msg}");
            }
            throw new Exception($"连接失败 (op={op})");
        }
    }

    /// <summary>
    /// Base64 of SHA-256 over password plus salt gives the secret, then base64 of SHA-256 over
    /// secret plus challenge is the answer, all in UTF-8.
    /// </summary>
    private string BuildAuth(string challenge, string salt, string password)
    {
        var secret = Convert.ToBase64String(
            SHA256.HashData(Encoding.UTF8.GetBytes(password + salt)));
        return Convert.ToBase64String(
            SHA256.HashData(Encoding.UTF8.GetBytes(secret + challenge)));
    }

    public async Task<JsonNode?> CallAsync(string requestType, JsonObject? requestData = null,
        CancellationToken ct = default)
    {
        if (_ws == null || !IsConnected)
            throw new Exception("OBS 未连接");

        await _lock.WaitAsync(ct);
        try
        {
            // Ids keep counting across reconnects, since nothing resets _requestId; the first
            // request after start gets "1".
            int reqId = Interlocked.Increment(ref _requestId);
            var msg = new JsonObject
            {
                ["op"] = 6,
                ["d"] = new JsonObject
                {
                    ["requestType"] = requestType,
                    ["requestId"] = reqId.ToString(),
                    ["requestData"] = requestData ?? new JsonObject()
                }
            };
            await SendAsync(msg, ct);

            // Messages with other opcodes, such as events, and responses with other ids are
            // skipped. A matching failed response throws with OBS's code and comment.
            while (true)
            {
                var resp = await ReceiveAsync(ct);
                if (resp == null) continue;
                if (resp["op"]?.GetValue<int>() != 7) continue;
                var d = resp["d"];
                if (d?["requestId"]?.GetValue<string>() != reqId.ToString()) continue;
                var status = d["requestStatus"];
                if (status?["result"]?.GetValue<bool>() == true)
                    return d["responseData"];
                int code = status?["code"]?.GetValue<int>() ?? -1;
                string comment = status?["comment"]?.GetValue<string>() ?? "";
                throw new Exception($"OBS 请求失败 [{requestType}] (code={code}): {comment}");
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// The empty ContinueWith makes the returned task complete even when the request fails, so
    /// callers never see its exception.
    /// </summary>
    public Task SetTextAsync(string sourceName, string text, CancellationToken ct = default)
        => CallAsync("SetInputSettings", new JsonObject
        {
            ["inputName"] = sourceName,
            ["inputSettings"] = new JsonObject { ["text"] = text }
        }, ct).ContinueWith(_ => { });

    public Task SetImageAsync(string sourceName, string filePath, CancellationToken ct = default)
        => CallAsync("SetInputSettings", new JsonObject
        {
            ["inputName"] = sourceName,
            ["inputSettings"] = new JsonObject { ["file"] = filePath }
        }, ct).ContinueWith(_ => { });

    public async Task<List<string>> GetInputListAsync(CancellationToken ct = default)
    {
        // A null inputKind asks for inputs of every kind. Entries with no name are skipped.
        var resp = await CallAsync("GetInputList", new JsonObject
        {
            ["inputKind"] = null
        }, ct);
        var result = new List<string>();
        if (resp?["inputs"] is JsonArray arr)
        {
            foreach (var item in arr)
            {
                var name = item?["inputName"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(name)) result.Add(name);
            }
        }
        return result;
    }

    private async Task SendAsync(JsonObject obj, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(obj.ToJsonString());
        await _ws!.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
    }

    private async Task<JsonNode?> ReceiveAsync(CancellationToken ct)
    {
        // The 256 KiB buffer receives one fragment at a time, and fragments are appended until
        // EndOfMessage, so longer messages still parse whole.
        var buffer = new byte[256 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await _ws!.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            ms.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        // A close message returns null instead of being parsed.
        if (result.MessageType == WebSocketMessageType.Close) return null;
        return JsonNode.Parse(Encoding.UTF8.GetString(ms.ToArray()));
    }

    public async Task DisconnectAsync()
    {
        if (_ws != null)
        {
            // Errors while closing are swallowed, so the socket is still disposed and cleared.
            try { await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); } catch { }
            _ws.Dispose();
            _ws = null;
        }
    }

    public void Dispose()
    {
        // Starts the disconnect without waiting for it to finish.
        _ = DisconnectAsync();
    }
}
