using System;
using System.IO;
using System.IO.Ports;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using NLog;
using GeneralEventArg;

namespace HardwareMessageHandlers
{
	/// <summary>
	/// Runs a device's commands one at a time, in the order they were queued, so that exchanges
	/// on its port never interleave.
	/// </summary>
	public class HardwareMessageHandler : IDisposable
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
		private readonly ConcurrentExclusiveSchedulerPair Queue = new ConcurrentExclusiveSchedulerPair();
		private string Name;
		public event EventHandler<GeneralEventArgs>? FatalError;

		public HardwareMessageHandler(string name)
		{
			Name = name;
		}

		/// <summary>
		/// Queues an unstarted task and blocks until it has run. Returns the result of a
		/// Task&lt;object&gt;, or null. A failed task's own exception is rethrown; any but an
		/// IOException raises FatalError first.
		/// </summary>
		public object AddTaskToQueueAndRun(Task task)
		{
			task.Start(Queue.ExclusiveScheduler);
			try
			{
				task.Wait();
			}
			catch(AggregateException exp)
			{
				Exception inner = exp.InnerException;
				if(!(inner is IOException))
				{
					Logger.Error(Name + " fatal error: " + inner.Message);
					FatalError?.Invoke(this, new GeneralEventArgs(inner.Message));
				}
				ExceptionDispatchInfo.Capture(inner).Throw();
			}
			return (task as Task<object>)?.Result;
		}

		/// <summary>
		/// Writes the message as one line and returns the line that comes back. Timeout and
		/// invalid-operation errors pass through to the caller.
		/// </summary>
		public string SendSerialMessageWithLoggingAndGetResponse(SerialPort port, string message, string deviceName, Logger logger)
		{
			logger.Trace(deviceName + " Sent: " + message);
			port.WriteLine(message);
			string response = port.ReadLine();
			logger.Trace(deviceName + " Received: " + response);
			return response;
		}

		public void Dispose()
		{
			Queue.Complete();
		}
	}
}
