/*
 * Registers and removes a Windows Task Scheduler task that reruns the given executable with the
 * update-only argument. Both methods connect the passed scheduler themselves and return silently
 * on a null scheduler, a failed connection or a missing piece. Program.Main recognises the
 * scheduled run by matching ExecArguments exactly.
 */
using System;
using TaskScheduler;

namespace ClickShare
{
    public class CheckForUpdateTask : ICheckForUpdateTask
    {
        public static string ExecArguments { get; } = "--checkAndUpdateOnly";

        public static string TaskDescription { get; } =
            "This task keeps your Melvorix ClickShare application up to date with the latest enhancements and security fixes";

        public static string TaskFolder { get; } = "\\";
        public static string TaskName { get; } = "Melvorix ClickShare Update Task";

        /// <summary>
        /// Captured when the instance is created and settable before Register; its value becomes
        /// the trigger's start time.
        /// </summary>
        public DateTime UtcNow { get; set; } = DateTime.UtcNow;

        public void Register(TaskScheduler.TaskScheduler taskScheduler, string execPath)
        {
            if (taskScheduler == null || string.IsNullOrEmpty(execPath))
            {
                return;
            }

            taskScheduler.Connect();
            if (!taskScheduler.Connected)
            {
                return;
            }

            var task = taskScheduler.NewTask(0);
            if (task == null)
            {
                return;
            }

            var action = task.Actions?.Create(_TASK_ACTION_TYPE.TASK_ACTION_EXEC) as IExecAction;
            if (action == null)
            {
                return;
            }

            action.Arguments = ExecArguments;
            action.Path = execPath;

            task.RegistrationInfo.Description = TaskDescription;
            task.Settings.DisallowStartIfOnBatteries = false;
            task.Settings.StartWhenAvailable = true;
            task.Settings.StopIfGoingOnBatteries = false;

            var trigger = task.Triggers.Create(_TASK_TRIGGER_TYPE2.TASK_TRIGGER_TIME) as ITimeTrigger;
            if (trigger != null)
            {
                // The "s" format gives an ISO 8601 time without a zone, so "Z" is appended to mark
                // it as UTC. The run then repeats every eight hours (PT8H).
                trigger.StartBoundary = UtcNow.ToString("s") + "Z";
                trigger.Repetition.Interval = "PT8H";
            }

            // Create-or-update replaces any task of the same name in the root folder, so calling
            // Register on every install and update leaves a single task.
            taskScheduler.GetFolder(TaskFolder).RegisterTaskDefinition(TaskName, task,
                (int) _TASK_CREATION.TASK_CREATE_OR_UPDATE, null, null, _TASK_LOGON_TYPE.TASK_LOGON_NONE);
        }

        public void Unregister(TaskScheduler.TaskScheduler taskScheduler)
        {
            if (taskScheduler == null)
            {
                return;
            }

            taskScheduler.Connect();
            if (!taskScheduler.Connected)
            {
                return;
            }

            taskScheduler.GetFolder(TaskFolder)?.DeleteTask(TaskName, 0);
        }
    }
}
