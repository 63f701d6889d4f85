using System;
using System.Diagnostics;
using System.IO;
using System.Resources;
using SOSOnlineBackup.Common;
using SOSOnlineBackup.Common.Rebrand;

namespace SOS.Integration.Scheduler2
{
    /// <summary>
    /// Windows scheduled tasks, through schtasks.exe.
    /// </summary>
    public sealed class Scheduler : IDisposable
    {
        /// <summary>
        /// (Re)writes the daily task that runs the program of the same name from the application folder.
        /// </summary>
        public void CreateTaskForUpdateNotifier(string name)
        {
            var program = Path.Combine(ApplicationSettings.ApplicationFolder, name + ".exe");
            var startInfo = new ProcessStartInfo("schtasks.exe", string.Format("/Create /F /SC DAILY /TN \"{0}\" /TR \"\\\"{1}\\\"\"", name, program))
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(string.Format("schtasks.exe exited with {0} for the task {1}.", process.ExitCode, name));
                }
            }
        }

        public void Dispose()
        {
        }
    }
}

namespace SOS.SharedEverywhere
{
    public static class ResourceOverrider
    {
        /// <summary>
        /// A Resources.resources file in the application folder brands the program's strings.
        /// </summary>
        public static void OverrideResourceManagers()
        {
            if (File.Exists(Path.Combine(ApplicationSettings.ApplicationFolder, "Resources.resources")))
            {
                Resources.ResourceManager = ResourceManager.CreateFileBasedResourceManager("Resources", ApplicationSettings.ApplicationFolder, null);
            }
        }
    }
}
