/*
 * Creates, removes and queries scheduled tasks that start a command when the user logs on, all
 * through one static TaskService built on a shared OsExecute instance. ScheduleTaskOnLogon and
 * UnscheduleTask turn exceptions into -1, while IsTaskScheduled lets them reach the caller. All
 * three share the same default folder, so a task must be queried and removed with the location it
 * was created under.
 */
namespace CommonIcpsKillerBa.Core.BootstrapperApplication
{
  using System;
  using System.Security.Principal;

  using CommonUtils.OsDebugLog;
  using CommonUtils.OsExecute;
  using CommonUtils.OsSystem.TaskScheduler;
  using CommonUtils.OsSystem.TaskScheduler.Data;
  using CommonUtils.OsSystem.TaskScheduler.Actions;
  using CommonUtils.OsSystem.TaskScheduler.Triggers;

  internal class TaskSchedulerWrapper
  {
    private static IOsExecute osExecute = new OsExecute();
    private static ITaskService taskService = new TaskService(osExecute);

    /// <summary>
    /// The task fires when the user named by Environment.UserName logs on and runs as the current
    /// process identity with an interactive token at the highest run level. Returns 0 on success
    /// and -1 on any exception.
    /// </summary>
    public static int ScheduleTaskOnLogon(string taskName, string command, string args = null, string taskLocation = @"\Intel\")
    {
      try
      {
        var taskDefinition = new TaskDefinition()
        {
          TaskAction = new ExecuteAction()
          {
            Path = string.Concat(@"'", command, @"'"),
            Arguments = args,
          },
          TaskRegistrationInfo = new TaskRegistrationInfo()
          {
            Name = taskName,
            Location = taskLocation,
          },
          TaskTrigger = new LogonTrigger()
          {
            User = Environment.UserName,
          },
          TaskPrincipal = new TaskPrincipal
          {
            UserId = WindowsIdentity.GetCurrent().Name,
            LogonType = TaskLogonType.InteractiveToken,
            RunLevel = RunLevelType.Highest,
          },
          TaskSettings = new TaskSettings()
          {
            Disable = false,
            RunOnlyIfIdle = false,
            Hidden = false,
          },
        };

        taskService.AddTask(taskDefinition, true);

        Logger.Instance.Log(LogLevel.Trace, $@"Scheduled  on logon Task name '{taskName}' with command {command} {args}");

        return 0;
      }
      catch (Exception exc)
      {
        Logger.Instance.Log(LogLevel.Error, $"Failed to schedule task name '{taskName}' at logon. Caught Exception: {exc}");

        return -1;
      }
    }

    public static int UnscheduleTask(string taskName, string taskLocation = @"\Intel\")
    {
      try
      {
        // DeleteTask's result is logged and returned unchanged.
        var retVal = taskService.DeleteTask(taskName, taskLocation);
        Logger.Instance.Log(LogLevel.Debug, $@"taskService.DeleteTask (taskName='{taskName}', taskLocation='{taskLocation ?? @"\"}') returned: {retVal}");
        return retVal;
      }
      catch (Exception exc)
      {
        Logger.Instance.Log(LogLevel.Error, $"Failed to delete task '{taskName}'. Caught exception: {exc}");
        return -1;
      }
    }

    public static bool IsTaskScheduled(string taskName, string taskLocation = @"\Intel\")
    {
      // Any state value counts as scheduled; only a null result means the task does not exist at
      // that location.
      var state = taskService.GetTaskState(taskName, taskLocation);
      return state.HasValue;
    }
  }
}
