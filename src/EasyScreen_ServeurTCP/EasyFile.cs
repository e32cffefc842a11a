/*
 * Runs a TLS relay on three ports: clients register by PC name, other clients ask for the list of
 * registered clients, and senders push files that are forwarded to a registered client. StartAsync
 * loads the server certificate from server.pfx and reads the port settings, then starts one accept
 * loop per port on a background task. Identification connections stay open, and the shared
 * EasyFileClients dictionary holds one entry per live registration, keyed by a six-digit id. The
 * command channel reads that dictionary to answer GET_CLIENTS. The file channel looks up the
 * target id there, connects to that client's IP on port 8098 and streams the bytes through.
 */
using EasyScreen_ServeurK;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace EasyScreen_ServeurTCP
{
    public static class EasyFileModule
    {
        /// <summary>
        /// Registry of connected clients, keyed by the id sent back to each client. Identification
        /// tasks add and remove entries while command and file tasks read them at the same time, so
        /// it is a ConcurrentDictionary.
        /// </summary>
        private static ConcurrentDictionary<string, EasyFileClientInfo> EasyFileClients = new();
        /// <summary>
        /// Set once in StartAsync before any listener starts. Every handshake uses it as the server
        /// certificate, and the outgoing connection to a target also accepts a certificate whose
        /// hash matches this one.
        /// </summary>
        private static X509Certificate2 _cert = null!;

        // ----------------------------------------------------------------
        // ✅ Lance les 3 listeners EasyFile
        // ----------------------------------------------------------------
        public static async Task StartAsync(X509Certificate2 certUnused, string pfxPasswordUnused)
        {
            // ✅ Charge le certificat du serveur
            try
            {
                // The certificate and password passed as arguments are not read. The certificate
                // comes from server.pfx beside the executable and its password from
                // Tlsbox.GetPfxPassword.
                string pfxPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.pfx");
                string pfxPassword = Tlsbox.GetPfxPassword();

                // UserKeySet keeps the private key in the current user's key store, and
                // PersistKeySet keeps it there after the object is disposed.
                _cert = new X509Certificate2(
                    pfxPath,
                    pfxPassword,
                    X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);

                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine($"[EasyFile] Certificat chargé : {_cert.Subject}");
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine($"[EasyFile] ERREUR chargement certificat : {ex.Message}");
                Console.ResetColor();
                // If the certificate cannot be loaded, no port is read and no listener starts.
                return;
            }
            // Ports must be set before they are printed and before the Task.Run closures below
            // read them.
            LoadEasyFilePorts();
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("*-----------------------------*");
            Console.WriteLine("*------ EASY FILE TCP --------*");
            Console.WriteLine("*-----------------------------*");
            Console.WriteLine($"{PortIdent} : identification clients");
            Console.WriteLine($"{PortJson}  : commandes JSON");
            Console.WriteLine($"{PortFile}  : transfert fichiers");
            Console.WriteLine("*-----------------------------*");
            Console.ResetColor();

            // Fire-and-forget: StartAsync returns at once. An exception in a loop is logged inside
            // it, and that port then stops accepting.
            _ = Task.Run(() => ListenIdentification(PortIdent));
            _ = Task.Run(() => ListenCommands(PortJson));
            _ = Task.Run(() => ListenFileTransfer(PortFile));

            await Task.CompletedTask;
        }
        /// <summary>
        /// Reads key=value lines from easyfile_tcp.conf. Any malformed line, unknown key, port
        /// outside 1..65535 or missing key makes the whole file invalid, and then all three
        /// defaults are used and written back. For example, a file with JSON_COMMAND=70000 is
        /// replaced by 8095, 8096 and 8097, even if its other two lines were valid.
        /// </summary>
        private static void LoadEasyFilePorts()
        {
            string confPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "easyfile_tcp.conf");

            Dictionary<string, int> defaults = new()
            {
                ["IDENT_CLIENTS"] = 8095,
                ["JSON_COMMAND"] = 8096,
                ["FILE_CANAL"] = 8097
            };

            Dictionary<string, int> config = new();
            bool valid = true;

            if (File.Exists(confPath))
            {
                foreach (string line in File.ReadAllLines(confPath))
                {
                    // Only lines whose first character is '#' are comments. " # note" is parsed as
                    // a setting and, having no '=', makes the file invalid.
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#"))
                        continue;

                    // Splits at the first '=' only, so "FILE_CANAL=80=97" keeps "80=97" as the
                    // value, which then fails the integer parse.
                    string[] parts = line.Split('=', 2);
                    if (parts.Length != 2) { valid = false; break; }

                    string key = parts[0].Trim();
                    if (!defaults.ContainsKey(key)) { valid = false; break; }

                    if (!int.TryParse(parts[1].Trim(), out int val) || val <= 0 || val > 65535)
                    { valid = false; break; }

                    // A repeated key is not rejected; the later line wins.
                    config[key] = val;
                }

                // Vérifier que toutes les clés attendues sont présentes
                foreach (string key in defaults.Keys)
                    if (!config.ContainsKey(key)) { valid = false; break; }
            }
            else
            {
                valid = false;
            }

            // The rewrite overwrites the whole file, so comments or values the user had added are
            // lost.
            if (!valid)
            {
                // Créer ou régénérer le conf avec les valeurs par défaut
                using StreamWriter sw = new(confPath, false, Encoding.UTF8);
                sw.WriteLine("# Easy File - Configuration des ports TCP");
                sw.WriteLine("# Modifier si nécessaire puis redémarrer le serveur");
                sw.WriteLine();
                foreach (KeyValuePair<string, int> kv in defaults)
                    sw.WriteLine($"{kv.Key}={kv.Value}");

                config = new Dictionary<string, int>(defaults);
            }

            // Appliquer les valeurs (priorité au fichier, sinon defaults)
            PortIdent = config["IDENT_CLIENTS"];
            PortJson = config["JSON_COMMAND"];
            PortFile = config["FILE_CANAL"];
        }
        // ----------------------------------------------------------------
        // Listener port 8095 — identification clients (PC en général)
        // ----------------------------------------------------------------
        private static async Task ListenIdentification(int port)
        {
            try
            {
                // IPAddress.Any accepts connections on every local interface.
                TcpListener listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine($"[EasyFile] Listener {port} actif et en attente...");
                Console.ResetColor();

                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    Console.WriteLine($"[EasyFile] Connexion entrante sur {port} !");
                    // Each connection gets its own task, because an identification connection
                    // stays open until the client leaves.
                    _ = Task.Run(() => HandleIdentification(client));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[EasyFile] ERREUR listener {port} : {ex.Message}");
            }
        }

        /// <summary>
        /// Protocol: TLS 1.2 handshake without a client certificate, then one read of the PC name.
        /// Old entries with the same IP are dropped and a new id is registered. The id is sent back
        /// as bare UTF-8 digits with no terminator, and the connection is held until it closes.
        /// </summary>
        private static async Task HandleIdentification(TcpClient tcp)
        {
            // The remote IP is used both to drop earlier sessions from the same address and as the
            // address file transfers later connect to.
            string clientIp = ((IPEndPoint)tcp.Client.RemoteEndPoint!).Address.ToString();
            Console.WriteLine($"[EasyFile] Connexion reçue de {clientIp} sur port ident");
            try
            {
                using (SslStream ssl = new SslStream(tcp.GetStream(), false))
                {
                    Console.WriteLine($"[EasyFile] Tentative handshake TLS avec {clientIp}...");
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                    {
                        ServerCertificate = _cert,
                        EnabledSslProtocols = SslProtocols.Tls12,
                        ClientCertificateRequired = false,
                        CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                        AllowRenegotiation = false
                    });
                    Console.WriteLine($"[EasyFile] TLS OK avec {clientIp}");

                    byte[] buffer = new byte[256];
                    // A single read of at most 256 bytes. A name longer than that, or split across
                    // TLS records, is cut to what this read returned. A read of 0 gives an empty
                    // name.
                    int read = await ssl.ReadAsync(buffer, 0, buffer.Length);
                    string pcName = Encoding.UTF8.GetString(buffer, 0, read).Trim();
                    Console.WriteLine($"[EasyFile] Nom PC reçu : {pcName}");

                    // Supprimer toute session existante pour cette IP
                    List<string> anciens = EasyFileClients
                        .Where(kvp => kvp.Value.Ip == clientIp)
                        .Select(kvp => kvp.Key)
                        .ToList();
                    // Keeps one entry per IP: reconnecting from the same address replaces the
                    // older session. When the old connection later ends, its own TryRemove finds
                    // nothing. The log prints the new PC name beside the old id.
                    foreach (string ancienId in anciens)
                    {
                        EasyFileClients.TryRemove(ancienId, out _);
                        Console.ForegroundColor = ConsoleColor.DarkCyan;
                        Console.WriteLine($"[EasyFile] Ancienne session nettoyée : {pcName} | ID={ancienId}");
                        Console.ResetColor();
                    }
                    string id = GenerateUniqueId();
                    EasyFileClients[id] = new EasyFileClientInfo
                    {
                        Id = id,
                        Ip = clientIp,
                        PcName = pcName,
                        ConnectedAt = DateTime.Now
                    };

                    byte[] response = Encoding.UTF8.GetBytes(id);
                    await ssl.WriteAsync(response, 0, response.Length);

                    Console.ForegroundColor = ConsoleColor.Cyan;
                    Console.WriteLine($"[EasyFile] + {pcName} | {clientIp} | ID={id}");
                    Console.ResetColor();

                    // Attendre déconnexion (le client peut envoyer PING pour confirmer qu'il est vivant)
                    await WaitForDisconnect(ssl, id, pcName);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[EasyFile] ERREUR HandleIdentification {clientIp} : {ex.Message}");
            }
        }

        /// <summary>
        /// Reads in 4-byte chunks and answers a chunk that reads exactly "PING" with "PONG". Any
        /// other data is ignored. The loop ends on a zero-byte read (peer closed) or on any
        /// exception, which is swallowed.
        /// </summary>
        private static async Task WaitForDisconnect(SslStream ssl, string id, string pcName)
        {
            byte[] buf = new byte[4];
            try
            {
                while (true)
                {
                    // With a 4-byte buffer, "PINGPING" sent at once is read as two chunks and gets
                    // two PONGs. A PING split across reads is not recognised.
                    int r = await ssl.ReadAsync(buf, 0, buf.Length);
                    if (r == 0) break;

                    string msg = Encoding.UTF8.GetString(buf, 0, r).Trim();
                    if (msg == "PING")
                    {
                        byte[] pong = Encoding.UTF8.GetBytes("PONG");
                        await ssl.WriteAsync(pong, 0, pong.Length);
                    }
                }
            }
            catch { }

            // Runs however the loop ended, so the registration lasts exactly as long as the
            // connection.
            EasyFileClients.TryRemove(id, out _);
            Console.ForegroundColor = ConsoleColor.DarkCyan;
            Console.WriteLine($"[EasyFile] - Déconnecté : {pcName} | ID={id}");
            Console.ResetColor();
        }

        // ----------------------------------------------------------------
        // Listener port 8096 — commandes JSON (GET_CLIENTS)
        // ----------------------------------------------------------------
        private static async Task ListenCommands(int port)
        {
            try
            {
                TcpListener listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine($"[EasyFile] Listener {port} (JSON) actif et en attente...");
                Console.ResetColor();

                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    Console.WriteLine($"[EasyFile] Connexion entrante sur {port} (JSON) !");
                    _ = Task.Run(() => HandleCommand(client));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[EasyFile] ERREUR listener {port} (JSON) : {ex.Message}");
            }
        }
        /// <summary>
        /// One command per connection: a single read of up to 1024 bytes, trimmed. Only the exact
        /// text GET_CLIENTS returns the client list; anything else gets a JSON error object. The
        /// stream is disposed after the reply.
        /// </summary>
        private static async Task HandleCommand(TcpClient tcp)
        {
            try
            {
                using (SslStream ssl = new SslStream(tcp.GetStream(), false))
                {
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                    {
                        ServerCertificate = _cert,
                        EnabledSslProtocols = SslProtocols.Tls12,
                        ClientCertificateRequired = false,
                        CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                        AllowRenegotiation = false
                    });

                    byte[] buffer = new byte[1024];
                    int read = await ssl.ReadAsync(buffer, 0, buffer.Length);
                    string command = Encoding.UTF8.GetString(buffer, 0, read).Trim();

                    string result;

                    if (command == "GET_CLIENTS")
                        result = GetClientsJson();
                    else
                        result = "{\"error\":\"Commande inconnue\"}";

                    byte[] response = Encoding.UTF8.GetBytes(result);
                    await ssl.WriteAsync(response, 0, response.Length);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[EasyFile] Erreur commande : {ex.Message}");
            }
        }
        /// <summary>
        /// Values returns a point-in-time copy, so the list is consistent even while registrations
        /// change. Each client becomes an object with id, ip, pcName and connectedAt. The time is
        /// server local time formatted as day/month/year and 24-hour hours:minutes:seconds.
        /// </summary>
        private static string GetClientsJson()
        {
            var list = EasyFileClients.Values.Select(c => new
            {
                id = c.Id,
                ip = c.Ip,
                pcName = c.PcName,
                connectedAt = c.ConnectedAt.ToString("dd/MM/yyyy HH:mm:ss")
            });

            return JsonSerializer.Serialize(list);
        }
        // ----------------------------------------------------------------
        // Listener port 8097 — transfert de fichiers
        // ----------------------------------------------------------------
        private static async Task ListenFileTransfer(int port)
        {
            try
            {
                TcpListener listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine($"[EasyFile] Listener {port} (FILE) actif et en attente...");
                Console.ResetColor();

                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    Console.WriteLine($"[EasyFile] Connexion entrante sur {port} (FILE) !");
                    _ = Task.Run(() => HandleFileTransfer(client));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[EasyFile] ERREUR listener {port} (FILE) : {ex.Message}");
            }
        }
        /// <summary>
        /// Flow: handshake, read the JSON header, send ACK, then look up the target. The server
        /// opens a TLS connection to the target and forwards the raw header, waits for the target's
        /// 3-byte reply, then relays the file body until FileSize bytes have passed or the sender
        /// closes.
        /// </summary>
        private static async Task HandleFileTransfer(TcpClient tcp)
        {
            try
            {
                using (SslStream ssl = new SslStream(tcp.GetStream(), false))
                {
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                    {
                        ServerCertificate = _cert,
                        EnabledSslProtocols = SslProtocols.Tls12,
                        ClientCertificateRequired = false,
                        CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                        AllowRenegotiation = false
                    });

                    // The header must arrive alone in the first read of at most 1024 bytes. The
                    // sender has to wait for ACK before sending file data, or those bytes would be
                    // mixed into the JSON.
                    byte[] headerBuf = new byte[1024];
                    int headerRead = await ssl.ReadAsync(headerBuf, 0, headerBuf.Length);
                    string headerJson = Encoding.UTF8.GetString(headerBuf, 0, headerRead);
                    // Default options match property names case-sensitively (TargetId, FileName,
                    // FileSize). Invalid JSON throws and is logged by the catch below, and the
                    // literal null yields a null header.
                    EasyFileHeader? header = JsonSerializer.Deserialize<EasyFileHeader>(headerJson);

                    if (header == null) return;

                    Console.ForegroundColor = ConsoleColor.Cyan;
                    // Integer division: a 1500-byte file is shown as 1 Ko.
                    Console.WriteLine($"[EasyFile] Transfert → {header.TargetId} | {header.FileName} | {header.FileSize / 1024} Ko");
                    Console.ResetColor();

                    // ACK only confirms the header was parsed. It is sent before the target
                    // lookup, so a sender can receive ACK followed by TARGET_NOT_FOUND (16 bytes).
                    await ssl.WriteAsync(Encoding.UTF8.GetBytes("ACK"), 0, 3);

                    if (!EasyFileClients.TryGetValue(header.TargetId, out EasyFileClientInfo? targetClient))
                    {
                        await ssl.WriteAsync(Encoding.UTF8.GetBytes("TARGET_NOT_FOUND"), 0, 16);
                        return;
                    }

                    using (TcpClient targetTcp = new TcpClient())
                    {
                        // The target port is fixed at 8098, not read from the configuration, so
                        // each registered client must listen there.
                        await targetTcp.ConnectAsync(targetClient.Ip, 8098);
                        // The target's certificate is accepted if it validates normally, or if its
                        // hash equals this server's own certificate hash, whatever the name or
                        // chain errors.
                        using (SslStream targetSsl = new SslStream(targetTcp.GetStream(), false,
                            (s, cert, chain, err) => err == SslPolicyErrors.None ||
                                (cert != null && cert.GetCertHashString() == _cert.GetCertHashString())))
                        {
                            // This string is the target host name used for SNI and name checking,
                            // not the client's PC name or IP.
                            await targetSsl.AuthenticateAsClientAsync("easyscreen_bestidentity");

                            // Forwards the header bytes exactly as received, not re-serialized, so
                            // the target sees the sender's JSON unchanged.
                            await targetSsl.WriteAsync(headerBuf, 0, headerRead);

                            byte[] okBuf = new byte[3];
                            // The target's reply is read but not inspected; the relay starts after
                            // any reply of up to 3 bytes.
                            await targetSsl.ReadAsync(okBuf, 0, 3);

                            byte[] chunk = new byte[65536];
                            long totalRead = 0;

                            // Each pass reads up to 64 KiB. For FileSize 100000, a sender writing
                            // exactly that many bytes is relayed in reads such as 65536 then
                            // 34464. If the sender closes early, the loop stops and the completion
                            // message is still printed.
                            while (totalRead < header.FileSize)
                            {
                                int read = await ssl.ReadAsync(chunk, 0, chunk.Length);
                                if (read == 0) break;
                                await targetSsl.WriteAsync(chunk, 0, read);
                                totalRead += read;
                            }

                            Console.ForegroundColor = ConsoleColor.Cyan;
                            Console.WriteLine($"[EasyFile] ✓ Transfert terminé : {header.FileName} → {targetClient.PcName}");
                            Console.ResetColor();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[EasyFile] Erreur transfert : {ex.Message}");
            }
        }

        // ----------------------------------------------------------------
        // Helpers
        // ----------------------------------------------------------------
        private static string GenerateUniqueId()
        {
            // Turns 4 random bytes into an int, takes its absolute value, reduces it modulo 900000
            // and adds 100000, giving 100000..999999. For example, -1234567 becomes 1234567, then
            // 334567, then 434567. It retries while the id is already registered.
            RandomNumberGenerator rng = RandomNumberGenerator.Create();
            string id;
            do
            {
                byte[] bytes = new byte[4];
                rng.GetBytes(bytes);
                int num = Math.Abs(BitConverter.ToInt32(bytes, 0)) % 900000 + 100000;
                id = num.ToString();
            }
            while (EasyFileClients.ContainsKey(id));
            return id;
        }
        /// <summary>
        /// Fallback values matching the defaults; LoadEasyFilePorts overwrites all three before any
        /// listener starts.
        /// </summary>
        private static int PortIdent = 8095;
        private static int PortJson = 8096;
        private static int PortFile = 8097;
    }

    /// <summary>
    /// One registered client. Ip is the address the file relay connects to, and ConnectedAt is
    /// server local time at registration.
    /// </summary>
    public class EasyFileClientInfo
    {
        public string Id { get; set; } = "";
        public string Ip { get; set; } = "";
        public string PcName { get; set; } = "";
        public DateTime ConnectedAt { get; set; }
    }

    /// <summary>
    /// The JSON header a sender sends first. FileSize is the byte count the relay waits for, and
    /// TargetId must be an id currently in the registry.
    /// </summary>
    public class EasyFileHeader
    {
        public string TargetId { get; set; } = "";
        public string FileName { get; set; } = "";
        public long FileSize { get; set; }
    }
}
