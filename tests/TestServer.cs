/*
 * Shared by the test classes. EnsureStartedAsync runs Program.StartServicesAsync once through a
 * Lazy, so every caller awaits the same start. ConnectTlsAsync opens a TLS client to a loopback
 * port, and ReadStringAsync returns a single read decoded as UTF-8.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using EasyScreen_ServeurTCP;

// Starts the modules once, behind the licence gate, as Program.Main does after the check.
internal static class TestServer
{
    private static readonly Lazy<Task> Started = new(Program.StartServicesAsync);

    public static Task EnsureStartedAsync() => Started.Value;

    public static async Task<SslStream> ConnectTlsAsync(int port)
    {
        // Attempts 0 to 49 swallow the error and wait 100 ms, about 5 s while a port starts
        // listening; the failure of attempt 50 is thrown.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                TcpClient tcp = new TcpClient();
                await tcp.ConnectAsync("127.0.0.1", port);
                // The validation callback returns true, so the self-signed server certificate is
                // accepted.
                SslStream ssl = new SslStream(tcp.GetStream(), false, (s, cert, chain, err) => true);
                await ssl.AuthenticateAsClientAsync("easyscreen_bestidentity");
                return ssl;
            }
            catch (Exception) when (attempt < 50)
            {
                await Task.Delay(100);
            }
        }
    }

    public static async Task<string> ReadStringAsync(Stream stream)
    {
        byte[] buffer = new byte[8192];
        // One read only: a reply split across packets comes back in part, and a closed stream
        // gives "".
        int read = await stream.ReadAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        return Encoding.UTF8.GetString(buffer, 0, read);
    }
}
