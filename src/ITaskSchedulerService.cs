/*
 * Declares the WCF operations that the host publishes at its endpoint. The task tree travels as a
 * byte array in both directions. Each overload that takes a login and password gets its own
 * operation name, because WCF cannot publish two operations under one name in a contract.
 */
using System.ServiceModel;

namespace Allabex.WCF.TaskSchedulerService
{
	/// <summary>
	/// Контракт сервиса планировщика задач; остальные методы вызываются через ExecuteMethod.
	/// </summary>
	[ServiceContract(Name = "TaskSchedulerService", Namespace = "http://www.vendor.example/schemas/core")]
	public interface ITaskSchedulerService
	{
		[OperationContract]
		byte[] LoadTaskSchedulerTree();

		[OperationContract(Name = "LoadTaskSchedulerTreeWithAccount")]
		byte[] LoadTaskSchedulerTree(string login, string password);

		[OperationContract]
		bool SaveTaskSchedulerTree(byte[] tree);

		[OperationContract(Name = "SaveTaskSchedulerTreeWithAccount")]
		bool SaveTaskSchedulerTree(byte[] tree, string login, string password);

		[OperationContract]
		byte[] ExecuteMethod(string methodName, byte[] methodParams);
	}
}
