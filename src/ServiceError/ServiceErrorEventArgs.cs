/*
 * Event data for a service error: the exception plus a timestamp stored as DateTime ticks.
 */
using System;

namespace Allabex.WCF.TaskSchedulerService.ServiceError
{
	[Serializable]
	public class ServiceErrorEventArgs : EventArgs
	{
		/// <summary>
		/// Stamps the current local time, so the one-argument constructor records when the args
		/// were created.
		/// </summary>
		private ServiceErrorEventArgs()
		{
			Time = DateTime.Now.Ticks;
		}

		public ServiceErrorEventArgs(Exception ex) : this()
		{
			Exception = ex;
		}

		public ServiceErrorEventArgs(Exception ex, DateTime time) : this()
		{
			Exception = ex;
			// Replaces the stamp set by the chained private constructor with the caller's time.
			Time = time.Ticks;
		}

		public Exception Exception { get; set; }
		public long Time { get; set; }

		public override string ToString()
		{
			// Rebuilds a DateTime from the stored ticks, and a null exception yields an empty
			// message part.
			return $"{new DateTime(Time)} {(Exception == null ? "" : Exception.Message)}";
		}
	}
}
