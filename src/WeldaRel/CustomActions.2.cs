using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Deployment.WindowsInstaller;
using System.Diagnostics;
using WexInstaller.Core.Classes;
using System.Runtime.InteropServices;

namespace WeldaRel
{
    public class CustomActions
    {
        [DllImport("msi.dll", EntryPoint = "MsiEnumRelatedProducts")]
        internal static extern UInt32 MsiEnumRelatedProducts(string upgradeCode, uint reserved,
                                                      uint productIndex,
                                                      StringBuilder productBuf);

        [CustomAction]
        public static ActionResult CreateTask(Session session)
        {
            session.Log("Creating scheduled task if doesn't already exist.");
            try
            {
                // Keeps the step idempotent: a task left by another related product is reused, not
                // recreated.
                if (MySQLTaskScheduler.TaskExists(@"\MySQL\Installer\ManifestUpdate"))
                {
                    session.Log("Scheduled task already exist.  Exiting.");
                    return ActionResult.Success;
                }
                string tname = @"\MySQL\Installer\ManifestUpdate";
                // CustomActionData holds the full command line the task will run.
                string ttf = session.CustomActionData.ToString();
                // The boolean result is ignored, so a failed creation is still logged as success
                // and the action returns Success.
                MySQLTaskScheduler.ScheduleTask(tname, ttf, "DAILY", "00:00");
                session.Log("Scheduled task successfully craeted.");
            }
            catch (Exception ex)
            {
                session.Log(ex.Message);
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult DeleteTask(Session session)
        {
            session.Log("Deleting scheduled task if we are the last one out the door.");
            try
            {
                // CustomActionData here is the upgrade code of the other product that shares the
                // task.
                string product = session.CustomActionData.ToString();
                bool productInstalled;
                ActionResult res = ProductInstalled(session, product, out productInstalled);
                if (res == ActionResult.Failure)
                {
                    session.Log("Failed determining if " + product + " is installed.");
                    return ActionResult.Failure;
                }
                if (productInstalled == true)
                {
                    session.Log("Other product is installed.  Not deleting scheduled task.");
                    return ActionResult.Success;
                }
                // The result is ignored; a task that is already missing still ends in Success.
                MySQLTaskScheduler.DeleteTask(@"\MySQL\Installer\ManifestUpdate");
                session.Log("Successfully deleted scheduled task.");
            }
            catch (Exception ex)
            {
                session.Log(ex.Message);
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult LaunchApp(Session session)
        {
            session.Log("Launching application, retrieving parameters");
            try
            {
                // Expects exactly "path,arguments"; arguments that contain a comma give more than
                // two parts and are rejected. Split never returns null.
                string[] param = session.CustomActionData.ToString().Split(',');
                if (param == null || param.Length != 2)
                {
                    session.Log("Error retrieving app to launch");
                    return ActionResult.Failure;
                }
                
                ProcessStartInfo pinfo = new ProcessStartInfo();
                pinfo.FileName = Tools.NormalizePath(param[0]);
                pinfo.Arguments = param[1];
                session.Log(String.Format("Launching {0} with arguments {1}", pinfo.FileName, pinfo.Arguments));
                // Fire and forget: the process is not awaited, and its exit code is not checked.
                Process.Start(pinfo);
            }
            catch (Exception ex)
            {
                session.Log(ex.Message);
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Needs exactly two paths. For each one, the folder is removed recursively and then its
        /// parent is removed if it is left empty. The first exception stops the loop, so the second
        /// path may be left behind.
        /// </summary>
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
                for (int i = 0; i < 2; ++i)
                {
                    string url = Tools.NormalizePath(dirs[i]);
                    // The parent is captured before the delete, because the child must still
                    // resolve to a path at this point.
                    string parent = System.IO.Directory.GetParent(url).FullName;
                    
                    session.Log(String.Format("Deleting: {0}", url));
                    // Throws DirectoryNotFoundException if the folder is already gone, which makes
                    // the whole call return false.
                    System.IO.Directory.Delete(url, true);
                    session.Log(String.Format("Deleted: {0}", url));

                    session.Log(String.Format("Checking for empty parent: {0}", parent));
                    if (IsDirectoryEmpty(parent))
                    {
                        session.Log(String.Format("Deleting: {0}", parent));
                        System.IO.Directory.Delete(parent, true);
                        session.Log(String.Format("Deleted: {0}", parent));
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                session.Log(ex.Message);
            }
            return false;
        }

        [CustomAction]
        public static ActionResult DeleteFilesIfProductUninstalled(Session session)
        {
            session.Log("Begin DeleteFilesIfProductUninstalled");
            string[] param = session.CustomActionData.ToString().Split(',');
            // Format is "upgradeCode,dir1,dir2".
            if(param.Length != 3)
            {
                session.Log("Incorrect number of parameters based to function.");
                return ActionResult.Failure;
            }
            
            session.Log("Checking if product is installed with upgrade code " + param[0]);
            bool productInstalled = false;
            ActionResult ars = ProductInstalled(session, param[0], out productInstalled);
            if (ars != ActionResult.Success)
                return ars;

            //if we found the product, then we didn't completele uninstall
            if (productInstalled)
                return ActionResult.NotExecuted;
            
            List<string> dirs = new List<string>(param);
            // Drops the upgrade code, leaving the two directories in the shape DeleteDirs expects.
            dirs.RemoveAt(0);

            if (!DeleteDirs(session, dirs.ToArray()))
                return ActionResult.Failure;

            return ActionResult.Success;
        }

        private static ActionResult ProductInstalled(Session session, string upgradeCode, out bool installed)
        {
            installed = false;
            try
            {
                // 39 characters fit a GUID in braces (38) plus the terminator, which is the
                // product code buffer this API requires.
                StringBuilder sb = new StringBuilder(39);
                // Index 0 only: the check asks whether at least one related product exists.
                UInt32 ret = MsiEnumRelatedProducts(upgradeCode, 0, 0, sb);
                session.Log("enum products returned value " + ret);
                if(ret == 0)  //string contains product that is installed
                    installed = true;
                else if (ret == 259)  //no more items
                    installed = false;
                else
                    return ActionResult.Failure;

                return ActionResult.Success;
            }
            catch(Exception ex)
            {
                session.Log(ex.Message);
                return ActionResult.Failure;
            }
        }

        [CustomAction]
        public static ActionResult DeleteFiles(Session session)
        {
            session.Log("Begin DeleteFiles");
            string[] param = session.CustomActionData.ToString().Split(',');
            // delete both the client and workbench dirs
            if (!DeleteDirs(session, param))
                return ActionResult.Failure;

            return ActionResult.Success;
        }

        /// <summary>
        /// Will check if the given directory is empty or not.
        /// </summary>
        /// <param name="targetDirectory"> Directory to target</param>
        /// <returns>true if the directory contains no sub directories or files, false if one or more were found.</returns>
        private static bool IsDirectoryEmpty(string targetDirectory)
        {
            // A directory that does not exist is reported as not empty, so it is never deleted.
            bool isEmpty = false;

            if (Directory.Exists(targetDirectory))
            {
                String[] directories = Directory.GetDirectories(targetDirectory);
                String[] files = Directory.GetFiles(targetDirectory);

                isEmpty = (directories.Length == 0 && files.Length == 0);
            }
            return isEmpty;
        }

        /// <summary>
        /// Method used to delete a specific folder, no option to keep sub folders
        /// will delete all files and sub folders
        /// </summary>
        /// <param name="path">Directory to delete</param>
        private static void DeleteFolder(string path)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            //take time outs into consideration when doing the delete, we will try for around 20
            //seconds and return after that
            while (true)
            {
                try
                {
                    Directory.Delete(path, true);
                    sw.Stop();
                    break;
                }
                catch (IOException)  //if the resource is busy and coudnt be deleted
                {
                    sw.Stop(); //stop the sw because we are attepmting to start it again
                    // Elapsed.Seconds is only the seconds part (0 to 59), not TotalSeconds. After
                    // a full minute it wraps around, so the 20-second limit may never be reached.
                    if (!(sw.Elapsed.Seconds < 20))
                        throw;
                    sw.Start(); //start the sw if we are not timed out

                    continue;
                }
            }
        }
    }
}
