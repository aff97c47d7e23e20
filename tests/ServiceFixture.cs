/*
 * Provides one shared service instance to every test class in the "Service" collection, with
 * helpers to call it as a client would. The constructor deletes the taskscheduler and logs folders
 * under the base directory so each run starts empty. It blocks until ApplicationState reports the
 * service running. Execute packs its arguments with BinaryFormatter, calls ExecuteMethod by name
 * and unpacks the reply, with a null reply staying null. TreeOf and NodesOf write and read task
 * trees in the service's XML tree format. Errors collects every exception the service reports
 * through its Error event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Allabex.Core;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Adapters.TaskScheduler;
using Allabex.Core.DomainObjects.TaskScheduler;
using Allabex.Core.Tasks;
using Allabex.Core.Tree;
using Xunit;

namespace Allabex.WCF.TaskSchedulerService.Tests
{
	/// <summary>
	/// Joins the service as its host does: init, create, handle Error, start.
	/// </summary>
	public class ServiceFixture
	{
		// SHA-256 of "secret" (the password in App.config) in Base32.
		public const string SECRET_HASH = "FO4A2U33DWR6HC6TANQ2VBKWQ266B2WNOFRP55VCL7UXX5JHUJNQ====";

		public ServiceFixture()
		{
			foreach (var directory in new[] { "taskscheduler", "logs" }.Select(name => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name)))
			{
				if (Directory.Exists(directory)) Directory.Delete(directory, true);
			}
			TaskSchedulerServiceMixin.InitTaskSchedulerService();
			Service = new TaskSchedulerService();
			Service.Error += (sender, args) => Errors.Add(args.Exception);
			Service.StartService();
			WaitFor(() => ApplicationState.IsRunning);
		}

		public TaskSchedulerService Service { get; }
		public List<Exception> Errors { get; } = new List<Exception>();

		/// <summary>
		/// Polls up to 300 times at 50 ms, about 15 seconds, then checks the condition once more so
		/// that a timeout fails the test.
		/// </summary>
		public static void WaitFor(Func<bool> condition)
		{
			for (var i = 0; i < 300 && !condition(); i++) Thread.Sleep(50);
			Assert.True(condition());
		}

		/// <summary>
		/// Calls a method through ExecuteMethod, as a client does.
		/// </summary>
		public object Execute(string methodName, params object[] methodParams)
		{
			return Unpack(Service.ExecuteMethod(methodName, Pack(methodParams)));
		}

		public static byte[] Pack(params object[] methodParams)
		{
			var stream = new MemoryStream();
			new BinaryFormatter().Serialize(stream, methodParams);
			return stream.ToArray();
		}

		public static object Unpack(byte[] result)
		{
			return result == null ? null : new BinaryFormatter().Deserialize(new MemoryStream(result));
		}

		public IEnumerable<TaskSchedulerEventObject> EventsOf(int link)
		{
			// Reads the whole event log and keeps only the entries whose Link matches, so events
			// from any earlier run under the same link are counted too.
			return ((List<TaskSchedulerEventObject>)Execute("GetEventLog")).Where(eventObject => eventObject.Link == link);
		}

		public static TaskNodeData SqlTask(int link, ConnectionSettings connectionSettings, string script, int interval = 0)
		{
			// Interval 0 is the default; TaskTests passes 1 for a task that the service should run
			// by itself.
			return new TaskNodeData { Link = link, TaskID = "ExecuteSqlScript", Interval = interval, TaskSettings = new SqlScriptTaskSettings { ConnectionSettings = connectionSettings, Script = script } };
		}

		/// <summary>
		/// A tree of one folder holding the given task nodes, written as a client sends it.
		/// </summary>
		public static byte[] TreeOf(params TaskNodeData[] taskNodes)
		{
			var folder = new TreeNode<NodeData> { Data = new NodeData { Link = 1, Name = "Folder" } };
			foreach (var taskNode in taskNodes) folder.Children.Add(new TreeNode<NodeData> { Data = taskNode });
			var tree = NodeTree<NodeData>.Provider.NewTree();
			tree.Children.Add(folder);
			var stream = new MemoryStream();
			NodeTreeXmlSerializer.XmlSerialize<NodeData, TreeXmlSerializationAdapter<NodeData>>(tree, stream);
			return stream.ToArray();
		}

		public static IEnumerable<NodeData> NodesOf(byte[] tree)
		{
			return NodeTreeXmlSerializer.XmlDeserialize<NodeData, TreeXmlSerializationAdapter<NodeData>>(new MemoryStream(tree)).Nodes.Select(node => node.Data);
		}
	}

	/// <summary>
	/// Ties the fixture to the "Service" collection name, so xUnit creates it once and test classes
	/// marked with that collection share it and do not run in parallel.
	/// </summary>
	[CollectionDefinition("Service")]
	public class ServiceCollection : ICollectionFixture<ServiceFixture>
	{
	}
}
