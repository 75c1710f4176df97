// Stand-in for the maker's CommonUtils.OsSystem.TaskScheduler: what a scheduled task is made of.
namespace CommonUtils.OsSystem.TaskScheduler
{
    using CommonUtils.OsSystem.TaskScheduler.Actions;
    using CommonUtils.OsSystem.TaskScheduler.Data;
    using CommonUtils.OsSystem.TaskScheduler.Triggers;

    public class TaskDefinition
    {
        public ExecuteAction TaskAction { get; set; }

        public TaskRegistrationInfo TaskRegistrationInfo { get; set; }

        public LogonTrigger TaskTrigger { get; set; }

        public TaskPrincipal TaskPrincipal { get; set; }

        public TaskSettings TaskSettings { get; set; }
    }

    /// <summary>A task's state, as schtasks /Query names it.</summary>
    public enum TaskState
    {
        Unknown,
        Disabled,
        Queued,
        Ready,
        Running,
    }
}

namespace CommonUtils.OsSystem.TaskScheduler.Actions
{
    public class ExecuteAction
    {
        /// <summary>The program to run; quoted in single quotes where it may hold spaces, as schtasks /TR wants it.</summary>
        public string Path { get; set; }

        public string Arguments { get; set; }
    }
}

namespace CommonUtils.OsSystem.TaskScheduler.Triggers
{
    /// <summary>Starts the task when a user logs on. schtasks /SC ONLOGON has no user of its own: it starts the task at
    /// any logon, and <see cref="User"/> is not handed on.</summary>
    public class LogonTrigger
    {
        public string User { get; set; }
    }
}

namespace CommonUtils.OsSystem.TaskScheduler.Data
{
    public class TaskRegistrationInfo
    {
        public string Name { get; set; }

        /// <summary>The task's folder, e.g. \Intel\.</summary>
        public string Location { get; set; }
    }

    public enum TaskLogonType
    {
        Password,
        InteractiveToken,
    }

    public enum RunLevelType
    {
        LUA,
        Highest,
    }

    public class TaskPrincipal
    {
        public string UserId { get; set; }

        public TaskLogonType LogonType { get; set; }

        public RunLevelType RunLevel { get; set; }
    }

    public class TaskSettings
    {
        public bool Disable { get; set; }

        public bool RunOnlyIfIdle { get; set; }

        public bool Hidden { get; set; }
    }
}
