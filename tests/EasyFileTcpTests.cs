/*
 * Exercises the TCP side of the EasyFile module over TLS on loopback. Port 8095 identifies a PC by
 * name and returns its id, 8096 answers text commands, and 8097 takes a JSON file header and
 * relays the file to the target PC, which the tests play on port 8098. They check the relay, the
 * refusal of a target that presents another certificate, the reply for an unknown id, and the
 * rewriting of an invalid port file.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using EasyScreen_ServeurK;
using EasyScreen_ServeurTCP;
using static TestServer;

public class EasyFileTcpTests
{
    /// <summary>
    /// The connection is returned open because the id stays listed only while this socket lives;
    /// disposing it stands for the PC disconnecting.
    /// </summary>
    private static async Task<(SslStream ssl, string id)> IdentifyAsync(string pcName)
    {
        SslStream ssl = await ConnectTlsAsync(8095);
        await ssl.WriteAsync(Encoding.UTF8.GetBytes(pcName));
        // The whole id reply is expected in a single read.
        return (ssl, await ReadStringAsync(ssl));
    }

    /// <summary>
    /// Each command uses a fresh connection that carries one request and one reply.
    /// </summary>
    private static async Task<string> CommandAsync(string command)
    {
        using SslStream ssl = await ConnectTlsAsync(8096);
        await ssl.WriteAsync(Encoding.UTF8.GetBytes(command));
        return await ReadStringAsync(ssl);
    }

    [Fact]
    public async Task Identification_Ping_Commands_AndDisconnect()
    {
        await EnsureStartedAsync();
        var (first, firstId) = await IdentifyAsync("PC-UN");
        var (second, secondId) = await IdentifyAsync("PC-DEUX");
        using (first)
        using (second)
        {
            Assert.Matches("^[0-9]{6}$", secondId);
            await second.WriteAsync("PING"u8.ToArray());
            Assert.Equal("PONG", await ReadStringAsync(second));

            string clients = await CommandAsync("GET_CLIENTS");
            Assert.Contains($"\"id\":\"{secondId}\",\"ip\":\"127.0.0.1\",\"pcName\":\"PC-DEUX\"", clients);
            Assert.DoesNotContain(firstId, clients);
            // An unrecognised command gets a JSON error object rather than a dropped connection.
            Assert.Equal("{\"error\":\"Commande inconnue\"}", await CommandAsync("GET_SERVERS"));
        }

        // Removal after disposal is asynchronous, so this polls up to 50 times at 100 ms, about 5
        // s.
        for (int i = 0; i < 50 && (await CommandAsync("GET_CLIENTS")).Contains(secondId); i++)
            await Task.Delay(100);
        Assert.DoesNotContain(secondId, await CommandAsync("GET_CLIENTS"));
    }

    [Fact]
    public async Task FileTransfer_ToIdentifiedPc_AndUnknownTarget()
    {
        await EnsureStartedAsync();
        var (ident, id) = await IdentifyAsync("PC-CIBLE");
        using X509Certificate2 cert = X509CertificateLoader.LoadPkcs12FromFile(
            Path.Combine(AppContext.BaseDirectory, "server.pfx"), Tlsbox.GetPfxPassword());
        TcpListener target = new TcpListener(IPAddress.Loopback, 8098);
        target.Start();
        try
        {
            byte[] file = RandomNumberGenerator.GetBytes(300_000);
            Task<(string header, byte[] data)> received = Task.Run(async () =>
            {
                using TcpClient tcp = await target.AcceptTcpClientAsync();
                using SslStream ssl = new SslStream(tcp.GetStream());
                await ssl.AuthenticateAsServerAsync(cert);
                string header = await ReadStringAsync(ssl);
                // The target answers "OK!" to the header before the file bytes arrive; the read
                // then waits for exactly file.Length bytes.
                await ssl.WriteAsync("OK!"u8.ToArray());
                byte[] data = new byte[file.Length];
                await ssl.ReadExactlyAsync(data);
                return (header, data);
            });

            using SslStream sender = await ConnectTlsAsync(8097);
            await sender.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(
                new EasyFileHeader { TargetId = id, FileName = "photo.bin", FileSize = file.Length }));
            // The module acknowledges the header with "ACK" before the sender writes any file
            // data.
            Assert.Equal("ACK", await ReadStringAsync(sender));
            await sender.WriteAsync(file);

            var (header, data) = await received.WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Equal(id, JsonSerializer.Deserialize<EasyFileHeader>(header)!.TargetId);
            Assert.Equal(file, data);
        }
        finally
        {
            target.Stop();
            ident.Dispose();
        }

        // a PC that answers on 8098 with another certificate is not sent the file
        var (other, otherId) = await IdentifyAsync("PC-AUTRE");
        using RSA key = RSA.Create(2048);
        using X509Certificate2 otherCert = new CertificateRequest("CN=easyscreen_bestidentity", key,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // Same port and subject name, but a freshly self-signed certificate.
        TcpListener impostor = new TcpListener(IPAddress.Loopback, 8098);
        impostor.Start();
        try
        {
            Task<string> header = Task.Run(async () =>
            {
                using TcpClient tcp = await impostor.AcceptTcpClientAsync();
                using SslStream ssl = new SslStream(tcp.GetStream());
                await ssl.AuthenticateAsServerAsync(otherCert);
                string received = await ReadStringAsync(ssl);
                // An empty read means the module closed the connection without sending a header,
                // which is turned into an exception.
                return received.Length > 0 ? received : throw new IOException("fermé");
            });
            using SslStream sender = await ConnectTlsAsync(8097);
            await sender.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(new EasyFileHeader { TargetId = otherId, FileName = "x", FileSize = 1 }));
            Exception refused = await Assert.ThrowsAnyAsync<Exception>(() => header.WaitAsync(TimeSpan.FromSeconds(20)));
            // The task must fail because the module dropped the target, not because it hung until
            // the 20 s limit.
            Assert.IsNotType<TimeoutException>(refused);
        }
        finally
        {
            impostor.Stop();
            other.Dispose();
        }

        using SslStream lost = await ConnectTlsAsync(8097);
        await lost.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(new EasyFileHeader { TargetId = "000000", FileName = "x", FileSize = 1 }));
        string answer = "";
        // "ACK" and "TARGET_NOT_FOUND" may arrive in one read or in several, so up to five reads
        // are joined before comparing.
        for (int i = 0; i < 5 && !answer.Contains("TARGET_NOT_FOUND"); i++)
            answer += await ReadStringAsync(lost);
        Assert.Equal("ACKTARGET_NOT_FOUND", answer);
    }

    [Fact]
    public async Task InvalidPortsFile_IsRewrittenWithDefaults()
    {
        await EnsureStartedAsync();
        string confPath = Path.Combine(AppContext.BaseDirectory, "easyfile_tcp.conf");
        // Only the first port is not a number; the other two lines already hold their default
        // values.
        File.WriteAllText(confPath, "IDENT_CLIENTS=abc\nJSON_COMMAND=8096\nFILE_CANAL=8097\n");

        // Starting the module again rereads the file and writes the default 8095 back in place of
        // "abc".
        await EasyFileModule.StartAsync(null!, "");

        string conf = File.ReadAllText(confPath);
        Assert.Contains("IDENT_CLIENTS=8095", conf);
        Assert.Contains("JSON_COMMAND=8096", conf);
        Assert.Contains("FILE_CANAL=8097", conf);
    }
}
