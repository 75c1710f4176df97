// Stand-in for the maker's CommonUtils.OsSystem.TaskScheduler: creates, queries and deletes Windows scheduled tasks
// by running schtasks.
namespace CommonUtils.OsSystem.TaskScheduler
{
    using System;
    using System.Text;
    using CommonUtils.OsExecute;
    using CommonUtils.OsSystem.TaskScheduler.Data;

    public interface ITaskService
    {
        /// <exception cref="InvalidOperationException">schtasks could not create the task.</exception>
        void AddTask(TaskDefinition definition, bool overwrite);

        /// <returns>schtasks' exit code: 0 where the task was deleted.</returns>
        int DeleteTask(string name, string location);

        /// <returns>The task's state, or null where there is no such task.</returns>
        TaskState? GetTaskState(string name, string location);
    }

    public class TaskService : ITaskService
    {
        private const string SCHTASKS = "schtasks";

        private readonly IOsExecute _osExecute;

        public TaskService(IOsExecute osExecute)
        {
            _osExecute = osExecute;
        }

        public void AddTask(TaskDefinition definition, bool overwrite)
        {
            var settings = definition.TaskSettings;
            if (settings != null && (settings.Disable || settings.RunOnlyIfIdle || settings.Hidden))
            {
                throw new NotSupportedException("schtasks /Create makes only enabled, visible tasks that do not wait for idle");
            }

            var action = definition.TaskAction;
            var command = string.IsNullOrEmpty(action.Arguments) ? action.Path : $"{action.Path} {action.Arguments}";
            var info = definition.TaskRegistrationInfo;
            var arguments = new StringBuilder($"/Create /TN \"{FullName(info.Name, info.Location)}\" /TR \"{command}\" /SC ONLOGON");

            var principal = definition.TaskPrincipal;
            if (principal != null)
            {
                arguments.Append($" /RU \"{principal.UserId}\"");
                if (principal.LogonType == TaskLogonType.InteractiveToken)
                {
                    arguments.Append(" /IT");
                }

                arguments.Append(principal.RunLevel == RunLevelType.Highest ? " /RL HIGHEST" : " /RL LIMITED");
            }

            if (overwrite)
            {
                arguments.Append(" /F");
            }

            int exitCode = _osExecute.Execute(SCHTASKS, arguments.ToString(), out string output);
            if (exitCode != 0)
            {
                throw new InvalidOperationException($"schtasks could not create task '{info.Name}' (exit code {exitCode}): {output}");
            }
        }

        public int DeleteTask(string name, string location)
        {
            return _osExecute.Execute(SCHTASKS, $"/Delete /TN \"{FullName(name, location)}\" /F", out _);
        }

        public TaskState? GetTaskState(string name, string location)
        {
            if (_osExecute.Execute(SCHTASKS, $"/Query /TN \"{FullName(name, location)}\" /FO CSV /NH", out string output) != 0)
            {
                return null;
            }

            // One line a task: "TaskName","Next Run Time","Status"
            var fields = output.Trim().Split(',');
            var status = fields[fields.Length - 1].Trim('"');
            return Enum.TryParse(status, true, out TaskState state) ? state : TaskState.Unknown;
        }

        private static string FullName(string name, string location)
        {
            location = location ?? @"\";
            return location.EndsWith(@"\", StringComparison.Ordinal) ? location + name : $@"{location}\{name}";
        }
    }
}
