using System;
using System.Collections;
using TaskScheduler;
using Xunit;

namespace ClickShare.Tests
{
    public class CheckForUpdateTaskTests
    {
        private class FakeScheduler : TaskScheduler.TaskScheduler, ITaskFolder, ITaskDefinition, IActionCollection, IExecAction, IRegistrationInfo, ITaskSettings, ITriggerCollection, ITimeTrigger, IRepetitionPattern
        {
            public string FolderPath, RegisteredName, DeletedName;
            public int Flags;
            public _TASK_LOGON_TYPE LogonType;
            public ITaskDefinition Registered;
            public _TASK_TRIGGER_TYPE2 TriggerType;

            public ITaskFolder GetFolder(string path) { FolderPath = path; return this; }
            public ITaskDefinition NewTask(uint flags) => this;
            public void Connect(object serverName, object user, object domain, object password) => Connected = true;
            public bool Connected { get; private set; }
            public void DeleteTask(string name, int flags) => DeletedName = name;
            public IRegisteredTask RegisterTaskDefinition(string path, ITaskDefinition definition, int flags, object userId, object password, _TASK_LOGON_TYPE logonType, object sddl)
            {
                RegisteredName = path; Registered = definition; Flags = flags; LogonType = logonType;
                return null;
            }
            public IRegistrationInfo RegistrationInfo { get => this; set { } }
            public ITriggerCollection Triggers { get => this; set { } }
            public ITaskSettings Settings { get => this; set { } }
            public IActionCollection Actions { get => this; set { } }
            public IAction Create(_TASK_ACTION_TYPE type) => type == _TASK_ACTION_TYPE.TASK_ACTION_EXEC ? this : null;
            public ITrigger Create(_TASK_TRIGGER_TYPE2 type) { TriggerType = type; return this; }
            public IEnumerator GetEnumerator() => new object[0].GetEnumerator();
            public string Path { get; set; }
            public string Arguments { get; set; }
            public string Description { get; set; }
            public bool StopIfGoingOnBatteries { get; set; } = true;
            public bool DisallowStartIfOnBatteries { get; set; } = true;
            public bool StartWhenAvailable { get; set; }
            public IRepetitionPattern Repetition { get => this; set { } }
            public string StartBoundary { get; set; }
            public string Interval { get; set; }
        }

        [Fact]
        public void Register_CreatesOrUpdatesTheTaskThatChecksEveryEightHours()
        {
            var scheduler = new FakeScheduler();
            new CheckForUpdateTask { UtcNow = new DateTime(2026, 12, 18, 10, 30, 0, DateTimeKind.Utc) }.Register(scheduler, "/root/ClickShare/ClickShare.exe");

            Assert.Same(scheduler, scheduler.Registered);
            Assert.Equal(("\\", "Melvorix ClickShare Update Task"), (scheduler.FolderPath, scheduler.RegisteredName));
            Assert.Equal((int)_TASK_CREATION.TASK_CREATE_OR_UPDATE, scheduler.Flags);
            Assert.Equal(_TASK_LOGON_TYPE.TASK_LOGON_NONE, scheduler.LogonType);
            Assert.Equal(("/root/ClickShare/ClickShare.exe", "--checkAndUpdateOnly"), (scheduler.Path, scheduler.Arguments));
            Assert.Equal(CheckForUpdateTask.TaskDescription, scheduler.Description);
            Assert.Equal((false, true, false), (scheduler.DisallowStartIfOnBatteries, scheduler.StartWhenAvailable, scheduler.StopIfGoingOnBatteries));
            Assert.Equal(_TASK_TRIGGER_TYPE2.TASK_TRIGGER_TIME, scheduler.TriggerType);
            Assert.Equal(("2026-12-18T10:30:00Z", "PT8H"), (scheduler.StartBoundary, scheduler.Interval));
        }

        [Fact]
        public void Unregister_DeletesTheTask_AndNothingHappensWithoutSchedulerOrPath()
        {
            var scheduler = new FakeScheduler();
            new CheckForUpdateTask().Unregister(scheduler);
            Assert.Equal("Melvorix ClickShare Update Task", scheduler.DeletedName);

            new CheckForUpdateTask().Register(null, "/x");
            new CheckForUpdateTask().Unregister(null);
            var untouched = new FakeScheduler();
            new CheckForUpdateTask().Register(untouched, "");
            Assert.False(untouched.Connected);
            Assert.Null(untouched.Registered);
        }
    }
}
