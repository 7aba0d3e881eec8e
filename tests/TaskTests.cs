/*
 * Tests the scheduled-task actions, and the scheduler calls beneath them, against a task store
 * kept in a fresh folder for each test, asserting on their results and on the CSV text that
 * QueryTask returns. Every test uses the same task name, so the per-test folder keeps one test's
 * task from showing up in another.
 */
using System;
using System.IO;
using WeldaRel;
using WixToolset.Dtf.WindowsInstaller;
using Xunit;
using Scheduler = WexInstaller.Core.Classes.MySQLTaskScheduler;

public class TaskTests : IDisposable
{
    private const string Task = @"\MySQL\Installer\ManifestUpdate";

    private readonly string tasks = Directory.CreateTempSubdirectory("schtasks").FullName;

    // schtasks.exe, started by the schedulers, keeps its tasks in this folder.
    public TaskTests() => Environment.SetEnvironmentVariable("SCHTASKS_DIR", tasks);

    public void Dispose() => Directory.Delete(tasks, true);

    [Fact]
    public void CreateTaskSchedulesTheDailyTaskOnce()
    {
        // The second call still reports Success but leaves the first command in place, as the
        // query shows.
        Assert.Equal(ActionResult.Success, CustomActions.CreateTask(new Session("/usr/bin/touch /tmp/first")));
        Assert.Equal(ActionResult.Success, CustomActions.CreateTask(new Session("/usr/bin/touch /tmp/second")));
        Assert.Equal("\"TaskName\",\"Schedule\",\"Start Time\",\"Task To Run\"\n"
                     + "\"\\MySQL\\Installer\\ManifestUpdate\",\"DAILY\",\"00:00\",\"/usr/bin/touch /tmp/first\"",
                     Scheduler.QueryTask(Task));
    }

    [Fact]
    public void DeleteTaskRemovesTheTaskOnlyWhenNoRelatedProduct()
    {
        Assert.True(Scheduler.ScheduleTask(Task, "/bin/true", "DAILY", "00:00"));
        // With the product still installed the call succeeds yet keeps the task; an invalid code
        // fails.
        Assert.Equal(ActionResult.Success, CustomActions.DeleteTask(new Session(FileActionsTests.Installed)));
        Assert.Equal(ActionResult.Failure, CustomActions.DeleteTask(new Session("not-a-guid")));
        Assert.True(Scheduler.TaskExists(Task));

        Assert.Equal(ActionResult.Success, CustomActions.DeleteTask(new Session(FileActionsTests.NotInstalled)));
        Assert.False(Scheduler.TaskExists(Task));
    }

    [Fact]
    public void SchedulerCallsReportWhetherTheTaskIsThere()
    {
        Assert.False(Scheduler.TaskExists(Task));
        // Querying a missing task gives an empty string and records an error.
        Assert.Equal("", Scheduler.QueryTask(Task));
        Assert.NotEmpty(Scheduler.CurrentError);
        Assert.False(Scheduler.DeleteTask(Task));

        Assert.True(Scheduler.ScheduleTask(Task, "/bin/echo hi", "DAILY", "12:30"));
        // Scheduling a name that already exists fails.
        Assert.False(Scheduler.ScheduleTask(Task, "/bin/true", "DAILY", "12:30"));
        Assert.True(Scheduler.TaskExists(Task));
        Assert.EndsWith(",\"DAILY\",\"12:30\",\"/bin/echo hi\"", Scheduler.QueryTask(Task));

        Assert.True(Scheduler.DeleteTask(Task));
        Assert.False(Scheduler.TaskExists(Task));
    }
}
