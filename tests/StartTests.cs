/*
 * Checks service start-up and access rules on the shared fixture instance. The restart test saves
 * a task and stops the service. It then writes an older version, 1.9, into the taskscheduler
 * version file and starts the service again. It expects the file rewritten to 2.0, the saved task
 * reloaded and the version written to the service log. The authorization test switches
 * UseAuthorization on the live configuration section and compares logins with the password hash.
 */
using System;
using System.IO;
using System.Linq;
using Allabex.Core;
using Allabex.Core.Configuration;
using Allabex.Core.DomainObjects.Adapters.TaskScheduler;
using Allabex.Core.Serialization;
using Allabex.Core.Tasks;
using Allabex.WCF.TaskSchedulerService.Configuration;
using Xunit;

namespace Allabex.WCF.TaskSchedulerService.Tests
{
	[Collection("Service")]
	public class StartTests
	{
		private readonly ServiceFixture m_fixture;

		public StartTests(ServiceFixture fixture)
		{
			m_fixture = fixture;
		}

		[Fact]
		public void RestartReplacesOlderVersionAndLoadsSavedTasks()
		{
			var versionFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "taskscheduler", "version");
			Assert.True(m_fixture.Service.SaveTaskSchedulerTree(ServiceFixture.TreeOf(new TaskNodeData { Link = 7, TaskID = "WaitForStop" })));
			m_fixture.Service.StopService();
			Assert.False(ApplicationState.IsRunning);
			Assert.Empty(TaskScheduler.Instance.TaskTree.Nodes);
			Serializer.SerializeToFile(new VersionData { Major = 1, Minor = 9 }, versionFile);

			m_fixture.Service.StartService();
			ServiceFixture.WaitFor(() => ApplicationState.IsRunning);

			Assert.Equal(new VersionData { Major = 2, Minor = 0 }, Serializer.DeserializeFromFile<VersionData>(versionFile));
			Assert.Contains(TaskScheduler.Instance.TaskTree.Nodes, node => node.Data.Link == 7);
			// FileShare.ReadWrite lets this read succeed while another handle has the log open for
			// writing.
			using (var log = new StreamReader(new FileStream(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "service.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
			{
				Assert.Contains("Service version: 2.0", log.ReadToEnd());
			}
		}

		[Fact]
		public void RemoteAccessNeedsLoginAndPasswordHash()
		{
			var section = (TaskSchedulerConfigSection)CustomSettings.Config;
			Assert.False(m_fixture.Service.CheckRemoteAuthorization());
			section.UseAuthorization = true;
			Assert.True(m_fixture.Service.CheckRemoteAuthorization());
			section.UseAuthorization = false;

			Assert.True(m_fixture.Service.CheckRemoteAccess("Admin", ServiceFixture.SECRET_HASH));
			// This call changes both the login's case and the hash, so it only shows that this
			// pair is rejected.
			Assert.False(m_fixture.Service.CheckRemoteAccess("admin", ServiceFixture.SECRET_HASH.Replace('F', 'G')));
		}

		[Fact]
		public void ServiceVersionIsTwoZero()
		{
			Assert.Equal(new VersionData { Major = 2, Minor = 0 }, m_fixture.Execute("GetServiceVersion"));
		}
	}
}
