using System.Diagnostics;

namespace MySql.Installer.Core.Classes
{
    /// <summary>
    /// Handles Task Scheduler related operations.
    /// </summary>
    public sealed class MySQLTaskScheduler
    {
        /// <summary>
        /// Name of the scheduled task that updates the manifest.
        /// </summary>
        public const string SCHEDULED_TASK_NAME = "\\MySQL\\Installer\\ManifestUpdate";
        /// <summary>
        /// Holds the current error if the task scheduler itself has an error
        /// </summary>
        private static string _currentError;

        /// <summary>
        /// Deletes the scheduled task.
        /// </summary>
        /// <param name="taskName">Name of the task.</param>
        /// <returns><c>true</c> if the task deletion was successful, <c>false</c> otherwise.</returns>
        public static bool DeleteTask(string taskName)
        {
            // Double quotes are stripped so the name cannot close the quoted /TN argument early
            // and add further switches; a null name becomes an empty task name.
            var safeTaskName = (taskName ?? string.Empty).Replace("\"", string.Empty);
            // Success needs some standard output and empty standard error; /F skips the
            // confirmation prompt, which would otherwise wait on redirected input.
            return RunSchTasks("/DELETE /F /TN \"" + safeTaskName + "\"").Length > 0 && _currentError.Length == 0;
        }

        /// <summary>
        /// Private method for actually running the schtasks executable.
        /// </summary>
        /// <param name="parm">The parameter to pass to the CLI task tool.</param>
        /// <returns>The string output of the schtasks executable.</returns>
        private static string RunSchTasks(string parm)
        {
            var start = new ProcessStartInfo
            {
                FileName = "schtasks.exe",
                Arguments = parm,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            var process = new Process { StartInfo = start };

            process.Start();
            // Standard output is read to the end before standard error, and before WaitForExit, so
            // the call returns only after the tool closes its output.
            var result = process.StandardOutput.ReadToEnd();
            result = result.Trim();
            // The shared error field is overwritten on every run.
            _currentError = process.StandardError.ReadToEnd();
            _currentError = _currentError.Trim();
            process.WaitForExit();
            return result;
        }
    }
}
