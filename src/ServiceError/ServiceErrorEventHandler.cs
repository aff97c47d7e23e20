/*
 * Delegate signature for handlers that receive service error event data.
 */
namespace Allabex.WCF.TaskSchedulerService.ServiceError
{
	public delegate void ServiceErrorEventHandler(object sender, ServiceErrorEventArgs args);
}
