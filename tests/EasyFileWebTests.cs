/*
 * Drives the WebSocket channels on port 8090 as a client. Over easyfileident a PC registers and
 * answers ping, over easyfilecommand the other registered clients are listed, and over
 * easyfiletransfer a sender is paired with a receiver id to relay binary messages and completion
 * notices. ConnectAsync starts the server once through TestServer. Each reply is a JSON text
 * message read whole by ReceiveRawAsync. Further tests cover the bcrypt password file and the
 * refusal of an unlisted path.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using static TestServer;

public class EasyFileWebTests
{
    private static async Task<ClientWebSocket> ConnectAsync(string channel)
    {
        await EnsureStartedAsync();
        ClientWebSocket ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:8090/ws/{channel}"), CancellationToken.None);
        return ws;
    }

    private static Task SendAsync(WebSocket ws, object message) =>
        ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>
    /// Fragments are appended until EndOfMessage, so the result is one whole message whatever its
    /// size; the type returned is that of the last fragment.
    /// </summary>
    private static async Task<(WebSocketMessageType type, byte[] data)> ReceiveRawAsync(WebSocket ws)
    {
        using MemoryStream ms = new MemoryStream();
        byte[] buffer = new byte[65536];
        WebSocketReceiveResult result;
        do
        {
            // The 10 s limit applies to each fragment, not to the whole message.
            result = await ws.ReceiveAsync(buffer, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
            ms.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        return (result.MessageType, ms.ToArray());
    }

    private static async Task<JsonElement> ReceiveJsonAsync(WebSocket ws) =>
        JsonDocument.Parse((await ReceiveRawAsync(ws)).data).RootElement;

    private static async Task<string> RegisterAsync(WebSocket ws, string pcName)
    {
        await SendAsync(ws, new { action = "register", pcName });
        JsonElement reply = await ReceiveJsonAsync(ws);
        Assert.Equal("registered", reply.GetProperty("action").GetString());
        return reply.GetProperty("id").GetString()!;
    }

    /// <summary>
    /// A separate command socket is opened for each query, and the id passed as selfId is left out
    /// of the returned list.
    /// </summary>
    private static async Task<string[]> OtherClientsAsync(string selfId)
    {
        using ClientWebSocket command = await ConnectAsync("easyfilecommand");
        await SendAsync(command, new { action = "get_clients", selfId });
        JsonElement reply = await ReceiveJsonAsync(command);
        Assert.Equal("clients_list", reply.GetProperty("action").GetString());
        return reply.GetProperty("clients").EnumerateArray().Select(c => c.GetProperty("id").GetString()!).ToArray();
    }

    [Fact]
    public async Task Ident_Register_Ping_GetClients_AndClose()
    {
        using ClientWebSocket a = await ConnectAsync("easyfileident");
        using ClientWebSocket b = await ConnectAsync("easyfileident");
        using ClientWebSocket again = await ConnectAsync("easyfileident");
        string idA = await RegisterAsync(a, "PC-A");
        string idB = await RegisterAsync(b, "PC-B");
        Assert.Matches("^[0-9]{6}$", idA);
        Assert.NotEqual(idA, idB);

        await SendAsync(a, new { action = "ping" });
        Assert.Equal("pong", (await ReceiveJsonAsync(a)).GetProperty("action").GetString());

        string[] others = await OtherClientsAsync(idA);
        Assert.Contains(idB, others);
        Assert.DoesNotContain(idA, others);

        // A second registration under the same PC name replaces the first, so idA drops out of the
        // list even though socket a is still open.
        string idAgain = await RegisterAsync(again, "PC-A");
        Assert.DoesNotContain(idA, await OtherClientsAsync(idB));

        await b.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
        // Waits up to about 5 s for the closed socket b to be removed from the list.
        for (int i = 0; i < 50 && (await OtherClientsAsync(idAgain)).Contains(idB); i++)
            await Task.Delay(100);
        Assert.DoesNotContain(idB, await OtherClientsAsync(idAgain));
    }

    [Fact]
    public async Task Transfer_RelaysToRegisteredReceiver_AndRefusesUnknown()
    {
        using ClientWebSocket receiver = await ConnectAsync("easyfiletransfer");
        using ClientWebSocket sender = await ConnectAsync("easyfiletransfer");
        // register_receiver gets no reply, so its completion is detected by retrying
        // start_transfer until transfer_ready comes back.
        await SendAsync(receiver, new { action = "register_receiver", id = "111111" });

        JsonElement reply = default;
        for (int i = 0; i < 50; i++)
        {
            await SendAsync(sender, new { action = "start_transfer", fromId = "222222", targetId = "111111", fileName = "a.bin", fileSize = 4096 });
            reply = await ReceiveJsonAsync(sender);
            if (reply.GetProperty("action").GetString() == "transfer_ready") break;
            await Task.Delay(100);
        }
        Assert.Equal("transfer_ready", reply.GetProperty("action").GetString());
        // The receiver learns of the pending transfer, including the file name, before any bytes
        // arrive.
        JsonElement incoming = await ReceiveJsonAsync(receiver);
        Assert.Equal("incoming_transfer", incoming.GetProperty("action").GetString());
        Assert.Equal("a.bin", incoming.GetProperty("fileName").GetString());

        // another socket cannot take over a receiver id that is still open
        using ClientWebSocket impostor = await ConnectAsync("easyfiletransfer");
        // The takeover attempt on the still-open id 111111 is followed by a transfer to an unknown
        // id. Its transfer_error shows the impostor is still served, and the next transfer to
        // 111111 reaching the original receiver shows the id kept its first owner.
        await SendAsync(impostor, new { action = "register_receiver", id = "111111" });
        await SendAsync(impostor, new { action = "start_transfer", fromId = "333333", targetId = "999999", fileName = "c.bin", fileSize = 1 });
        Assert.Equal("transfer_error", (await ReceiveJsonAsync(impostor)).GetProperty("action").GetString());
        using ClientWebSocket second = await ConnectAsync("easyfiletransfer");
        await SendAsync(second, new { action = "start_transfer", fromId = "333333", targetId = "111111", fileName = "b.bin", fileSize = 16 });
        Assert.Equal("transfer_ready", (await ReceiveJsonAsync(second)).GetProperty("action").GetString());
        Assert.Equal("b.bin", (await ReceiveJsonAsync(receiver)).GetProperty("fileName").GetString());

        // two senders to one receiver: each message is relayed whole
        byte[] chunk = RandomNumberGenerator.GetBytes(4096);
        // The first 2048 bytes go out as a non-final fragment, leaving a message open at the
        // receiver.
        await sender.SendAsync(chunk.AsMemory(0, 2048), WebSocketMessageType.Binary, false, CancellationToken.None);
        byte[] start = new byte[2048];
        for (int got = 0; got < start.Length;)
            got += (await receiver.ReceiveAsync(start.AsMemory(got), CancellationToken.None)).Count;
        byte[] otherChunk = RandomNumberGenerator.GetBytes(16);
        // A complete message from the second sender arrives while the first is unfinished; the 300
        // ms pause gives the server time to interleave it if it would.
        await second.SendAsync(otherChunk, WebSocketMessageType.Binary, true, CancellationToken.None);
        await Task.Delay(300);
        await sender.SendAsync(chunk.AsMemory(2048), WebSocketMessageType.Binary, true, CancellationToken.None);
        // The rest of the first message must arrive before the other one; for example, the 2048
        // bytes read earlier plus these 2048 rebuild the 4096-byte chunk.
        var (type, data) = await ReceiveRawAsync(receiver);
        Assert.Equal(WebSocketMessageType.Binary, type);
        Assert.Equal(chunk, start.Concat(data).ToArray());
        Assert.Equal(otherChunk, (await ReceiveRawAsync(receiver)).data);

        // transfer_done from the sender is passed on to the receiver as transfer_complete.
        await SendAsync(sender, new { action = "transfer_done" });
        Assert.Equal("transfer_complete", (await ReceiveJsonAsync(receiver)).GetProperty("action").GetString());

        // A target id with no registered receiver is refused with transfer_error on the sender's
        // socket.
        await SendAsync(sender, new { action = "start_transfer", fromId = "222222", targetId = "999999", fileName = "b.bin", fileSize = 1 });
        Assert.Equal("transfer_error", (await ReceiveJsonAsync(sender)).GetProperty("action").GetString());
    }

    [Fact]
    public async Task Password_WrongIsRefused_RightOpensChannel()
    {
        string confPath = Path.Combine(AppContext.BaseDirectory, "passwd_web.conf");
        // The hash is written before connecting because the server reads it for each new
        // connection; the finally block deletes it so later tests run without a password.
        File.WriteAllText(confPath, "PASSWDWEB_BCRYPT=" + BCrypt.Net.BCrypt.HashPassword("secret") + "\n");
        try
        {
            using ClientWebSocket wrong = await ConnectAsync("easyfileident");
            // With a password set, the server speaks first with auth_required before any channel
            // message.
            Assert.Equal("auth_required", (await ReceiveJsonAsync(wrong)).GetProperty("action").GetString());
            await SendAsync(wrong, new { action = "auth", password = "faux" });
            Assert.Equal("auth_failed", (await ReceiveJsonAsync(wrong)).GetProperty("action").GetString());
            // After auth_failed, the next frame is the server's close.
            Assert.Equal(WebSocketMessageType.Close, (await ReceiveRawAsync(wrong)).type);

            using ClientWebSocket right = await ConnectAsync("easyfileident");
            Assert.Equal("auth_required", (await ReceiveJsonAsync(right)).GetProperty("action").GetString());
            await SendAsync(right, new { action = "auth", password = "secret" });
            Assert.Equal("auth_ok", (await ReceiveJsonAsync(right)).GetProperty("action").GetString());
            Assert.Matches("^[0-9]{6}$", await RegisterAsync(right, "PC-MDP"));
        }
        finally
        {
            File.Delete(confPath);
        }
    }

    [Fact]
    public async Task PathNotAllowed_IsRefused()
    {
        // The 404 answer makes the client handshake fail with a WebSocketException.
        await Assert.ThrowsAnyAsync<WebSocketException>(() => ConnectAsync("autre"));
    }
}
