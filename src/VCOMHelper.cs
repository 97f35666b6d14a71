using System.Collections.Generic;
using System.IO.Ports;

namespace VCOMHelpers
{
	public static class VCOMHelper
	{
		/// <summary>
		/// A new, unopened port for each serial port that the system lists.
		/// </summary>
		public static List<SerialPort> GetAvailPorts()
		{
			List<SerialPort> ports = new List<SerialPort>();
			foreach(string name in SerialPort.GetPortNames())
			{
				ports.Add(new SerialPort(name));
			}
			return ports;
		}
	}
}
