/*
 * Windows Installer custom actions that take their parameters from the session's custom action
 * data as comma-separated text. One action removes symbolic links and junctions found under a
 * folder built from path parts. Others delete the manifest update scheduled task, launch a
 * program, or delete two folders along with any parent left empty. ProductInstalled wraps
 * MsiEnumRelatedProducts to tell whether a product with a given upgrade code is present.
 * DeleteTask and DeleteFilesIfProductUninstalled use it to skip their work while that product
 * remains, and DeleteFiles and DeleteFilesIfProductUninstalled share DeleteDirs for the actual
 * removal.
 */
using MySql.Installer.Core.Classes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using WixToolset.Dtf.WindowsInstaller;

namespace WeldaRel
{
  public partial class CustomActions
  {
    #region Win32 Imports

    /// <summary>
    /// These reparse tags are compared against dwReserved0 of the find data, and a folder with
    /// either tag counts as a link in PathIsSymLink, so junctions are removed as well as symbolic
    /// links.
    /// </summary>
    public const long IO_REPARSE_TAG_MOUNT_POINT = 0xA0000003;
    public const long IO_REPARSE_TAG_SYMLINK = 0xA000000C;

    /// <summary>
    /// Field order and sizes mirror the native find-data structure, because marshalling copies it
    /// by position; reordering or resizing a field would shift every later field, including the tag
    /// read from dwReserved0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WIN32_FIND_DATA
    {
      public FileAttributes dwFileAttributes;
      public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
      public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
      public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
      public uint nFileSizeHigh;
      public uint nFileSizeLow;
      /// <summary>
      /// For an entry that has the reparse-point attribute, Win32 fills this field with the reparse
      /// tag, which is how PathIsSymLink tells the kind of link.
      /// </summary>
      public uint dwReserved0;
      public uint dwReserved1;

      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
      public string cFileName;

      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
      public string cAlternate;
    }

    /// <summary>
    /// Called only with index 0, to ask whether any product with the upgrade code exists; the
    /// buffer receives that product's code.
    /// </summary>
    [DllImport("msi.dll")]
    internal static extern uint MsiEnumRelatedProducts(string upgradeCode, uint reserved, uint productIndex, StringBuilder productBuf);

    [DllImport(@"kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr FindFirstFile(string lpFileName, out WIN32_FIND_DATA lpFindFileData);

    [DllImport(@"kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool FindClose(IntPtr hFindFile);

    #endregion Win32 Imports

    #region Symlinks

    /// <summary>
    /// Checks if any symlinks are found in the Temp directory inside the data directory.
    /// </summary>
    /// <param name="session">The installer session; its custom action data holds the comma separated path parts.</param>
    [CustomAction]
    public static ActionResult ValidateSymLinks(Session session)
    {
      string[] pathParts = session.CustomActionData.ToString().Split(new char[] { ',' });
      string path = string.Empty;

      // Parts are joined in order onto an empty start, e.g. "C:\Data","Temp\" gives
      // "C:\Data\Temp\", and the next step trims that to "C:\Data\Temp".
      foreach (string part in pathParts)
      {
        path = Path.Combine(path, part);
      }

      // Strip the trailing backward slash: '\\'
      path = path.Substring(0, path.Length - 1);
      // A missing folder has nothing to clean, so the action succeeds without searching.
      if (!Directory.Exists(path))
      {
        return ActionResult.Success;
      }

      session.Log("Validating that symlinks are not found at: " + path);
      List<string> symlinks = GetSymLinks(path);
      if (symlinks.Count > 0)
      {
        session.Log("Symlink/s have been found. Removing...");
      }

      // Directory.Delete without the recursive flag removes the link entry itself. A failed delete
      // is only logged and the loop goes on, so the action returns Success even if links remain.
      foreach (string symlink in symlinks)
      {
        try
        {
          Directory.Delete(symlink);
          session.Log("'" + symlink + "' symlink removed.");
        }
        catch (Exception ex)
        {
          session.Log("Failed to remove any symlinks with message: " + ex.Message);
        }
      }

      return ActionResult.Success;
    }

    /// <summary>
    /// Retrieves the lists of symlinks found at the given path, providing inner folders, files and symlinks to be manually retrieved.
    /// </summary>
    /// <param name="path">The top/root folder to be examined.</param>
    public static List<string> GetSymLinks(string path)
    {
      if (string.IsNullOrEmpty(path))
      {
        throw new ArgumentNullException(nameof(path));
      }

      if (!Directory.Exists(path))
      {
        throw new DirectoryNotFoundException("The provided path '" + path + "' is invalid.");
      }

      List<string> result = new List<string>();
      DirectoryInfo parentDirectory = new DirectoryInfo(path);

      // A symlink is listed but not followed, so a link cycle ends and the links found in its
      // target, outside the examined folder, are left alone.
      if (PathIsSymLink(path))
      {
        result.Add(path);
        return result;
      }

      // Recursive list of symlink folders
      foreach (DirectoryInfo child in parentDirectory.EnumerateDirectories())
      {
        // Results from deeper folders are appended in enumeration order; a tree with no links
        // yields an empty list, never null.
        List<string> subSymLinks = GetSymLinks(child.FullName);
        if (subSymLinks != null && subSymLinks.Count > 0)
        {
          result.AddRange(subSymLinks);
        }
      }

      return result;
    }

    /// <summary>
    /// Validates if the provided path is symlink or not.
    /// </summary>
    /// <param name="path">The path to be validated.</param>
    /// <returns>True if the path is symlink, false otherwise.</returns>
    private static bool PathIsSymLink(string path)
    {
      if (string.IsNullOrEmpty(path))
      {
        throw new ArgumentNullException(nameof(path));
      }

      if (!Directory.Exists(path))
      {
        throw new DirectoryNotFoundException("The provided path '" + path + "' is invalid.");
      }

      DirectoryInfo directory = new DirectoryInfo(path);
      // The cheap attribute check rules out ordinary folders, so only reparse points reach the
      // native call.
      if ((directory.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint)
      {
        return false;
      }

      // -1 is the invalid-handle value FindFirstFile returns on failure, so a failed call fails
      // the check below and yields false.
      IntPtr handle = new IntPtr(-1);
      try
      {
        WIN32_FIND_DATA findData;
        // With no wildcard in the path, FindFirstFile returns data for that one entry.
        handle = FindFirstFile(path, out findData);

        // make sure call succeeds, and the file is actually a symlink
        if ((handle != new IntPtr(-1)) && ((findData.dwReserved0 == IO_REPARSE_TAG_SYMLINK)
            || (findData.dwReserved0 == IO_REPARSE_TAG_MOUNT_POINT)))
        {
          return true;
        }

        return false;
      }
      catch (Exception)
      {
        // Any exception here is treated as not a link, so GetSymLinks recurses into the folder
        // instead of listing it.
        return false;
      }
      finally
      {
        FindClose(handle);
      }
    }

    #endregion Symlinks

    /// <summary>
    /// Custom action used for deleting a scheduled task.
    /// </summary>
    /// <param name="session">Session object; its custom action data holds the upgrade code of the related product.</param>
    [CustomAction]
    public static ActionResult DeleteTask(Session session)
    {
      session.Log("Deleting scheduled task if we are the last one out the door.");
      try
      {
        // This is the upgrade code of the product whose presence keeps the task in place.
        string upgradeCode = session.CustomActionData.ToString();
        bool installed;

        if (ProductInstalled(session, upgradeCode, out installed) == ActionResult.Failure)
        {
          session.Log("Failed determining if " + upgradeCode + " is installed.");
          return ActionResult.Failure;
        }
        else if (installed)
        {
          session.Log("Other product is installed.  Not deleting scheduled task.");
          return ActionResult.Success;
        }

        // Reached only when the query succeeded and found no related product; an exception from
        // the delete becomes Failure in the catch.
        MySQLTaskScheduler.DeleteTask(MySQLTaskScheduler.SCHEDULED_TASK_NAME);
        session.Log("Successfully deleted scheduled task.");
        return ActionResult.Success;
      }
      catch (Exception ex)
      {
        session.Log(ex.Message);
        return ActionResult.Failure;
      }
    }

    [CustomAction]
    public static ActionResult LaunchApp(Session session)
    {
      session.Log("Launching application, retrieving parameters");

      try
      {
        // Exactly two comma-separated values are required: program path, then arguments. Arguments
        // that contain a comma split into extra parts and fail the check, e.g. "app.exe,-a,-b"
        // gives three.
        string[] commandLine = session.CustomActionData.ToString().Split(new[] { ',' });
        if (commandLine == null || commandLine.Length != 2)
        {
          session.Log("Error retrieving app to launch");
          return ActionResult.Failure;
        }

        ProcessStartInfo info = new ProcessStartInfo();
        info.FileName = Tools.NormalizePath(commandLine[0]);
        info.Arguments = commandLine[1];
        session.Log(string.Format("Launching {0} with arguments {1}", info.FileName, info.Arguments));
        // The process is not waited on, so the result reflects only whether it started.
        Process.Start(info);
      }
      catch (Exception ex)
      {
        session.Log(ex.Message);
        return ActionResult.Failure;
      }

      return ActionResult.Success;
    }

    private static bool DeleteDirs(Session session, string[] dirs)
    {
      if (dirs == null || dirs.Length != 2)
      {
        session.Log("Error retrieving directories to delete");
        return false;
      }

      session.Log("Attempting to remove directories");
      try
      {
        // Example: "C:\A\B" then "C:\A\C". After B is deleted, A still holds C and is kept; after
        // C is deleted, A is empty and is removed too.
        for (int i = 0; i < 2; i++)
        {
          string path = Tools.NormalizePath(dirs[i]);
          // The parent is read before the delete. A root path has no parent, and the resulting
          // exception ends the loop with false.
          string parent = Directory.GetParent(path).FullName;
          session.Log(string.Format("Deleting: {0}", path));
          Directory.Delete(path, /*recursive*/true);
          session.Log(string.Format("Deleted: {0}", path));
          session.Log(string.Format("Checking for empty parent: {0}", parent));
          if (IsDirectoryEmpty(parent))
          {
            session.Log(string.Format("Deleting: {0}", parent));
            Directory.Delete(parent, true);
            session.Log(string.Format("Deleted: {0}", parent));
          }
        }

        return true;
      }
      catch (Exception ex)
      {
        // Any exception stops the loop, so if the first folder fails (including one that does not
        // exist) the second is not attempted.
        session.Log(ex.Message);
      }

      return false;
    }

    [CustomAction]
    public static ActionResult DeleteFilesIfProductUninstalled(Session session)
    {
      session.Log("Begin DeleteFilesIfProductUninstalled");

      string[] parameters = session.CustomActionData.ToString().Split(new[] { ',' });
      // Expected order: upgrade code, then the two folders handed to DeleteDirs.
      if (parameters.Length != 3)
      {
        session.Log("Incorrect number of parameters based to function.");
        return ActionResult.Failure;
      }

      session.Log("Checking if product is installed with upgrade code " + parameters[0]);
      bool installed;
      ActionResult result = ProductInstalled(session, parameters[0], out installed);
      if (result != ActionResult.Success)
        return result;
      if (installed)
        return ActionResult.NotExecuted;

      List<string> directories = new List<string>(parameters);
      // Dropping the upgrade code leaves exactly the two folder paths that DeleteDirs requires.
      directories.RemoveAt(0);
      if (!DeleteDirs(session, directories.ToArray()))
        return ActionResult.Failure;
      return ActionResult.Success;
    }

    private static ActionResult ProductInstalled(Session session, string upgradeCode, out bool installed)
    {
      // installed is set first so the out value is defined on every return, including failures and
      // exceptions.
      installed = false;
      try
      {
        // 39 characters fit a braced product code (38) and its terminator.
        StringBuilder sb = new StringBuilder(39);
        UInt32 ret = MsiEnumRelatedProducts(upgradeCode, 0, 0, sb);
        session.Log("enum products returned value " + ret.ToString());
        // 0 means a related product was found at index 0. Any code other than 0 or 259 is reported
        // as Failure, with installed left false.
        if (ret == 0)
          installed = true;
        else if (ret == 259) // ERROR_NO_MORE_ITEMS
          installed = false;
        else
          return ActionResult.Failure;
        return ActionResult.Success;
      }
      catch (Exception ex)
      {
        session.Log(ex.Message);
        return ActionResult.Failure;
      }
    }

    /// <summary>
    /// Deletes two directories, and their parents when left empty.
    /// </summary>
    /// <remarks>Directory names are delimited by ','.</remarks>
    [CustomAction]
    public static ActionResult DeleteFiles(Session session)
    {
      session.Log("Begin DeleteFiles");

      // Unlike DeleteFilesIfProductUninstalled, no product check is made; the data must hold
      // exactly two paths.
      string[] dirs = session.CustomActionData.ToString().Split(new[] { ',' });
      if (!DeleteDirs(session, dirs))
        return ActionResult.Failure;
      return ActionResult.Success;
    }

    private static bool IsDirectoryEmpty(string targetDirectory)
    {
      bool result = false;
      // A missing folder counts as not empty, so DeleteDirs never tries to delete a parent that is
      // already gone.
      if (Directory.Exists(targetDirectory))
      {
        string[] subdirs = Directory.GetDirectories(targetDirectory);
        string[] files = Directory.GetFiles(targetDirectory);
        result = subdirs.Length <= 0 && files.Length <= 0;
      }

      return result;
    }

    private static void DeleteFolder(string path)
    {
      Stopwatch sw = new Stopwatch();
      sw.Start();
      // Retries the recursive delete immediately on each IOException while the stopwatch's Seconds
      // value is under 20, then rethrows. Other exception types propagate on the first attempt.
      while (true)
      {
        try
        {
          Directory.Delete(path, true);
          sw.Stop();
        }
        catch (IOException)
        {
          sw.Stop();
          if (sw.Elapsed.Seconds < 20)
          {
            sw.Start();
            continue;
          }
          throw;
        }

        break;
      }
    }
  }
}
