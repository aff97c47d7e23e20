// Stand-in for the platform's task scheduler: task methods found by attribute, a tree of task nodes kept in
// TaskSchedulerPath, runs in the background, an event log, and one platform task (an SQL script).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Allabex.Core.Collections;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Adapters.TaskScheduler;
using Allabex.Core.DomainObjects.TaskScheduler;
using Allabex.Core.Multithreading;
using Allabex.Core.Tree;

namespace Allabex.Core.DomainObjects.TaskScheduler
{
	public enum TaskResultType
	{
		None,
		InProcess,
		Success,
		Error,
		Stopped
	}

	[Serializable]
	public class TaskSchedulerEventObject
	{
		public int Link { get; set; }
		public string TaskID { get; set; }
		public DateTime Time { get; set; }
		public TaskResultType Result { get; set; }
		public string Message { get; set; }
	}
}

namespace Allabex.Core.DomainObjects.Adapters.TaskScheduler
{
	[Serializable]
	public class TaskNodeData : NodeData
	{
		[NonSerialized]
		private SynchronizedList<CancellationTokenSource> m_runningTasks;

		public string TaskID { get; set; }
		public object TaskSettings { get; set; }
		/// <summary>
		/// Интервал запуска в секундах, 0 - только вручную.
		/// </summary>
		public int Interval { get; set; }
		public TaskResultType LastResult { get; set; }

		public SynchronizedList<CancellationTokenSource> RunningTasks
		{
			get { return LazyInitializer.EnsureInitialized(ref m_runningTasks); }
		}

		[field: NonSerialized]
		public bool IsTracing { get; set; }
	}
}

namespace Allabex.Core.Tasks
{
	[AttributeUsage(AttributeTargets.Method)]
	public class TaskAttribute : Attribute
	{
		public bool IsReentrant { get; set; }
	}

	/// <summary>
	/// Marks a task method: public static void (object settings, CancellationToken cancellationToken).
	/// </summary>
	[Serializable, AttributeUsage(AttributeTargets.Method)]
	public class TaskSchedulerAttribute : Attribute
	{
		public TaskSchedulerAttribute()
		{
			SupportService = true;
		}

		public string ID { get; set; }
		public bool SupportService { get; set; }
	}

	[Serializable]
	public class TaskInfo
	{
		public MethodInfo MethodInfo { get; set; }
	}

	/// <summary>
	/// Settings given for one manual run, used in place of the node's own.
	/// </summary>
	public interface IManualTaskSettings
	{
	}

	public interface IDataSourceTaskSettings
	{
		ConnectionSettings ConnectionSettings { get; }
	}

	public static class RemoteTaskScheduler
	{
		public static readonly VersionData ServiceVersion = new VersionData { Major = 2, Minor = 0 };
	}

	public static class TaskProvider
	{
		public static Dictionary<string, TaskInfo> Tasks { get; } = new Dictionary<string, TaskInfo>();

		public static void RegisterTasks(Assembly[] assemblies)
		{
			foreach (var method in assemblies.SelectMany(assembly => assembly.GetTypes()).SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static)))
			{
				var attribute = method.GetCustomAttribute<TaskSchedulerAttribute>();
				if (attribute != null) Tasks[attribute.ID] = new TaskInfo { MethodInfo = method };
			}
		}
	}

	public class TaskScheduler
	{
		private const string TASKS_FILE_NAME = "tasks.xml";
		private static readonly List<TaskSchedulerEventObject> s_eventLog = new List<TaskSchedulerEventObject>();
		private readonly List<Timer> m_timers = new List<Timer>();

		private TaskScheduler(NodeTree<NodeData> taskTree)
		{
			TaskTree = taskTree;
		}

		public static string TaskSchedulerPath { get; set; }
		public static TaskScheduler Instance { get; private set; } = new TaskScheduler(NodeTree<NodeData>.Provider.NewTree());
		public NodeTree<NodeData> TaskTree { get; private set; }

		private static string TasksFile
		{
			get { return Path.Combine(TaskSchedulerPath, TASKS_FILE_NAME); }
		}

		public static Dictionary<TaskSchedulerAttribute, TaskInfo> GetScheduledTasks()
		{
			return TaskProvider.Tasks.Values.ToDictionary(task => task.MethodInfo.GetCustomAttribute<TaskSchedulerAttribute>());
		}

		/// <summary>
		/// Loads the saved tree; needSave writes it back in this version's format.
		/// </summary>
		public static void LoadTasks(bool needSave)
		{
			if (File.Exists(TasksFile))
			{
				using (var stream = File.OpenRead(TasksFile)) ReInitialize(stream);
			}
			if (needSave) SaveTasks();
		}

		public static void SaveTasks()
		{
			using (var stream = File.Create(TasksFile))
			{
				NodeTreeXmlSerializer.XmlSerialize<NodeData, TreeXmlSerializationAdapter<NodeData>>(Instance.TaskTree, stream);
			}
		}

		public static void ReInitialize()
		{
			Start(NodeTree<NodeData>.Provider.NewTree());
		}

		public static void ReInitialize(Stream stream)
		{
			Start(NodeTreeXmlSerializer.XmlDeserialize<NodeData, TreeXmlSerializationAdapter<NodeData>>(stream));
		}

		private static void Start(NodeTree<NodeData> taskTree)
		{
			foreach (var timer in Instance.m_timers) timer.Dispose();
			var scheduler = new TaskScheduler(taskTree);
			foreach (var taskNodeData in taskTree.Nodes.Select(node => node.Data).OfType<TaskNodeData>().Where(data => data.Interval > 0))
			{
				var period = TimeSpan.FromSeconds(taskNodeData.Interval);
				scheduler.m_timers.Add(new Timer(state =>
				{
					if (taskNodeData.RunningTasks.Count == 0) scheduler.PerformTask(taskNodeData, null);
				}, null, period, period));
			}
			Instance = scheduler;
		}

		public void PerformTask(TaskNodeData taskNodeData, IManualTaskSettings manualTaskSettings)
		{
			var settings = manualTaskSettings ?? taskNodeData.TaskSettings;
			var cancellation = new CancellationTokenSource();
			taskNodeData.RunningTasks.Add(cancellation);
			taskNodeData.LastResult = TaskResultType.InProcess;
			MTManager.Handler.Run(() =>
			{
				string message = null;
				try
				{
					TaskProvider.Tasks[taskNodeData.TaskID].MethodInfo.Invoke(null, new[] { settings, cancellation.Token });
				}
				catch (Exception ex)
				{
					message = (ex.InnerException ?? ex).GetExceptionMessage();
				}
				var result = cancellation.IsCancellationRequested ? TaskResultType.Stopped : message == null ? TaskResultType.Success : TaskResultType.Error;
				taskNodeData.LastResult = result;
				taskNodeData.RunningTasks.Remove(cancellation);
				lock (s_eventLog)
				{
					s_eventLog.Add(new TaskSchedulerEventObject { Link = taskNodeData.Link, TaskID = taskNodeData.TaskID, Time = DateTime.Now, Result = result, Message = message });
				}
			});
		}

		public void StopTask(TaskNodeData taskNodeData)
		{
			foreach (var cancellation in taskNodeData.RunningTasks.ToArray()) cancellation.Cancel();
		}

		public List<TaskSchedulerEventObject> GetEventLog()
		{
			lock (s_eventLog) return s_eventLog.ToList();
		}

		/// <summary>
		/// Drops the entries of the task at this link; answers the rest.
		/// </summary>
		public List<TaskSchedulerEventObject> CleanEventLog(int link)
		{
			lock (s_eventLog)
			{
				s_eventLog.RemoveAll(eventObject => eventObject.Link == link);
				return s_eventLog.ToList();
			}
		}
	}

	[Serializable]
	public class SqlScriptTaskSettings : IDataSourceTaskSettings, IManualTaskSettings
	{
		public ConnectionSettings ConnectionSettings { get; set; }
		public string Script { get; set; }
	}

	/// <summary>
	/// Stands in for the platform's task modules.
	/// </summary>
	public static class PlatformTasks
	{
		[TaskScheduler(ID = "ExecuteSqlScript")]
		public static void ExecuteSqlScript(object settings, CancellationToken cancellationToken)
		{
			var scriptSettings = (SqlScriptTaskSettings)settings;
			DataProvider.CreateDbAccess(scriptSettings.ConnectionSettings.DataSourceType).Execute(scriptSettings.ConnectionSettings, scriptSettings.Script, cancellationToken);
		}
	}
}
