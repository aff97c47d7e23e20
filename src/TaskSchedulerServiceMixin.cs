/*
 * Bootstraps the task scheduler service. It installs a Windows-service application context,
 * creates the scheduler settings and then the platform settings, and finally sets up default
 * logging. The context is assigned before either settings object is created.
 */
using Allabex.Core;
using Allabex.Core.Logging;
using Allabex.Core.Logging.NLogLogging;
using Allabex.WCF.TaskSchedulerService.Configuration;

namespace Allabex.WCF.TaskSchedulerService
{
	public static class TaskSchedulerServiceMixin
	{
		public static void InitTaskSchedulerService()
		{
			// Assigns the global current context, replacing any previous value.
			Core.ApplicationContext.Current = new WinServiceContext { ProjectClass = new ProjectClass(), VersionFileName = "Allabex.WCF.TaskSchedulerService2.dll" };
			
			Core.Configuration.CustomSettings<TaskSchedulerSettings, TaskSchedulerConfigSection>.Create();
			Core.Configuration.CustomSettings<Core.Configuration.SystemSettings, Core.Configuration.PlatformConfigSection>.Create();

			InitLogger();
		}

		private static void InitLogger()
		{
			// Creates the default logger through NLogManager with LogLevel.Debug.
			Loggers.CreateDefaultLogger<NLogManager>(LogLevel.Debug);
		}
	}
}
