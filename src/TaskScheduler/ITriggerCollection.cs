using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TaskScheduler
{
    [ComImport, Guid("85DF5081-1B24-4F32-878A-D9D14DF4CB77"), DefaultMember("Item")]
    public interface ITriggerCollection : IEnumerable
    {
        /// <summary>Creates a new trigger for the task.</summary>
        /// <param name="Type">A _TASK_TRIGGER_TYPE2 constant that specifies the type of trigger to create.</param>
        /// <returns>An ITrigger interface for the new trigger.</returns>
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
        ITrigger Create([In] _TASK_TRIGGER_TYPE2 Type);
    }

    [ComImport, Guid("F5BC8FC5-536D-4F77-B852-FBC1356FDEB6")]
    public interface ITaskDefinition
    {
        [DispId(1)]
        IRegistrationInfo RegistrationInfo { [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }

        /// <summary>Gets a list of triggers that start the task.</summary>
        [DispId(2)]
        ITriggerCollection Triggers { [DispId(2), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(2), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }

        /// <summary>
        /// Gets or sets settings that define how the Task Scheduler service performs the task.
        /// The object that contains these settings can be of a specific type for each Windows version - TASK_SETTINGS, TASK_SETTINGS_2, and TASK_SETTINGS_3.
        /// </summary>
        [DispId(7)]
        ITaskSettings Settings { [DispId(7), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(7), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }

        /// <summary>Gets a list of actions that will be performed by the task.</summary>
        [DispId(13)]
        IActionCollection Actions { [DispId(13), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(13), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }
    }

    [ComImport, Guid("02820E19-7B98-4ED2-B2E8-FDCCCEFF619B"), DefaultMember("Item")]
    public interface IActionCollection : IEnumerable
    {
        /// <summary>Creates an action in the collection. IExecAction::get_Path must be called to verify that the executable has been set.</summary>
        /// <param name="Type">A reference to the _TASK_ACTION_TYPE enumeration that specifies the type of action.</param>
        /// <returns>An IAction interface that provides a reference to the action object that was created.</returns>
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(3), MethodImpl(MethodImplOptions.InternalCall)]
        IAction Create([In] _TASK_ACTION_TYPE Type);
    }

    [ComImport, Guid("4C3D624D-FD6B-49A3-B9B7-09CB3CD3F047")]
    public interface IExecAction : IAction
    {
        /// <summary>Gets or sets the path to an executable file.</summary>
        [DispId(10)]
        string Path { [DispId(10), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(10), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        /// <summary>Gets or sets the arguments associated with the command-line operation. This value is passed to the executable indicated by 'path'.</summary>
        [DispId(11)]
        string Arguments { [DispId(11), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(11), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }

    [ComImport, Guid("9C86F320-DEE3-4DD1-B972-A303F26B061E"), DefaultMember("Path")]
    public interface IRegisteredTask
    {
        /// <summary>Gets the name of the task.</summary>
        [DispId(0)]
        string Path { [DispId(0), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }
    }

    [ComImport, Guid("416D8B73-CB41-4EA1-805C-9BE9A5AC4A74")]
    public interface IRegistrationInfo
    {
        [DispId(1)]
        string Description { [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }

    [ComImport, Guid("7FB9ACF1-26BE-400E-85B5-294B9C75DFD6")]
    public interface IRepetitionPattern
    {
        /// <summary>
        /// Gets or sets the interval between the repetition. The format for this string is PnYnMnDTnHnMnS, where nY is the number of years, nM is the number of months,
        /// nD is the number of days, 'T' is the date/time separator, nH is the number of hours, nM is the number of minutes, and nS is the number of seconds.
        /// For example, PT5M specifies every 5 minutes.
        /// </summary>
        [DispId(1)]
        string Interval { [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }

}
