/*
 * Gates the server on a signed license file. Main gets a verdict from LicenseChecker and, unless
 * it is Valid, prints it with the date read and the machine identifier, then returns 1 before any
 * listener starts. Otherwise StartServicesAsync starts the file module and then the WebSocket
 * server. Main then waits on one completion source that Ctrl+C completes with 0 and the license
 * monitor completes with 2, and whichever fires first sets the exit code.
 */
using System.Globalization;
using EasyScreen_ServerTCP;
using EasyScreen_ServeurK;

namespace EasyScreen_ServeurTCP
{
    public static class Program
    {
        // ----------------------------------------------------------------
        // ✅ Démarrage : licence, puis modules, puis surveillance licence
        // ----------------------------------------------------------------
        public static async Task<int> Main(string[] args)
        {
            // The date is returned even on failure, so the refusal line can show whatever the file
            // yielded.
            var result = LicenseChecker.ValidateLicenseBackground(out string expiradate);
            if (result != LicenseChecker.LicenseCheckResult.Valid)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine($"[LIC] Licence refusée : {result} - {expiradate}");
                Console.WriteLine($"[LIC] Identifiant machine : {CryptoFues.GetMachineId()}");
                Console.ResetColor();
                return 1;
            }

            await StartServicesAsync();

            // Continuations run asynchronously so Main does not resume inline inside the Ctrl+C
            // handler or the monitor callback that completes this source.
            var stop = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Setting Cancel stops the process from being killed at once, so Main returns 0
            // normally and the monitor is disposed by the await using.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.TrySetResult(0); };
            await using var monitor = new LicenseMonitor(TimeSpan.FromMinutes(30), () =>
            {
                stop.TrySetResult(2);
                return Task.CompletedTask;
            });
            return await stop.Task;
        }

        // ----------------------------------------------------------------
        // Modules du serveur (derrière la vérification de licence)
        // ----------------------------------------------------------------
        public static async Task StartServicesAsync()
        {
            // EasyFileModule charge lui-même server.pfx
            await EasyFileModule.StartAsync(null!, Tlsbox.GetPfxPassword());
            await WebServer.StartAsync();
        }

        // ----------------------------------------------------------------
        // Vérification du fichier licence license.fues
        // ----------------------------------------------------------------
        public static class LicenseChecker
        {
            public enum LicenseCheckResult { Valid, Expired, InvalidOrTampered }

            public static LicenseCheckResult ValidateLicenseBackground(out string expiradate)
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license.fues");
                var (ok, date, _, _) = CryptoFues.ReadFuesFile(path);
                expiradate = date;

                // A failed read, or a date not exactly in yyyy-MM-dd form such as "bientot",
                // counts as InvalidOrTampered.
                if (!ok || !DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out DateTime expiry))
                    return LicenseCheckResult.InvalidOrTampered;

                // The comparison is inclusive on local dates: an expiry of today is still Valid,
                // and one of yesterday is Expired.
                return expiry.Date >= DateTime.Today ? LicenseCheckResult.Valid : LicenseCheckResult.Expired;
            }
        }
    }
}
