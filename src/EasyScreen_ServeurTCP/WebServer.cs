/*
 * Serves the EasyFile channels over WebSocket on port 8090. StartAsync fills AllowedPaths from
 * EasyFileModuleWeb, starts an HttpListener on every host name and leaves the accept loop running
 * in the background. Each request runs on its own task. It answers 404 to anything other than a
 * WebSocket upgrade on a registered path, then runs the optional password exchange and hands the
 * socket to EasyFileModuleWeb.HandleAsync for that path.
 */
using System.Net;
using System.Net.WebSockets;

namespace EasyScreen_ServeurTCP
{
    /// <summary>
    /// Serveur Web WebSocket (HttpListener, port 8090) qui héberge les canaux EasyFile.
    /// </summary>
    public static class WebServer
    {
        private const int Port = 8090;
        /// <summary>
        /// Filled once in StartAsync and only read afterwards; a path that differs only in letter
        /// case still matches.
        /// </summary>
        private static readonly HashSet<string> AllowedPaths = new(StringComparer.OrdinalIgnoreCase);

        // ----------------------------------------------------------------
        // ✅ Lance le serveur Web WebSocket
        // ----------------------------------------------------------------
        public static Task StartAsync()
        {
            EasyFileModuleWeb.RegisterPaths(AllowedPaths);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add($"http://+:{Port}/");
            listener.Start();
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine($"[WEB] Serveur WebSocket actif sur le port {Port}");
            Console.ResetColor();

            // The loop is not awaited, so StartAsync returns as soon as the listener is started.
            _ = Task.Run(() => ListenAsync(listener));
            return Task.CompletedTask;
        }

        private static async Task ListenAsync(HttpListener listener)
        {
            try
            {
                while (true)
                {
                    HttpListenerContext ctx = await listener.GetContextAsync();
                    // Each context gets its own task so that a long channel session does not hold
                    // up accepting the next client.
                    _ = Task.Run(() => HandleContextAsync(ctx));
                }
            }
            catch (Exception ex)
            {
                // Any exception from GetContextAsync ends the accept loop for good after this one
                // log line.
                Console.WriteLine($"[WEB] ERREUR listener {Port} : {ex.Message}");
            }
        }

        // ----------------------------------------------------------------
        // Une connexion : chemin autorisé, mot de passe éventuel, canal
        // ----------------------------------------------------------------
        private static async Task HandleContextAsync(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url?.AbsolutePath ?? "";
            if (!ctx.Request.IsWebSocketRequest || !AllowedPaths.Contains(path))
            {
                Console.WriteLine($"[WEB] Refusé (404) : {path}");
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
                return;
            }

            WebSocket? ws = null;
            try
            {
                ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
                Console.WriteLine($"[WEB] Connexion WebSocket {path} de {ctx.Request.RemoteEndPoint}");

                // The hash is read again for every connection, so a change to the password file
                // applies to the next client without a restart.
                string hash = EasyFileModuleWeb.LoadServerPassword();
                // An empty hash means no password is set and the exchange is skipped; a failed
                // check closes with PolicyViolation before any channel handler runs.
                if (hash != "" && !await EasyFileModuleWeb.HandlePasswordCheckAsync(ws, hash))
                {
                    await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "auth_failed", CancellationToken.None);
                    return;
                }

                await EasyFileModuleWeb.HandleAsync(ws, path);
                // If the client began the close handshake, this answers it; in other states the
                // socket is only disposed.
                if (ws.State == WebSocketState.CloseReceived)
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WEB] ERREUR WebSocket {path} : {ex.Message}");
            }
            finally
            {
                ws?.Dispose();
            }
        }
    }
}
