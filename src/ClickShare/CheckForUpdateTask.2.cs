using System;
using System.IO;
using TaskScheduler;

namespace ClickShare
{
    public class CheckForUpdateTask : ICheckForUpdateTask
    {
        public void Register(TaskScheduler.TaskScheduler taskScheduler, string execPath)
        {
            if (taskScheduler == null || string.IsNullOrEmpty(execPath))
            {
                return;
            }

            taskScheduler.Connect();

            if (taskScheduler.Connected)
            {
                var taskDefinition = taskScheduler.NewTask(0);
                if (taskDefinition != null)
                {
                    var execActionT = taskDefinition.Actions?.Create(_TASK_ACTION_TYPE.TASK_ACTION_EXEC) as IExecAction;
                    if (execActionT == null)
                    {
                        return;
                    }
                    execActionT.Arguments = ExecArguments;
                    execActionT.Path = execPath;

                    taskDefinition.RegistrationInfo.Description = TaskDescription;
                    taskDefinition.Settings.DisallowStartIfOnBatteries = false;
                    taskDefinition.Settings.StartWhenAvailable = true;
                    taskDefinition.Settings.StopIfGoingOnBatteries = false;

                    var timeTriggerT = taskDefinition.Triggers.Create(_TASK_TRIGGER_TYPE2.TASK_TRIGGER_TIME) as ITimeTrigger;
                    if (timeTriggerT != null)
                    {
                        timeTriggerT.StartBoundary = UtcNow.ToString("s") + "Z";
                        timeTriggerT.Repetition.Interval = "PT8H";
                    }

                    taskScheduler.GetFolder(TaskFolder).RegisterTaskDefinition(TaskName,
                                                   taskDefinition,
                                                   (int)_TASK_CREATION.TASK_CREATE_OR_UPDATE,
                                                   null,
                                                   null,
                                                   _TASK_LOGON_TYPE.TASK_LOGON_NONE);
                }
            }
        }

        public DateTime UtcNow { get; set; } = DateTime.UtcNow;
        public static string ExecArguments { get; } = "--checkAndUpdateOnly";
        public static string TaskDescription { get; } = "This task keeps your Melvorix ClickShare application up to date with the latest enhancements and security fixes";
        public static string TaskFolder { get; } = @"\";
        public static string TaskName { get; } = "Melvorix ClickShare Update Task";

        public void Unregister(TaskScheduler.TaskScheduler taskScheduler)
        {
            if (taskScheduler == null)
            {
                return;
            }

            taskScheduler.Connect();

            if (taskScheduler.Connected)
            {
                taskScheduler.GetFolder(TaskFolder)?.DeleteTask(TaskName, 0);
            }
        }
    }
}
