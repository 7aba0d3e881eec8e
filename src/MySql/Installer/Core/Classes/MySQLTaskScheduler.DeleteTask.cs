namespace MySql.Installer.Core.Classes
{
    /// <summary>
    /// Handles Task Scheduler related operations.
    /// </summary>
    public sealed partial class MySQLTaskScheduler
    {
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
    }
}
