using System;

namespace GeneralEventArg
{
	/// <summary>
	/// The argument of a FatalError event: the message of the error that was raised.
	/// </summary>
	public class GeneralEventArgs : EventArgs
	{
		public string Message { get; }

		public GeneralEventArgs(string message)
		{
			Message = message;
		}
	}
}
