/*
 * Runs the license check periodically on a background loop and calls the supplied stop callback
 * when the result is Expired or InvalidOrTampered. The constructor starts the loop immediately.
 * Each PeriodicTimer tick runs one check, guarded by a semaphore that skips the tick if a previous
 * check still holds it. DisposeAsync cancels the loop, waits for it to finish, then disposes the
 * resources the loop was using.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using EasyScreen_ServeurTCP;
using static EasyScreen_ServeurTCP.Program;

namespace EasyScreen_ServeurTCP
{
    public sealed class LicenseMonitor : IAsyncDisposable
    {
        private readonly PeriodicTimer _timer;
        private readonly CancellationTokenSource _cts = new();
        private readonly Func<Task> _stopServerNowAsync;
        private readonly Task _loop;
        private readonly SemaphoreSlim _mutex = new(1, 1);

        public LicenseMonitor(TimeSpan interval, Func<Task> stopServerNowAsync)
        {
            _timer = new PeriodicTimer(interval);
            _stopServerNowAsync = stopServerNowAsync ?? throw new ArgumentNullException(nameof(stopServerNowAsync));

            // StartNew with an async lambda returns a nested task; Unwrap makes _loop finish when
            // LoopAsync ends, not at its first await.
            _loop = Task.Factory
                .StartNew(() => LoopAsync(_cts.Token),
                          _cts.Token,
                          TaskCreationOptions.LongRunning,
                          TaskScheduler.Default)
                .Unwrap();
        }

        private async Task LoopAsync(CancellationToken ct)
        {
            try
            {
                // The first check runs one interval after construction; the loop ends when the
                // timer is disposed or the token is cancelled.
                while (await _timer.WaitForNextTickAsync(ct))
                {
                    await DoOneCheckAsync(ct);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other exception is logged and ends monitoring for good; later ticks are not
                // processed.
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine($"[LIC] Monitor crash: {ex}");
                Console.ResetColor();
            }
        }

        private async Task DoOneCheckAsync(CancellationToken ct)
        {
            // A zero timeout makes this a try-acquire: a busy check causes a skip instead of a
            // wait.
            if (!await _mutex.WaitAsync(0, ct))
            {
                Console.WriteLine("[LIC] Skip: previous check still running");
                return;
            }

            try
            {
                var result = LicenseChecker.ValidateLicenseBackground(out string expiradate);

                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine($"[LICENSE CONTROL] {DateTime.Now:yyyy-MM-dd HH:mm:ss}] Check licence: {result} - {expiradate}");
                Console.ResetColor();

                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine($"[HEALTH CONTROL] {DateTime.Now:HH:mm:ss}] TP threads={ThreadPool.ThreadCount} pending={ThreadPool.PendingWorkItemCount}");
                Console.ResetColor();

                // Other results are only logged.
                if (result == LicenseChecker.LicenseCheckResult.Expired ||
                    result == LicenseChecker.LicenseCheckResult.InvalidOrTampered)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Licence non valide : arrêt immédiat du serveur.");
                    Console.ResetColor();

                    await _stopServerNowAsync();
                }
            }
            finally
            {
                _mutex.Release();
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Cancel first so a pending tick wait ends, then await the loop before disposing the
            // token source and semaphore it uses.
            _cts.Cancel();
            _timer.Dispose();
            try { await _loop.ConfigureAwait(false); } catch { }
            _cts.Dispose();
            _mutex.Dispose();
        }
    }
}
