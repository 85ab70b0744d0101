/*
 * Contract for registering a task with a TaskScheduler for a given executable path, and for
 * unregistering it.
 */
using System.Threading.Tasks;
using TaskScheduler;

namespace ClickShare
{
	interface ICheckForUpdateTask
    {
        void Register(TaskScheduler.TaskScheduler taskScheduler, string execPath);

        void Unregister(TaskScheduler.TaskScheduler taskScheduler);
    }
}
