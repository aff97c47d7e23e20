/*
 * Drives task storage, running and logging through the service's direct methods, through
 * ExecuteMethod and through a WCF endpoint. Tasks use a SQLite file under the base directory.
 * Tests wait on the event log, filtered by link, to see runs finish. Status replies are fixed
 * strings, and null means the request was accepted.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Allabex.Core.Configuration;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Adapters.TaskScheduler;
using Allabex.Core.DomainObjects.TaskScheduler;
using Allabex.Core.Tasks;
using Allabex.WCF.TaskSchedulerService.Configuration;
using Xunit;

namespace Allabex.WCF.TaskSchedulerService.Tests
{
	[Collection("Service")]
	public class TaskTests
	{
		/// <summary>
		/// Every test here shares this one SQLite file; only the SQL run test deletes it first, so
		/// its create table runs on a fresh file.
		/// </summary>
		private static readonly ConnectionSettings s_sqlite = new ConnectionSettings { DataSourceType = DataSourceType.SQLite, DataBase = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tasks.sqlite") };
		private readonly ServiceFixture m_fixture;

		public TaskTests(ServiceFixture fixture)
		{
			m_fixture = fixture;
		}

		[Fact]
		public void TreeIsSavedAndLoadedBackWithAuthorization()
		{
			var tree = ServiceFixture.TreeOf(ServiceFixture.SqlTask(10, s_sqlite, "select 1"));
			Assert.True(m_fixture.Service.SaveTaskSchedulerTree(tree));
			Assert.Equal(tree, m_fixture.Service.LoadTaskSchedulerTree());

			// UseAuthorization is set on the live section and reset in finally, so later tests on
			// the shared fixture run without authorization.
			var section = (TaskSchedulerConfigSection)CustomSettings.Config;
			section.UseAuthorization = true;
			try
			{
				// With a wrong hash the save is refused and the load gives a tree with no nodes.
				// The right hash returns the same bytes that were saved above.
				Assert.False(m_fixture.Service.SaveTaskSchedulerTree(ServiceFixture.TreeOf(), "admin", "wrong"));
				Assert.Empty(ServiceFixture.NodesOf(m_fixture.Service.LoadTaskSchedulerTree("admin", "wrong")));
				Assert.Equal(tree, m_fixture.Service.LoadTaskSchedulerTree("admin", ServiceFixture.SECRET_HASH));
			}
			finally
			{
				section.UseAuthorization = false;
			}
		}

		[Fact]
		public void ExecuteMethodCallsByNameAndAnswersUnknownNameOrParamTypeWithException()
		{
			// Task 999 is never saved, so PerformTask answers with its not-found message and
			// starts nothing.
			Assert.Equal("Задача не найдена", m_fixture.Execute("PerformTask", 999, new SqlScriptTaskSettings { ConnectionSettings = s_sqlite }));
			// A method that exists by name but gets an argument of another type answers with a
			// plain Exception object as its return value rather than throwing.
			Assert.IsType<Exception>(m_fixture.Execute("Equals", new Version(1, 0)));
			var error = Assert.IsType<Exception>(m_fixture.Execute("NoSuchMethod"));
			Assert.Contains("NoSuchMethod", error.Message);
		}

		[Fact]
		public void ScheduledTasksAreServiceTasksOnly()
		{
			var names = (List<string>)m_fixture.Execute("GetScheduledTaskNames");
			Assert.Contains("ExecuteSqlScript", names);
			Assert.Contains("WaitForStop", names);
			Assert.DoesNotContain("ClientOnly", names);
			var tasks = (Dictionary<TaskSchedulerAttribute, TaskInfo>)m_fixture.Execute("GetScheduledTasks");
			// Both calls must list the same task IDs; sorting both sides makes the comparison
			// ignore order.
			Assert.Equal(names.OrderBy(name => name), tasks.Keys.Select(attribute => attribute.ID).OrderBy(name => name));
		}

		[Fact]
		public void SqlTaskRunsOnSqliteWithNodeOrManualSettingsAndIsLogged()
		{
			File.Delete(s_sqlite.DataBase);
			Assert.True(m_fixture.Service.SaveTaskSchedulerTree(ServiceFixture.TreeOf(ServiceFixture.SqlTask(12, s_sqlite, "create table Runs (Id integer)"))));
			// Null settings run the task with the settings stored on its node; the manual settings
			// below replace them for a single run.
			Assert.Null(m_fixture.Service.PerformTask(12, null));
			ServiceFixture.WaitFor(() => m_fixture.EventsOf(12).Any());
			// The first run has already logged its event, so StopTask answers with the
			// already-finished message.
			Assert.Equal("Данная задача уже завершена", m_fixture.Service.StopTask(12));

			var manual = new SqlScriptTaskSettings { ConnectionSettings = s_sqlite, Script = "insert into Runs values (1)" };
			Assert.Null(m_fixture.Service.PerformTask(12, manual));
			// Each run adds one event for link 12, so counts of 2 and 3 mark the second and third
			// runs.
			ServiceFixture.WaitFor(() => m_fixture.EventsOf(12).Count() == 2);
			Assert.All(m_fixture.EventsOf(12), eventObject => Assert.Equal(TaskResultType.Success, eventObject.Result));

			manual.Script = "insert into Missing values (1)";
			Assert.Null(m_fixture.Service.PerformTask(12, manual));
			ServiceFixture.WaitFor(() => m_fixture.EventsOf(12).Count() == 3);
			Assert.Equal(TaskResultType.Error, m_fixture.EventsOf(12).Last().Result);

			Assert.DoesNotContain(m_fixture.Service.CleanEventLog(12), eventObject => eventObject.Link == 12);
			Assert.Empty(m_fixture.EventsOf(12));
		}

		[Fact]
		public void RunningTaskIsNotStartedTwiceAndStops()
		{
			Assert.True(m_fixture.Service.SaveTaskSchedulerTree(ServiceFixture.TreeOf(new TaskNodeData { Link = 13, TaskID = "WaitForStop" })));
			Assert.Null(m_fixture.Service.PerformTask(13, null));
			// WaitForStop is not reentrant, so a second PerformTask while the first is still
			// waiting gets the already-running message.
			Assert.Equal("Данная задача уже выполняется", m_fixture.Service.PerformTask(13, null));
			Assert.Null(m_fixture.Service.StopTask(13));
			ServiceFixture.WaitFor(() => m_fixture.EventsOf(13).Any());
			// StopTask cancels the token, so the single logged run ends as Stopped.
			Assert.Equal(TaskResultType.Stopped, m_fixture.EventsOf(13).Single().Result);
		}

		[Fact]
		public void IntervalTaskRunsByItself()
		{
			Assert.True(m_fixture.Service.SaveTaskSchedulerTree(ServiceFixture.TreeOf(ServiceFixture.SqlTask(14, s_sqlite, "select 1", 1))));
			// Interval 1 makes the service run the task on its own; two events show it ran more
			// than once without any PerformTask call.
			ServiceFixture.WaitFor(() => m_fixture.EventsOf(14).Count() >= 2);
		}

		[Fact]
		public void ClientRunsTaskThroughEndpoint()
		{
			var binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue };
			var host = new ServiceHost(m_fixture.Service, new Uri(ConfigurationManager.AppSettings["BaseAddress"]));
			host.AddServiceEndpoint(typeof(ITaskSchedulerService), binding, string.Empty);
			host.Open();
			try
			{
				Assert.Equal("http://localhost:8734/TaskSchedulerServiceTests", m_fixture.Service.Address(host));
				var client = new ChannelFactory<ITaskSchedulerService>(binding, m_fixture.Service.Address(host)).CreateChannel();
				var tree = ServiceFixture.TreeOf(ServiceFixture.SqlTask(15, s_sqlite, "create table if not exists Endpoint (Id integer)"));
				Assert.True(client.SaveTaskSchedulerTree(tree));
				Assert.Null(client.ExecuteMethod("PerformTask", ServiceFixture.Pack(15, null)));
				ServiceFixture.WaitFor(() => ((List<TaskSchedulerEventObject>)ServiceFixture.Unpack(client.ExecuteMethod("GetEventLog", ServiceFixture.Pack()))).Any(eventObject => eventObject.Link == 15));
				var taskNode = (TaskNodeData)ServiceFixture.NodesOf(client.LoadTaskSchedulerTree()).Single(node => node.Link == 15);
				// The run's result is stored back on the task node, so the tree loaded through the
				// client shows Success.
				Assert.Equal(TaskResultType.Success, taskNode.LastResult);
			}
			finally
			{
				host.Close();
			}
		}
	}
}
