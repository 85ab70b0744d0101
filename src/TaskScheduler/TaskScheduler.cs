using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TaskScheduler
{
    /// <summary>The Task Scheduler service (ITaskService), created from the CLSID of the TaskScheduler class.</summary>
    [ComImport, Guid("2FABA4C7-4DA9-4013-9697-20CC3FD40F85")]
    public interface TaskScheduler
    {
        /// <summary>Gets the folder of registered tasks at the given path.</summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
        ITaskFolder GetFolder([In, MarshalAs(UnmanagedType.BStr)] string Path);

        /// <summary>Returns an empty task definition to be filled and registered.</summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(3), MethodImpl(MethodImplOptions.InternalCall)]
        ITaskDefinition NewTask([In] uint flags);

        /// <summary>Connects to the Task Scheduler service; all arguments left out connects to the local computer as the current user.</summary>
        [DispId(4), MethodImpl(MethodImplOptions.InternalCall)]
        void Connect([In, Optional, MarshalAs(UnmanagedType.Struct)] object serverName, [In, Optional, MarshalAs(UnmanagedType.Struct)] object user, [In, Optional, MarshalAs(UnmanagedType.Struct)] object domain, [In, Optional, MarshalAs(UnmanagedType.Struct)] object password);

        /// <summary>Gets a value that indicates whether there is a connection to the service.</summary>
        [DispId(5)]
        bool Connected { [DispId(5), MethodImpl(MethodImplOptions.InternalCall)] get; }
    }

    [ComImport, Guid("8CFAC062-A080-4C15-9A88-AA7C2AF80DFC"), DefaultMember("Path")]
    public interface ITaskFolder
    {
        /// <summary>Deletes a task from the folder.</summary>
        [DispId(9), MethodImpl(MethodImplOptions.InternalCall)]
        void DeleteTask([In, MarshalAs(UnmanagedType.BStr)] string Name, [In] int flags);

        /// <summary>Registers (creates or updates) a task from its definition.</summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(11), MethodImpl(MethodImplOptions.InternalCall)]
        IRegisteredTask RegisterTaskDefinition([In, MarshalAs(UnmanagedType.BStr)] string Path, [In, MarshalAs(UnmanagedType.Interface)] ITaskDefinition pDefinition, [In] int flags, [In, MarshalAs(UnmanagedType.Struct)] object UserId, [In, MarshalAs(UnmanagedType.Struct)] object password, [In] _TASK_LOGON_TYPE LogonType, [In, Optional, MarshalAs(UnmanagedType.Struct)] object sddl);
    }

    [ComImport, Guid("09941815-EA89-4B5B-89E0-2A773801FAC3")]
    public interface ITrigger
    {
    }

    [ComImport, Guid("B45747E0-EBA7-4276-9F29-85C5BB300006")]
    public interface ITimeTrigger : ITrigger
    {
        /// <summary>Gets or sets how often the task is run and how long the repetition pattern is repeated after the task is started.</summary>
        [DispId(3)]
        IRepetitionPattern Repetition { [DispId(3), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(3), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }

        /// <summary>Gets or sets the date and time when the trigger is activated, in the format YYYY-MM-DDTHH:MM:SS(+-)HH:MM.</summary>
        [DispId(5)]
        string StartBoundary { [DispId(5), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(5), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }

    [ComImport, Guid("BAE54997-48B1-4CBE-9965-D6BE263EBEA4")]
    public interface IAction
    {
    }

    [ComImport, Guid("8FD4711D-2D02-4C8C-87E3-EFF699DE127E")]
    public interface ITaskSettings
    {
        /// <summary>Gets or sets a Boolean value that indicates that the task will be stopped if the computer switches to battery power.</summary>
        [DispId(7)]
        bool StopIfGoingOnBatteries { [DispId(7), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(7), MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }

        /// <summary>Gets or sets a Boolean value that indicates that the task will not be started if the computer is running on battery power.</summary>
        [DispId(8)]
        bool DisallowStartIfOnBatteries { [DispId(8), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(8), MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }

        /// <summary>Gets or sets a Boolean value that indicates that the task can be started after its scheduled time has passed.</summary>
        [DispId(10)]
        bool StartWhenAvailable { [DispId(10), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(10), MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
    }

    public enum _TASK_ACTION_TYPE
    {
        TASK_ACTION_EXEC = 0,
        TASK_ACTION_COM_HANDLER = 5,
        TASK_ACTION_SEND_EMAIL = 6,
        TASK_ACTION_SHOW_MESSAGE = 7
    }

    public enum _TASK_TRIGGER_TYPE2
    {
        TASK_TRIGGER_EVENT = 0,
        TASK_TRIGGER_TIME = 1,
        TASK_TRIGGER_DAILY = 2,
        TASK_TRIGGER_WEEKLY = 3,
        TASK_TRIGGER_MONTHLY = 4,
        TASK_TRIGGER_MONTHLYDOW = 5,
        TASK_TRIGGER_IDLE = 6,
        TASK_TRIGGER_REGISTRATION = 7,
        TASK_TRIGGER_BOOT = 8,
        TASK_TRIGGER_LOGON = 9,
        TASK_TRIGGER_SESSION_STATE_CHANGE = 11,
        TASK_TRIGGER_CUSTOM_TRIGGER_01 = 12
    }

    public enum _TASK_CREATION
    {
        TASK_VALIDATE_ONLY = 1,
        TASK_CREATE = 2,
        TASK_UPDATE = 4,
        TASK_CREATE_OR_UPDATE = 6,
        TASK_DISABLE = 8,
        TASK_DONT_ADD_PRINCIPAL_ACE = 16,
        TASK_IGNORE_REGISTRATION_TRIGGERS = 32
    }

    public enum _TASK_LOGON_TYPE
    {
        TASK_LOGON_NONE = 0,
        TASK_LOGON_PASSWORD = 1,
        TASK_LOGON_S4U = 2,
        TASK_LOGON_INTERACTIVE_TOKEN = 3,
        TASK_LOGON_GROUP = 4,
        TASK_LOGON_SERVICE_ACCOUNT = 5,
        TASK_LOGON_INTERACTIVE_TOKEN_OR_PASSWORD = 6
    }
}
