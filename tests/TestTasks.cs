/*
 * Declares two attributed task methods in this test assembly: WaitForStop blocks until it is
 * cancelled or 30 seconds pass, and ClientOnly, marked SupportService = false, must not appear
 * among the service's scheduled tasks.
 */
using System;
using System.Threading;
using Allabex.Core.Tasks;

namespace Allabex.WCF.TaskSchedulerService.Tests
{
	/// <summary>
	/// Tasks that the service's RegisterTasks finds in this assembly.
	/// </summary>
	public static class TestTasks
	{
		[TaskScheduler(ID = "WaitForStop"), Task(IsReentrant = false)]
		public static void WaitForStop(object settings, CancellationToken cancellationToken)
		{
			cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(30));
		}

		[TaskScheduler(ID = "ClientOnly", SupportService = false)]
		public static void ClientOnly(object settings, CancellationToken cancellationToken)
		{
		}
	}
}
