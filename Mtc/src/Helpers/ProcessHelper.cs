/*
 * Waits for each listed process to exit, one after another. Ids with no running process are
 * skipped, and a null list counts as empty.
 */
using System.Diagnostics;

namespace Mtc.Helpers
{
    public static class ProcessHelper
    {
        public static async Task WaitForProcessShutdownAsync(int[] processIds, CancellationToken cancellationToken)
        {
            foreach (var processId in processIds ?? Array.Empty<int>())
            {
                Process process;
                try
                {
                    process = Process.GetProcessById(processId);
                }
                catch (ArgumentException)
                {
                    continue;
                }

                using (process)
                {
                    Output.WriteLine($"Waiting for process {processId} to exit...");
                    // Cancelling the token ends the wait with an OperationCanceledException.
                    await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
