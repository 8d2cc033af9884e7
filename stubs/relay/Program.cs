// Stand-in for the relay server, which is not part of this repository. It pairs two WebSocket
// clients by a six-digit code (/code) or by a room name (the base path and /reconnect), then
// forwards every message unchanged. Start: dotnet run --project stubs/relay -- --urls http://localhost:5080
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

var app = WebApplication.Create(args);
app.UseWebSockets();
// Waiting hosts by "path name", the name being a code or a room; presence registrations likewise.
var waiting = new ConcurrentDictionary<string, Host>();
var presence = new ConcurrentDictionary<string, int>();

app.Run(async context =>
{
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var token = context.RequestAborted;
    var path = context.Request.Path.Value?.TrimEnd('/') ?? "";
    var command = await ReadCommand(socket, token);
    var parts = command?.Split(' ', 2);
    switch (parts)
    {
        case ["HOSTCODE"]:
            string code;
            var host = new Host(socket);
            do code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            while (!waiting.TryAdd(path + " " + code, host));
            await Send(socket, "W" + code, token);
            await Wait(host, path + " " + code, TimeSpan.FromSeconds(120), token);
            break;
        case ["HOST", var room]:
            var roomHost = new Host(socket);
            if (!waiting.TryAdd(path + " " + room, roomHost)) { await Refuse(socket, token); break; }
            await Send(socket, "W", token);
            await Wait(roomHost, path + " " + room, Timeout.InfiniteTimeSpan, token);
            break;
        case ["JOINCODE" or "JOIN", var name]:
            if (!waiting.TryRemove(path + " " + name, out var found)) { await Refuse(socket, token); break; }
            await Send(socket, "G", token);
            try { await Send(found.Socket, "G", token); }
            catch (Exception error) when (error is WebSocketException or InvalidOperationException or ObjectDisposedException) { await Refuse(socket, token); break; }
            found.Guest.TrySetResult(socket);
            var buffer = new byte[65536];
            await Pump(socket, found.Socket, socket.ReceiveAsync(buffer, token), buffer, token);
            break;
        case ["PRESENCE", var present]:
            presence.AddOrUpdate(path + " " + present, 1, (_, count) => count + 1);
            try
            {
                await Send(socket, "W", token);
                var ignored = new byte[256];
                while ((await socket.ReceiveAsync(ignored, token)).MessageType != WebSocketMessageType.Close) { }
            }
            catch (Exception error) when (error is WebSocketException or OperationCanceledException) { }
            finally { presence.AddOrUpdate(path + " " + present, 0, (_, count) => count - 1); }
            await Close(socket);
            break;
        case ["CHECK", var checkedRoom]:
            var key = path + " " + checkedRoom;
            await Send(socket, waiting.ContainsKey(key) ? "Y" : presence.TryGetValue(key, out var count) && count > 0 ? "B" : "N", token);
            await Close(socket);
            break;
        default:
            await Refuse(socket, token);
            break;
    }

    // The host waits for a guest; it gets 'T' when expiry passes first. A host that closes or
    // sends anything before a guest comes is dropped.
    async Task Wait(Host host, string key, TimeSpan expiry, CancellationToken token)
    {
        var buffer = new byte[65536];
        var first = host.Socket.ReceiveAsync(buffer, token);
        var expired = Task.Delay(expiry, token);
        var done = await Task.WhenAny(first, expired, host.Guest.Task);
        if (done != host.Guest.Task && waiting.TryRemove(KeyValuePair.Create(key, host)))
        {
            if (done == expired && !token.IsCancellationRequested) await Send(host.Socket, "T", token);
            await Close(host.Socket);
            return;
        }
        await Pump(host.Socket, await host.Guest.Task, first, buffer, token);
    }
});
app.Run();

static async Task<string?> ReadCommand(WebSocket socket, CancellationToken token)
{
    var text = new StringBuilder();
    var buffer = new byte[256];
    while (text.Length < 256)
    {
        var result = await socket.ReceiveAsync(buffer, token);
        if (result.MessageType != WebSocketMessageType.Binary) return null;
        text.Append(Encoding.ASCII.GetString(buffer, 0, result.Count));
        var end = text.ToString().IndexOf('\n');
        if (end >= 0) return text.ToString(0, end);
    }
    return null;
}

static Task Send(WebSocket socket, string text, CancellationToken token) =>
    socket.SendAsync(Encoding.ASCII.GetBytes(text), WebSocketMessageType.Binary, true, token);

static async Task Refuse(WebSocket socket, CancellationToken token)
{
    try { await Send(socket, "E", token); }
    catch (Exception error) when (error is WebSocketException or OperationCanceledException) { }
    await Close(socket);
}

// Forwards every message of one side to the other until one closes, then closes both.
static async Task Pump(WebSocket from, WebSocket to, Task<WebSocketReceiveResult> pending, byte[] buffer, CancellationToken token)
{
    try
    {
        for (var result = await pending; result.MessageType != WebSocketMessageType.Close; result = await from.ReceiveAsync(buffer, token))
            await to.SendAsync(new ArraySegment<byte>(buffer, 0, result.Count), result.MessageType, result.EndOfMessage, token);
    }
    catch (Exception error) when (error is WebSocketException or OperationCanceledException or InvalidOperationException or ObjectDisposedException) { }
    finally
    {
        await Close(to);
        await Close(from);
    }
}

static async Task Close(WebSocket socket)
{
    try
    {
        if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
    }
    catch (Exception error) when (error is WebSocketException or InvalidOperationException or OperationCanceledException or ObjectDisposedException) { }
}

sealed record Host(WebSocket Socket)
{
    public TaskCompletionSource<WebSocket> Guest { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}
