/*
 * Installer custom action that adds a scheduled task running the custom action data daily at
 * 00:00, unless one by that name exists. Both cases return Success; schtasks errors or exceptions
 * are logged and return Failure.
 */
using System;
using WixToolset.Dtf.WindowsInstaller;
using WexInstaller.Core.Classes;

namespace WeldaRel
{
    public partial class CustomActions
    {
        [CustomAction]
        public static ActionResult CreateTask(Session session)
        {
            session.Log("Creating scheduled task if doesn't already exist.");
            try
            {
                // Any non-blank query output counts as existing, so an existing task is never
                // replaced.
                if (MySQLTaskScheduler.TaskExists(MySql.Installer.Core.Classes.MySQLTaskScheduler.SCHEDULED_TASK_NAME))
                {
                    session.Log("Scheduled task already exist.  Exiting.");
                    return ActionResult.Success;
                }
                // Creation succeeds only with non-empty stdout and empty stderr; CurrentError then
                // holds the trimmed stderr text logged below.
                if (!MySQLTaskScheduler.ScheduleTask(MySql.Installer.Core.Classes.MySQLTaskScheduler.SCHEDULED_TASK_NAME,
                                                     session.CustomActionData.ToString(), "DAILY", "00:00"))
                {
                    session.Log("Failed to create scheduled task: " + MySQLTaskScheduler.CurrentError);
                    return ActionResult.Failure;
                }
                session.Log("Scheduled task successfully craeted.");
            }
            catch (Exception ex)
            {
                session.Log(ex.Message);
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }
    }
}
