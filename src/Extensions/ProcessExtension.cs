/*
 * Extensions for Process: WaitForExitAsync returns a task that finishes when the process exits or
 * the token is canceled, and IsRunning asks the system whether the process id still exists.
 */
using System.Diagnostics;

namespace Lorvitor.Datastore.Extensions
{

    public static class ProcessExtension
    {
        public static Task WaitForExitAsync(this Process process, CancellationToken cancellationToken = default)
        {
            if (process.HasExited) return Task.CompletedTask;

            var tcs = new TaskCompletionSource<object?>();
            process.EnableRaisingEvents = true;
            process.Exited += (sender, args) => {
                tcs.TrySetResult(null);
            };
            // CancellationToken.None equals default, so no registration is made for it.
            if (cancellationToken != default)
                cancellationToken.Register(() => tcs.TrySetCanceled());

            // Rechecked because the process may have exited between the first check and the
            // handler being attached.
            return process.HasExited ? Task.CompletedTask : tcs.Task;
        }

        public static bool IsRunning(this Process process)
        {
            if (process == null)
                throw new ArgumentNullException(nameof(process));

            try
            {
                // GetProcessById throws ArgumentException when no process has that id, which is
                // read as not running.
                Process.GetProcessById(process.Id);
            }
            catch (ArgumentException) { return false;  }
            return true;
        }

    }
}
