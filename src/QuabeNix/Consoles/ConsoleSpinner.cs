using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuabeNix.Consoles;

/// <summary>A spinner in the first column of the console line, while a long job runs.</summary>
public static class ConsoleSpinner
{
    /// <summary>Spins until disposed or the token is cancelled; disposing clears the line.</summary>
    public static IDisposable Start(CancellationToken token)
    {
        var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        var spinner = Task.Run(async () =>
        {
            const string frames = @"|/-\";
            for (var i = 0; !stop.IsCancellationRequested; i++)
            {
                Console.Write("\r" + frames[i % frames.Length]);
                await Task.Delay(100).ConfigureAwait(false);
            }
        });
        return new Stopper(stop, spinner);
    }

    private sealed class Stopper : IDisposable
    {
        private readonly CancellationTokenSource _stop;
        private readonly Task _spinner;

        public Stopper(CancellationTokenSource stop, Task spinner)
        {
            _stop = stop;
            _spinner = spinner;
        }

        public void Dispose()
        {
            _stop.Cancel();
            _spinner.Wait();
            Console.WriteLine("\r ");
        }
    }
}
