// Stand-in for the platform's Windows-service host: does its part for the service and no more.
using System;
using System.Configuration;
using System.ServiceModel;

namespace Allabex.WCF.TaskSchedulerService.Host
{
	internal static class Program
	{
		private static void Main()
		{
			TaskSchedulerServiceMixin.InitTaskSchedulerService();
			var service = new TaskSchedulerService();
			service.Error += (sender, args) => TaskSchedulerService.WriteErrorToLog(args.Exception.ToString());
			// Giving WCF an object instead of a type makes this one object serve every call. A
			// missing BaseAddress setting makes the Uri constructor throw.
			var host = new ServiceHost(service, new Uri(ConfigurationManager.AppSettings["BaseAddress"]));
			// The empty address puts the endpoint at the base address itself. The raised limit
			// lifts the 65536-byte default, so large tree arrays get through.
			host.AddServiceEndpoint(typeof(ITaskSchedulerService), new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }, string.Empty);
			host.Open();
			service.StartService();
			TaskSchedulerService.WriteInfoToLog("Service address: " + service.Address(host));
			// Blocks until a line is read from the console. After that, the service is stopped
			// before the host closes.
			Console.ReadLine();
			service.StopService();
			host.Close();
		}
	}
}
