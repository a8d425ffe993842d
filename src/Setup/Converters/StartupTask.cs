using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Setup.Converters
{
    /// <summary>
    /// Ends every other running process of the given name, never the current one, and waits for
    /// each to exit, so only one window edits the saved list.
    /// </summary>
    public class StartupTask
    {
        private readonly string processName;

        public StartupTask(string processName)
        {
            this.processName = processName;
        }

        public Task RunAsync()
        {
            return Task.Run(() =>
            {
                using var currentProcess = Process.GetCurrentProcess();
                foreach (var process in Process.GetProcessesByName(processName))
                {
                    using (process)
                    {
                        if (process.Id == currentProcess.Id)
                            continue;

                        // A process that exits on its own before the kill throws here and needs
                        // nothing more.
                        try
                        {
                            process.Kill();
                        }
                        catch (InvalidOperationException)
                        {
                            continue;
                        }
                        process.WaitForExit();
                    }
                }
            });
        }
    }
}
