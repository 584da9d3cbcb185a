// A helper of the stand-in servers (not a stand-in itself): they run until Ctrl+C or SIGTERM.
using System.Runtime.InteropServices;

namespace ASE.Stubs;

public static class Stopping
{
    /// <summary>Completes when the process is asked to stop (Ctrl+C, SIGINT or SIGTERM).</summary>
    public static Task Signal()
    {
        var stopped = new TaskCompletionSource();
        void Stop(PosixSignalContext context)
        {
            context.Cancel = true;
            stopped.TrySetResult();
        }
        // Kept alive by the closure until the process ends.
        var registrations = new[] { PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop),
            PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop) };
        return stopped.Task.ContinueWith(_ => GC.KeepAlive(registrations));
    }
}
