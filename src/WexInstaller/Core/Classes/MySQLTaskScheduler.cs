using System;
using System.Diagnostics;

namespace WexInstaller.Core.Classes
{
    /// <summary>
    /// This class uses schtasks.exe commandline to create, delete and query
    /// entries in the Windows Task Scheduler.
    /// Static and stateless apart from CurrentError, which every call overwrites, so concurrent
    /// callers would see each other's stderr.
    /// </summary>
    /// <remarks>
    /// schtasks.exe was introduced in Windows XP
    /// </remarks>
    public sealed class MySQLTaskScheduler
    {
        /// <summary>
        /// Trimmed stderr text from the most recent schtasks.exe run; empty means that run wrote
        /// nothing to stderr. Null until the first run.
        /// </summary>
        public static string CurrentError;
        /// <summary>
        /// Determines whether or not a task currently exists in the task scheduler.
        /// </summary>
        /// <param name="name">Name of the task to check existance on.  Should be in the format \\MySQL\\Installer\\TaskName.</param>
        /// <returns>
        /// <c>true</c> if task exists.
        /// <c>false</c> if task does not exist.
        /// </returns>
        public static bool TaskExists(string name)
        {
            // A missing task makes schtasks write only to stderr, so empty stdout is read as "does
            // not exist". The name is not quoted, so it must contain no spaces.
            string result = RunSchTasks(String.Format("/Query /TN {0}", name));
            return result.Trim().Length > 0;
        }

        /// <summary>
        /// Schedules a new task item into the task scheduler.
        /// </summary>
        /// <param name="taskName">Name of the task to schedle.  Should be in the format \\MySQL\\Installer\\TaskName.</param>
        /// <param name="cmd">Command to execute</param>
        /// <param name="freq">Frequency to run (MINUTE, HOURLY, DAILY, WEEKLY, ONCE)</param>
        /// <param name="time">Time to run the task.  Format: hh:mm</param>
        /// <returns>
        /// <c>true</c> if successfully scheduled
        /// <c>false</c> otherwise
        /// </returns>
        public static bool ScheduleTask(string taskName, string cmd, string freq, string time)
        {
            // schtasks.exe /CREATE /TN test /SC DAILY /ST 18:22 /TR "cmd /C dir > c:\dir.txt"
            string parm = string.Format("/CREATE /TN {0} /SC {1} /ST {2} /TR \"{3}\"",taskName, freq, time, cmd);
            // Arguments are joined unquoted except for cmd, which is wrapped in double quotes; a
            // cmd holding its own double quotes would split the /TR value.
            string ret = RunSchTasks(parm);
            // Success needs both some stdout and an empty stderr, so a run that only prints a
            // warning on stderr counts as a failure.
            return (ret.Length > 0 && CurrentError.Length == 0);
        }

        /// <summary>
        /// Queries the task scheduler for info on a scheduled task.
        /// </summary>
        /// <param name="taskName">Name of the task to query.  Should be in the format \\MySQL\\Installer\\TaskName.</param>
        /// <returns>
        /// Task details.
        /// </returns>
        public static string QueryTask(string taskName)
        {
            // schtasks.exe /QUERY /FO CSV
            string parm = string.Format("/QUERY /FO CSV /TN {0}", taskName);
            // Returns the raw trimmed CSV text; an unknown task gives an empty string, with the
            // message left in CurrentError.
            return RunSchTasks(parm);
        }

        /// <summary>
        /// Deletes a scheduled task from the task schedule.
        /// </summary>
        /// <param name="taskName">Name of the task to delete.  Should be in the format \\MySQL\\Installer\\TaskName.</param>
        /// <returns>
        /// <c>true</c> if successfully deleted.
        /// <c>false</c> otherwise.
        /// </returns>
        public static bool DeleteTask(string taskName)
        {
            // schtasks.exe /DELETE /F /TN test 
            string parm = string.Format("/DELETE /F /TN {0}",taskName);
            string ret  = RunSchTasks(parm);
            // Same rule as ScheduleTask: some stdout and an empty stderr.
            return (ret.Length > 0 && CurrentError.Length == 0);
        }

        /// <summary>
        /// Runs the schtasks.exe utility redirecting output to a string.
        /// </summary>
        /// <param name="parm">Parameters to be passed to schtasks.exe</param>
        /// <returns>
        /// Output from schtasks.exe
        /// </returns>
        private static string RunSchTasks(string parm)
        {
            // lets prepare the process
            ProcessStartInfo psi = new ProcessStartInfo();
            // Resolved by the normal process search path, with no full path given.
            psi.FileName = "schtasks.exe";
            psi.Arguments = parm;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // Redirecting output requires UseShellExecute to be false.
            psi.UseShellExecute = false;

            //lets run the command line tools
            using Process schtasks = new Process();
            schtasks.StartInfo = psi;
            schtasks.Start();

            // Stdout is read to the end before stderr. A child that fills the stderr pipe first
            // could block both sides; this relies on schtasks writing only a little to stderr.
            string outp = schtasks.StandardOutput.ReadToEnd();
            outp = outp.Trim();
            CurrentError = schtasks.StandardError.ReadToEnd();
            CurrentError = CurrentError.Trim();
            // Called after both streams reach end of file, so the exit code is never checked;
            // success is judged only from the output text.
            schtasks.WaitForExit();

            return outp;
        }

    }
}
