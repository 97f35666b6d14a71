// Stand-in for the stepper drive, a device that is not rebuilt: it answers the commands that
// ADStepper sends, from its own state, on the far end of the virtual serial cable that
// stubs/virtual-port.sh lays. Main runs it on the port given as argument until it is stopped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
	public class SimulatedDrive : IDisposable
	{
		public string Address = "1";
		public int Position;
		public bool Jogging;
		public bool OutputHigh;
		/// <summary>
		/// Set by a test: the analog input, answered in hex, and the inputs, input n in bit n.
		/// </summary>
		public long Analog;
		public int Inputs;
		/// <summary>
		/// Set by a test: a drive fault, under which the motor can't be enabled and ME is refused.
		/// </summary>
		public bool Fault;
		/// <summary>
		/// The value of each acknowledged command that stores one, by command: "VE", "JS", "DL" and so on.
		/// </summary>
		public Dictionary<string, string> Values = new Dictionary<string, string>();
		private SerialPort Port;

		public SimulatedDrive(string portName)
		{
			Port = new SerialPort(portName) { NewLine = "\r" };
			Port.Open();
			new Thread(Listen) { IsBackground = true }.Start();
		}

		public static void Main(string[] args)
		{
			SimulatedDrive drive = new SimulatedDrive(args[0]);
			Console.WriteLine("Simulated drive at address " + drive.Address + " on " + args[0]);
			Thread.Sleep(Timeout.Infinite);
		}

		private void Listen()
		{
			try
			{
				while(true)
				{
					string line = Port.ReadLine();
					// A line with no address is the drive's own and is answered with none; a line
					// for another address is left to that drive.
					string prefix = line.StartsWith(Address) ? Address : "";
					if(prefix == "" && !Regex.IsMatch(line, "^[A-Z]"))
						continue;
					Match command = Regex.Match(line.Substring(prefix.Length), "^([A-Z]+)(.*)$");
					string answer = Answer(command.Groups[1].Value, command.Groups[2].Value);
					if(answer != null)
						Port.WriteLine(prefix + answer);
				}
			}
			catch(Exception exp) when(exp is OperationCanceledException || exp is InvalidOperationException || exp is System.IO.IOException)
			{
				// The port was closed.
			}
		}

		private string Answer(string command, string value)
		{
			try
			{
				switch(command)
				{
					case "FP":
					case "SP":
						Position = int.Parse(value);
						return "%";
					case "FL":
						Position += int.Parse(value);
						return "%";
					case "CJ":
						Jogging = true;
						return "%";
					case "SJ":
					case "SKD":
						Jogging = false;
						return "%";
					case "FS":
						if(!Regex.IsMatch(value, "^[0-9]+[HL]$"))
							return "?";
						break;
					case "DL":
						if(int.Parse(value) is < 0 or > 8)
							return "?";
						break;
					case "IH":
					case "IL":
						if(value != "1")
							return "?";
						OutputHigh = command == "IH";
						return "%";
					case "ME":
						if(Fault)
							return "?";
						break;
					case "CS":
						command = "JS";
						goto case "JS";
					case "DI":
					case "SI":
					case "EG":
					case "VE":
					case "AC":
					case "DE":
					case "AM":
					case "JA":
					case "JS":
						double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
						break;
					case "SC":
						return "SC=" + (Jogging ? 16 : 0);
					case "IP":
						return "IP=" + Position.ToString("X8");
					case "IV":
						return "IV=" + (Jogging ? Values.GetValueOrDefault("JS", "0") : "0");
					case "IA":
						return "IA=" + Analog.ToString("X4");
					case "IO":
						return "IO=" + (OutputHigh ? 0 : 1);
					case "IS":
						return "IS=" + Convert.ToString(Inputs, 2).PadLeft(8, '0');
					case "BR":
						return null;
					default:
						return "?";
				}
				Values[command] = value;
				return "%";
			}
			catch(Exception exp) when(exp is FormatException || exp is OverflowException)
			{
				return "?";
			}
		}

		public void Dispose()
		{
			Port.Dispose();
		}
	}
}
