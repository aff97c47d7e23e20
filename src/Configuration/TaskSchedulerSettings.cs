/*
 * Settings type for the task scheduler, binding itself and TaskSchedulerConfigSection to the
 * generic CustomSystemSettings base.
 */
using Allabex.Core.Configuration;

namespace Allabex.WCF.TaskSchedulerService.Configuration
{
    public class TaskSchedulerSettings : CustomSystemSettings<TaskSchedulerSettings, TaskSchedulerConfigSection>
    {
        public TaskSchedulerSettings() { }
    }
}
