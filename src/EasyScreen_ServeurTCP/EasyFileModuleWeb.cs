/*
 * Relays files between WebSocket clients over three channels. On the ident channel a client
 * registers a PC name and receives a random six-digit id, kept in three maps for lookup by id, by
 * socket and by name. The command channel answers one request, a list of the other registered
 * clients, and then closes. On the transfer channel a receiver registers under an id; a sender's
 * start_transfer links the sender socket to that receiver in efFileRelayTargets, its binary frames
 * are forwarded until transfer_done, and the link is then dropped. Every send to a socket passes
 * through a per-socket semaphore so that JSON replies and relayed binary messages never
 * interleave. UnregisterClient clears a socket from all maps when its handler ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EasyScreen_ServeurTCP
{
    /// <summary>
    /// Module EasyFile pour le serveur Web WebSocket.
    /// 3 canaux WebSocket :
    ///   /ws/easyfileident
    ///   /ws/easyfilecommand
    ///   /ws/easyfiletransfer
    /// </summary>
    public static class EasyFileModuleWeb
    {
        // ── État EasyFile Web ─────────────────────────────────────────────────
        private static ConcurrentDictionary<string, WebSocket> efWebClients = new();
        /// <summary>
        /// Reverse of efWebClients (socket to id), used by UnregisterClient to find the id entry to
        /// remove.
        /// </summary>
        private static ConcurrentDictionary<WebSocket, string> efWebClientIds = new();
        private static ConcurrentDictionary<WebSocket, string> efWebClientNames = new();
        /// <summary>
        /// Sender transfer socket to recipient receiver socket; set by start_transfer and removed
        /// by transfer_done or on disconnect.
        /// </summary>
        private static ConcurrentDictionary<WebSocket, WebSocket> efFileRelayTargets = new();
        /// <summary>
        /// Id to receiver socket on the transfer channel; the id is whatever the client sends in
        /// register_receiver.
        /// </summary>
        private static ConcurrentDictionary<string, WebSocket> efTransferReceivers = new();
        /// <summary>
        /// A weak table, so a socket's lock entry disappears once the socket is collected, without
        /// explicit removal.
        /// </summary>
        private static ConditionalWeakTable<WebSocket, SemaphoreSlim> efSendLocks = new();

        // ── Enregistrer les chemins dans le serveur Web ───────────────────────
        public static void RegisterPaths(HashSet<string> allowedPaths)
        {
            // Paths are stored lowercase; HandleAsync lowercases the request path, so case
            // variants route the same way.
            allowedPaths.Add("/ws/easyfileident");
            allowedPaths.Add("/ws/easyfilecommand");
            allowedPaths.Add("/ws/easyfiletransfer");
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("[EasyFile-WEB] Canaux WebSocket enregistrés :");
            Console.WriteLine("[EasyFile-WEB]   /ws/easyfileident");
            Console.WriteLine("[EasyFile-WEB]   /ws/easyfilecommand");
            Console.WriteLine("[EasyFile-WEB]   /ws/easyfiletransfer");
            Console.ResetColor();
        }

        // ── Router ────────────────────────────────────────────────────────────
        public static async Task HandleAsync(WebSocket ws, string path)
        {
            switch (path.ToLowerInvariant())
            {
                case "/ws/easyfileident":
                    await HandleIdentAsync(ws);
                    break;
                case "/ws/easyfilecommand":
                    await HandleCommandAsync(ws);
                    break;
                case "/ws/easyfiletransfer":
                    await HandleTransferAsync(ws);
                    break;
                default:
                    // Any other path is closed right away as invalid payload.
                    await ws.CloseAsync(WebSocketCloseStatus.InvalidPayloadData, "Canal inconnu", CancellationToken.None);
                    break;
            }
        }

        // ── Canal /ws/easyfileident ───────────────────────────────────────────
        private static async Task HandleIdentAsync(WebSocket ws)
        {
            string pcName = "", id = "";
            try
            {
                // One ReceiveAsync per loop; a message longer than 512 bytes arrives in parts, and
                // a part that is not complete JSON throws, which ends the loop through the outer
                // catch.
                byte[] buffer = new byte[512];
                while (ws.State == WebSocketState.Open)
                {
                    var recv = await ws.ReceiveAsync(buffer, CancellationToken.None);
                    if (recv.MessageType == WebSocketMessageType.Close) break;
                    string raw = Encoding.UTF8.GetString(buffer, 0, recv.Count).Trim();
                    if (string.IsNullOrEmpty(raw)) continue;

                    using var doc = JsonDocument.Parse(raw);
                    var root = doc.RootElement;
                    string action = root.TryGetProperty("action", out var a) ? (a.GetString() ?? "") : "";

                    if (action == "register")
                    {
                        // A missing pcName registers as the empty string.
                        pcName = root.TryGetProperty("pcName", out var pn) ? (pn.GetString() ?? "") : "";
                        // Supprimer ancienne entrée même PC
                        var old = efWebClientNames
                            .Where(kvp => kvp.Value == pcName)
                            .Select(kvp => kvp.Key)
                            .ToList();
                        // Removes every socket already registered under this name, including this
                        // socket if it registers again, which then receives a fresh id.
                        foreach (var o in old) UnregisterClient(o);
                        id = GenerateUniqueId();
                        efWebClients[id] = ws;
                        efWebClientIds[ws] = id;
                        efWebClientNames[ws] = pcName;
                        Console.ForegroundColor = ConsoleColor.Cyan;
                        Console.WriteLine($"[EasyFile-WEB] + {pcName} | ID={id}");
                        Console.ResetColor();
                        await SendJsonAsync(ws, new { action = "registered", id });
                    }
                    else if (action == "ping")
                    {
                        await SendJsonAsync(ws, new { action = "pong" });
                    }
                }
            }
            catch { }
            finally
            {
                // Runs on close, on a socket error or on unparsable JSON, removing this socket
                // from every map.
                UnregisterClient(ws);
                Console.ForegroundColor = ConsoleColor.DarkCyan;
                Console.WriteLine($"[EasyFile-WEB] - Déconnecté : {pcName} | ID={id}");
                Console.ResetColor();
            }
        }

        // ── Canal /ws/easyfilecommand ─────────────────────────────────────────
        private static async Task HandleCommandAsync(WebSocket ws)
        {
            try
            {
                byte[] buffer = new byte[1024];
                // Reads a single message: one request per connection.
                var recv = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (recv.MessageType == WebSocketMessageType.Close) return;

                string raw = Encoding.UTF8.GetString(buffer, 0, recv.Count).Trim();
                if (string.IsNullOrEmpty(raw)) return;

                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                string action = root.TryGetProperty("action", out var a) ? (a.GetString() ?? "") : "";
                string selfId = root.TryGetProperty("selfId", out var sid) ? (sid.GetString() ?? "") : "";

                if (action == "get_clients")
                {
                    // Excludes the caller's own id; a client without a name entry appears as "?".
                    var list = efWebClients
                        .Where(kvp => kvp.Key != selfId)
                        .Select(kvp => new
                        {
                            id = kvp.Key,
                            pcName = efWebClientNames.TryGetValue(kvp.Value, out var pc) ? pc : "?"
                        })
                        .ToList();
                    await SendJsonAsync(ws, new { action = "clients_list", clients = list });
                }

                // The socket is closed after any action, so an unknown action simply closes it
                // with no reply.
                try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None); }
                catch { }
            }
            catch { }
        }

        // ── Canal /ws/easyfiletransfer ────────────────────────────────────────
        private static async Task HandleTransferAsync(WebSocket ws)
        {
            string senderClientId = "";
            SemaphoreSlim? relayLock = null;
            try
            {
                byte[] buffer = new byte[65536];
                while (ws.State == WebSocketState.Open)
                {
                    // A fresh stream per message: text fragments accumulate here, while binary
                    // fragments are relayed immediately and never stored.
                    using var ms = new System.IO.MemoryStream();
                    bool closedByClient = false;
                    WebSocketReceiveResult result;

                    do
                    {
                        result = await ws.ReceiveAsync(buffer, CancellationToken.None);

                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            closedByClient = true;
                            break;
                        }

                        if (result.MessageType == WebSocketMessageType.Binary)
                        {
                            // Relayer le chunk binaire directement au destinataire,
                            // un message entier à la fois par destinataire
                            if (efFileRelayTargets.TryGetValue(ws, out var relayTarget) &&
                                relayTarget.State == WebSocketState.Open)
                            {
                                // The recipient's send lock is taken at the first relayed fragment
                                // and kept through later ones (??=), so one sender's whole binary
                                // message reaches the recipient contiguously even if other senders
                                // target it too.
                                relayLock ??= await LockSendAsync(relayTarget);
                                await relayTarget.SendAsync(
                                    new ArraySegment<byte>(buffer, 0, result.Count),
                                    WebSocketMessageType.Binary,
                                    result.EndOfMessage,
                                    CancellationToken.None);
                            }
                            // Released at end of message whether or not a target existed; with no
                            // open target, binary data is dropped.
                            if (result.EndOfMessage) { relayLock?.Release(); relayLock = null; }
                        }
                        else
                        {
                            ms.Write(buffer, 0, result.Count);
                        }
                    }
                    while (!result.EndOfMessage);

                    if (closedByClient)
                    {
                        // CloseOutputAsync answers the client's close frame to finish the
                        // handshake.
                        try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None); }
                        catch { }
                        break;
                    }

                    // Binary messages were already relayed above; only text messages are parsed as
                    // commands.
                    if (result.MessageType != WebSocketMessageType.Text) continue;

                    string raw = Encoding.UTF8.GetString(ms.ToArray()).Trim();
                    if (string.IsNullOrEmpty(raw)) continue;

                    using var doc = JsonDocument.Parse(raw);
                    var root = doc.RootElement;
                    string action = root.TryGetProperty("action", out var a) ? (a.GetString() ?? "") : "";

                    if (action == "register_receiver")
                    {
                        string id = root.TryGetProperty("id", out var idEl) ? (idEl.GetString() ?? "") : "";
                        // Ne pas remplacer le récepteur encore ouvert d'un autre socket
                        if (!string.IsNullOrEmpty(id) &&
                            (!efTransferReceivers.TryGetValue(id, out var current) || current.State != WebSocketState.Open))
                            efTransferReceivers[id] = ws;
                    }
                    else if (action == "start_transfer")
                    {
                        senderClientId = root.TryGetProperty("fromId", out var fi) ? (fi.GetString() ?? "") : "";
                        string targetId = root.TryGetProperty("targetId", out var ti) ? (ti.GetString() ?? "") : "";
                        string fileName = root.TryGetProperty("fileName", out var fn) ? (fn.GetString() ?? "") : "";
                        // A non-numeric fileSize makes GetInt64 throw, which ends this connection
                        // through the outer catch.
                        long fileSize = root.TryGetProperty("fileSize", out var fs) ? fs.GetInt64() : 0;

                        // The target is looked up among transfer-channel receivers, not among
                        // ident registrations.
                        if (!efTransferReceivers.TryGetValue(targetId, out var recipientWs) ||
                            recipientWs.State != WebSocketState.Open)
                        {
                            await SendJsonAsync(ws, new { action = "transfer_error", message = "Destinataire introuvable." });
                        }
                        else
                        {
                            // The link is set before transfer_ready is sent, so binary frames the
                            // sender pushes after that reply are forwarded.
                            efFileRelayTargets[ws] = recipientWs;
                            await SendJsonAsync(recipientWs, new { action = "incoming_transfer", fromId = senderClientId, fileName, fileSize });
                            await SendJsonAsync(ws, new { action = "transfer_ready" });

                            Console.ForegroundColor = ConsoleColor.Cyan;
                            // Integer division: a fileSize of 1,500,000 bytes logs as 1464 Ko.
                            Console.WriteLine($"[EasyFile-WEB] Transfert → {senderClientId} → {targetId} | {fileName} | {fileSize / 1024} Ko");
                            Console.ResetColor();
                        }
                    }
                    else if (action == "transfer_done")
                    {
                        if (efFileRelayTargets.TryGetValue(ws, out var recipientWs) &&
                            recipientWs.State == WebSocketState.Open)
                        {
                            await SendJsonAsync(recipientWs, new { action = "transfer_complete" });
                        }
                        // The link is removed even when the recipient is already closed.
                        efFileRelayTargets.TryRemove(ws, out _);
                        Console.ForegroundColor = ConsoleColor.Cyan;
                        Console.WriteLine($"[EasyFile-WEB] ✓ Transfert terminé : sender={senderClientId}");
                        Console.ResetColor();
                    }
                }
            }
            catch { }
            finally
            {
                // Frees the recipient's lock if the loop ended in mid-message, so other senders to
                // that recipient are not left waiting.
                relayLock?.Release();
                UnregisterClient(ws);
            }
        }

        // ── Auth MDP EasyFile Web ─────────────────────────────────────────────
        public static async Task<bool> HandlePasswordCheckAsync(WebSocket ws, string hashedPassword)
        {
            try
            {
                // Sends the challenge, then reads a single reply of at most 256 bytes.
                await SendJsonAsync(ws, new { action = "auth_required" });
                byte[] buffer = new byte[256];
                var recv = await ws.ReceiveAsync(buffer, CancellationToken.None);
                // A close or binary reply fails without any answer being sent.
                if (recv.MessageType != WebSocketMessageType.Text) return false;

                string raw = Encoding.UTF8.GetString(buffer, 0, recv.Count).Trim();
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                string action = root.TryGetProperty("action", out var a) ? (a.GetString() ?? "") : "";
                string password = root.TryGetProperty("password", out var p) ? (p.GetString() ?? "") : "";
                if (action != "auth" || string.IsNullOrEmpty(password))
                {
                    await SendJsonAsync(ws, new { action = "auth_failed" });
                    return false;
                }

                // Every attempt that reaches verification waits 250 ms first.
                await Task.Delay(250);
                // Compares the supplied password against the stored bcrypt hash; any exception
                // here or earlier returns false through the catch.
                bool ok = BCrypt.Net.BCrypt.Verify(password, hashedPassword);
                Console.WriteLine($"[EasyFile-WEB] BCrypt.Verify = {ok}");
                if (ok)
                {
                    await SendJsonAsync(ws, new { action = "auth_ok" });
                    Console.ForegroundColor = ConsoleColor.Cyan;
                    Console.WriteLine("[EasyFile-WEB] Auth MDP OK");
                    Console.ResetColor();
                }
                else
                {
                    await SendJsonAsync(ws, new { action = "auth_failed" });
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("[EasyFile-WEB] Auth MDP ECHEC");
                    Console.ResetColor();
                }
                return ok;
            }
            catch { return false; }
        }

        // ── Charger le mot de passe EasyFile Web ──────────────────────────────
        public static string LoadServerPassword()
        {
            // The config file is read from the application's base directory; a missing file yields
            // "".
            string confPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "passwd_web.conf");
            if (!System.IO.File.Exists(confPath)) return "";
            try
            {
                foreach (string line in System.IO.File.ReadAllLines(confPath))
                {
                    string trimmed = line.Trim();
                    // The first line that starts with the key (case-insensitive) wins; its value
                    // is returned trimmed.
                    if (!trimmed.StartsWith("#") && !string.IsNullOrWhiteSpace(trimmed) &&
                        trimmed.StartsWith("PASSWDWEB_BCRYPT=", StringComparison.OrdinalIgnoreCase))
                        return trimmed.Substring("PASSWDWEB_BCRYPT=".Length).Trim();
                }
            }
            catch { }
            // Reached when no line matches or reading fails.
            return "";
        }

        // ── Unregister EasyFile ───────────────────────────────────────────────
        public static void UnregisterClient(WebSocket ws)
        {
            // A linear scan by reference; only the first receiver entry held by this socket is
            // removed.
            var target = efTransferReceivers.FirstOrDefault(kvp => ReferenceEquals(kvp.Value, ws));
            if (target.Key != null) efTransferReceivers.TryRemove(target.Key, out _);
            // The socket-to-id entry leads to the id-to-socket entry, so both maps are cleared
            // together.
            if (efWebClientIds.TryRemove(ws, out string? id) && id != null)
                efWebClients.TryRemove(id, out _);
            efWebClientNames.TryRemove(ws, out _);
            efFileRelayTargets.TryRemove(ws, out _);
        }

        private static string GenerateUniqueId()
        {
            string newId;
            byte[] bytes;
            do
            {
                bytes = new byte[4];
                System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
                // Math.Abs gives 0..int.MaxValue, mod 900000 gives 0..899999, and +100000 gives a
                // six-digit 100000..999999; e.g. 1234567 % 900000 = 334567, giving "434567".
                int rand = (Math.Abs(BitConverter.ToInt32(bytes, 0)) % 900000) + 100000;
                newId = rand.ToString();
            }
            while (efWebClients.ContainsKey(newId));
            return newId;
        }

        private static async Task SendJsonAsync(WebSocket ws, object obj)
        {
            // Takes the same per-socket lock the binary relay holds, so this frame waits for any
            // relayed message in progress.
            SemaphoreSlim sendLock = await LockSendAsync(ws);
            try
            {
                // Checked after acquiring the lock; a socket that closed meanwhile is skipped, and
                // send errors are swallowed.
                if (ws.State != WebSocketState.Open) return;
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(obj));
                await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch { }
            finally { sendLock.Release(); }
        }

        // Un seul envoi à la fois par WebSocket (plusieurs expéditeurs vers un destinataire)
        private static async Task<SemaphoreSlim> LockSendAsync(WebSocket ws)
        {
            // Creates one semaphore per socket on first use; later calls return the same instance.
            SemaphoreSlim sendLock = efSendLocks.GetValue(ws, _ => new SemaphoreSlim(1, 1));
            await sendLock.WaitAsync();
            return sendLock;
        }
    }
}
