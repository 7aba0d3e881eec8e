using System.Diagnostics;

namespace MySql.Installer.Core.Classes
{
  public sealed partial class MySQLTaskScheduler
  {
    public const string SCHEDULED_TASK_NAME = @"\MySQL\Installer\ManifestUpdate";

    #region Private Methods

    /// <summary>
    /// Holds the trimmed error text of the latest schtasks run; it is shared by every caller and
    /// overwritten on each call.
    /// </summary>
    private static string _currentError;

    
    /// <summary>
    /// executes schtasks.exe using the supplied parameters and returns its output.
    /// </summary>  
    /// <remarks>
    /// * if there is any error data, <c>_currentError</c> will contain the error.
    /// * has potential of blocking so run on thread if not on one already or make async
    /// </remarks>
    private static string RunSchTasks(string parm)
    {
      var schTasksInfo = new ProcessStartInfo();
      schTasksInfo.FileName = "schtasks.exe";
      schTasksInfo.Arguments = parm;
      schTasksInfo.CreateNoWindow = true;
      // Both streams are redirected so the output and errors of schtasks can be read back and no
      // console window appears.
      schTasksInfo.RedirectStandardOutput = true;
      schTasksInfo.RedirectStandardError = true;
      schTasksInfo.UseShellExecute = false;

      using var p = new Process() { StartInfo = schTasksInfo };
      p.Start();

      // Standard output is read to the end before WaitForExit, so the child process is not left
      // blocked on a full output pipe while this thread waits.
      var output = p.StandardOutput.ReadToEnd();
      output = output.Trim();

      _currentError = p.StandardError.ReadToEnd();
      _currentError = _currentError.Trim();

      p.WaitForExit();
      return output;
    }

    #endregion Private Methods
  }
}
