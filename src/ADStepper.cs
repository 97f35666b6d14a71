/*
 * Controls a stepper motor drive over a serial port with short text commands, each prefixed by the
 * drive's address. The constructor tries the available ports and baud rates until a drive answers
 * a status query, then reopens that port at 115200 and keeps it open for the object's lifetime.
 * Each public operation wraps a private *Internal method in a Task and hands it to a
 * HardwareMessageHandler, and queries cast the returned object to the expected type. The Internal
 * methods build the command, send it and check that the reply is the address followed by an
 * acknowledgement or a named value. Timeouts, closed-port errors and unexpected replies are
 * reported as IOException, and the handler's FatalError is raised again from this object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using System.Diagnostics;
using System.IO.Ports;
using VCOMHelpers;
using HardwareMessageHandlers;
using GeneralEventArg;

namespace StepperDrivers
{
	//DL0 = Limit switch 1 normally open and XY = EN1, 12, HO0
	//DL1 = Limit switch 1 normally open and XY = EN1, 12, LO0
	//DL2 = Limit switch 1 normally close and XY = EN1, 12, HO0
	//DL3 = Limit switch 1 normally close and XY = EN1, 12, LO0
	//DL4 = Limit switch 2 normally open and XY = EN2, 12, HO0
	//DL5 = Limit switch 2 normally open and XY = EN2, 12, LO0
	//DL6 = Limit switch 2 normally close and XY = EN2, 12, HO0
	//DL7 = Limit switch 2 normally close and XY = EN2, 12, LO0
	//DL8 = If the current position is out of the limit...the position is reset to zero and allow to jog out the limit
	public class ADStepper : IStepperDriver
	{
		/// <summary>
		/// Used for trace output and also passed to the handler's send-and-receive call.
		/// </summary>
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Created only after a drive has been found, so every public method and Dispose rely on a
		/// successful constructor.
		/// </summary>
		private HardwareMessageHandler MessageHandler;
		public event EventHandler<GeneralEventArgs>? FatalError;

		public string ConnectionName { get; private set; }
		private string Address { get; set; }
		private int Type { get; set; }
		/// <summary>
		/// Tried in this order on each port, so a drive already running at 115200 is found on the
		/// first probe.
		/// </summary>
		private int[] BaudRates = new int[] { 115200, 9600 };
		private int DataBits = 8;
		private Parity Parity = System.IO.Ports.Parity.None;    //parity is unclear
		private StopBits StopBits = System.IO.Ports.StopBits.One;
		/// <summary>
		/// Used as the port's NewLine, so WriteLine ends each command with a carriage return and
		/// ReadLine waits for one in the reply.
		/// </summary>
		private string EolChar = "\r";
		/// <summary>
		/// Read timeout in milliseconds; during detection a drive that stays silent this long
		/// counts as absent at that baud rate.
		/// </summary>
		private int Timeout = 750;
		/// <summary>
		/// Stays null until detection succeeds, and is then the single open port that every
		/// Internal method writes to and reads from.
		/// </summary>
		SerialPort Port = null;

		/// <summary>
		/// adr is put in front of every command and is expected at the start of every reply;
		/// connection is an optional port-name suffix to try first.
		/// </summary>
		public ADStepper(string adr, string connection = null)
		{
			List<SerialPort> ports = VCOMHelper.GetAvailPorts();
			//move seleceted port to front so it will be tried first.
			if(connection != null)
			{
				// Each port whose name ends with the suffix is swapped into index 0, so with
				// several matches the last one wins: [A,B,C] with B and C matching becomes [B,A,C]
				// and then [C,A,B]. Suffix matching also means "1" matches both COM1 and COM11.
				for(int i = 0; i < ports.Count; i++)
				{
					if(ports[i].PortName.EndsWith(connection))
					{
						SerialPort temp = ports[i];
						ports[i] = ports[0];
						ports[0] = temp;
					}
				}
			}

			// The serial settings are applied to every candidate before it is opened, and the
			// first port that answers ends the search.
			foreach(SerialPort port in ports)
			{
				port.DataBits = DataBits;
				port.Parity = Parity;
				port.StopBits = StopBits;
				port.NewLine = EolChar;
				port.ReadTimeout = Timeout;
				// The port is opened before the baud loop, so the rate is changed on an open port;
				// on a failed search only this port is closed. A port that can't be opened is passed
				// over.
				try
				{
					port.Open();
				}
				catch(Exception exp) when(exp is UnauthorizedAccessException || exp is IOException)
				{
					continue;
				}
				// Stale bytes are discarded so that the probe reply is not confused with earlier
				// traffic.
				port.DiscardOutBuffer();
				port.DiscardInBuffer();

				foreach(int baud in BaudRates)
				{
					Logger.Trace("Stepper Trying " + port.PortName + ", " + baud.ToString());
					try
					{
						port.BaudRate = baud;
						// The probe is the addressed status query; any reply containing "SC="
						// counts as a found drive.
						port.WriteLine(adr + "SC");
						string response = port.ReadLine();
						Logger.Trace("Detect Response: " + response);
						if(response.Contains("SC="))
						{
							Port = port;
							ConnectionName = port.PortName;
							Address = adr;
							// BR5 is sent with no address prefix and no reply is read. The host
							// then closes the port, reopens it at 115200 and waits 100 ms before
							// sending an unaddressed SC, whose reply is only logged and whose
							// timeout is tolerated.
							port.WriteLine("BR5");
							port.Close();           //for some reason the stepper driver doesn't acknowledge the message
							port.BaudRate = 115200;
							port.Open();
							port.DiscardOutBuffer();
							port.DiscardInBuffer();
							Thread.Sleep(100);
							try
							{
								port.WriteLine("SC");
								response = port.ReadLine();
								Logger.Trace("Detect Response after buad rate change: " + response);
							}
							catch(TimeoutException)
							{
								Logger.Trace("No response after baud rate chagne");
							}
							port.DiscardInBuffer();
							// Leaves the baud loop with the port still open; the check below then
							// leaves the port loop as well.
							break;
						}
					}
					catch(TimeoutException)
					{
						Logger.Trace("No Response");
					}
					catch(Exception)
					{
						// Any failure other than a read timeout closes this port and rethrows, so
						// the constructor fails without trying the remaining ports.
						port.Close();
						throw;
					}
				}
				port.DiscardOutBuffer();
				port.DiscardInBuffer();

				if(Port == null)
				{
					port.Close();
				}
				else
					break;
			}

			if(Port == null)
			{
				// Reached when no port answered at either baud rate; every port opened during the
				// search has been closed again.
				throw new IOException("Couldn't find ADStepper");
			}

			this.MessageHandler = new HardwareMessageHandler("ADStepper");
			// The handler's fatal errors are passed on unchanged, with the handler as the sender.
			MessageHandler.FatalError += (sender, e) => FatalError?.Invoke(sender, e);
		}

		/// <summary>
		/// Each public method follows this pattern: the Internal method runs as a Task through the
		/// shared message handler, and any IOException it throws comes from the Internal method.
		/// </summary>
		public void BeginJog()
		{
			MessageHandler.AddTaskToQueueAndRun(new Task(() => BeginJogInternal()));
		}

		public void DefineLimits(int state)
		{
			MessageHandler.AddTaskToQueueAndRun(new Task(() => DefineLimitsInternal(state)));
		}

		public void EndJog()
		{
			MessageHandler.AddTaskToQueueAndRun(new Task(() => EndJogInternal()));
		}

		public void FeedToSensor(int sensor, bool state)
		{
			MessageHandler.AddTaskToQueueAndRun(new Task(() => FeedToSensorInternal(sensor, state)));
		}

		public double GetAnalog()
		{
			// The Internal result is a double boxed as object, so this cast unboxes it; the bool
			// and BitArray queries below work the same way.
			return (double)(MessageHandler.AddTaskToQueueAndRun(new Task<object>(() => GetAnalogInternal())));
		}

		public double GetPos()
		{
			return (double)(MessageHandler.AddTaskToQueueAndRun(new Task<object>(() => GetPosInternal())));
		}

		public double GetVelocity()
		{
			return (double)(MessageHandler.AddTaskToQueueAndRun(new Task<object>(() => GetVelocityInternal())));
		}

		public void MoveBy(int steps)
		{
			MessageHandler.AddTaskToQueueAndRun(new Task(() => MoveByInternal(steps)));
		}

		public void MoveTo(int steps)
		{
			MessageHandler.AddTaskToQueueAndRun(new Task(() => MoveToInternal(steps)));
		}

		public void SetAccel(double value)
		{
			MessageHandler.AddTaskToQueueAndRun(new Task(() => SetAccelInternal(value)));
		}

		public void SetMaxAccel(double value)
		{
			MessageHandler.AddTaskToQueueAndRun(new Task(() => SetMaxAccelInternal(value)));
		}

		public void SetDecel(double value)
		{
			MessageHandler.AddTaskToQueueAndRun(new Task(() => SetDecelInternal(value)));
		}

		public void SetJogAcc(double value)
		{
			MessageHandler.AddTaskToQueueAndRun(new Task(() => SetJogAccInternal(value)));
		}

		public void SetJogSpeed(double value)
		{
			MessageHandler.AddTaskToQueueAndRun(new Task(() => SetJogSpeedInternal(value)));
		}

		public void ChangeJogSpeed(double value)
		{
			MessageHandler.AddTaskToQueueAndRun(new Task(() => ChangeJogSpeedInternal(value)));
		}

		public void SetMicroStep(int microStep)
		{
			MessageHandler.AddTaskToQueueAndRun(new Task(() => SetMicroStepInternal(microStep)));
		}

		public void SetOutput(bool state, int pin = 0)
		{
			MessageHandler.AddTaskToQueueAndRun(new Task(() => SetOutputInternal(state, pin)));
		}

		public bool GetOutput(int output)
		{
			return (bool)(MessageHandler.AddTaskToQueueAndRun(new Task<object>(() => GetOutputInternal(output))));
		}

		public void SetPos(int postion)
		{
			MessageHandler.AddTaskToQueueAndRun(new Task(() => SetPosInternal(postion)));
		}

		public void SetVelocity(double velocity)
		{
			MessageHandler.AddTaskToQueueAndRun(new Task(() => SetVelocityInternal(velocity)));
		}

		public void SetZero()
		{
			MessageHandler.AddTaskToQueueAndRun(new Task(() => SetZeroInternal()));
		}

		public void SetDistance(int dist)
		{
			MessageHandler.AddTaskToQueueAndRun(new Task(() => SetDistanceInternal(dist)));
		}

		public void SetEnable(int state, int pin)
		{
			MessageHandler.AddTaskToQueueAndRun(new Task(() => SetEnableInternal(state, pin)));
		}

		public void Stop()
		{
			MessageHandler.AddTaskToQueueAndRun(new Task(() => StopInternal()));
		}

		public bool GetInput(int sensor)
		{
			return (bool)(MessageHandler.AddTaskToQueueAndRun(new Task<object>(() => GetInputInternal(sensor))));
		}


		/// <summary>
		/// The port is released before the handler; neither is usable after this call.
		/// </summary>
		public void Dispose()
		{
			if(Port != null)
				Port.Dispose();
			MessageHandler.Dispose();
		}

		public BitArray GetStatus()
		{
			return (BitArray)(MessageHandler.AddTaskToQueueAndRun(new Task<object>(() => GetStatusInternal())));
		}

		/// <summary>
		/// Utility function that looks to see if the stepper is moving or not based off the status bits
		/// </summary>
		/// <exception cref="IOException"></exception>
		public bool GetMovingStatus()
		{
			var status = GetStatus();
			
			// BitArray index 4 is the bit with value 16 in the status number, so a reply of
			// "SC=16" or "SC=17" reports moving and "SC=15" does not.
			return status.Get(4);
		}


		private void BeginJogInternal()
		{
			try
			{
				// Sends address + "CJ"; the drive may acknowledge with either "%" or "*".
				string mesOut = Address + "CJ";

				string retStr = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, mesOut, "ADStepper", Logger);
				if(retStr == Address + "%" || retStr == Address + "*")			//either one is ack
				{
					return;
				}
				else
				{
					throw new IOException("Begin Jog Fail");
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("Begin Jog Fail");
			}
		}

		private void DefineLimitsInternal(int state)
		{
			try
			{
				// The limit mode number is sent as written, so with address "1" and state 2 the
				// command is "1DL2".
				string mesOut = Address + "DL" + state.ToString();

				string retStr = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, mesOut, "ADStepper", Logger);
				if(retStr == Address + "%")
				{
					return;
				}
				else
				{
					throw new IOException("DefineLimits Fail");
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("DefineLimits Fail");
			}
		}

		private void EndJogInternal()
		{
			try
			{
				string mesOut = Address + "SJ";

				string retStr = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, mesOut, "ADStepper", Logger);
				if(retStr == Address + "%")
				{
					return;
				}
				else
				{
					throw new IOException("EndJog Fail");
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("EndJog Fail");
			}
		}

		private void FeedToSensorInternal(int sensor, bool state)
		{
			try
			{
				string onOff;
				if(state)
				{
					onOff = "H";
				}
				else
				{
					onOff = "L";
				}

				// The sensor number is followed by H for true or L for false, so with address "1",
				// sensor 3 and true the command is "1FS3H".
				string mesOut = Address + "FS" + sensor.ToString() + onOff;

				string retStr = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, mesOut, "ADStepper", Logger);
				if(retStr == Address + "%")
				{
					return;
				}
				else
				{
					throw new IOException("FeedToSensor Fail");
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("FeedToSensor Fail");
			}
		}

		private double GetAnalogInternal()
		{

			try
			{
				string mesOut = Address + "IA";

				// Writes and reads the port directly instead of using the handler's logging call,
				// so this exchange is not logged.
				Port.WriteLine(mesOut);
				string retStr = Port.ReadLine();
				string startStr = Address + "IA=";
				if(!retStr.StartsWith(startStr))
				{
					throw new IOException("Get Analog Failed");
				}
				else
				{
					retStr = retStr.Substring(startStr.Length);
					// The value after "IA=" is read as hexadecimal, so "IA=0FFF" gives 4095, which
					// is returned as a double.
					return Convert.ToInt32(retStr, 16);
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("Get Analog Failed");
			}
		}

		private double GetPosInternal()
		{
			try
			{
				double val;
				string mesOut = Address + "IP";
				string retStr;

				retStr = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, mesOut, "ADStepper", Logger);
				string startStr = Address + "IP=";
				if(!retStr.StartsWith(startStr))
				{
					throw new IOException("Get Position Failed");
				}
				else
				{
					retStr = retStr.Substring(startStr.Length);
					// The hex text is read as a 32-bit two's complement value, so "FFFFFFF6" gives
					// -10. Text that is not hex throws FormatException, which is not converted to
					// IOException.
					val = int.Parse(retStr, NumberStyles.HexNumber);
					Logger.Trace($"ADStepper converted value position: {val}");
					return val;
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("Get Position Failed");
			}
		}

		private double GetVelocityInternal()
		{
			try
			{
				string mesOut = Address + "IV";
				string retStr;

				retStr = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, mesOut, "ADStepper", Logger);
				string startStr = Address + "IV=";
				if(!retStr.StartsWith(startStr))
				{
					throw new IOException("Get Velocity Failed");
				}
				else
				{
					retStr = retStr.Substring(startStr.Length);

					// Unlike position, velocity is parsed as a decimal number, with a point as the
					// separator.
					double val = Convert.ToDouble(retStr, CultureInfo.InvariantCulture);
					// Text that is not a number throws FormatException from the conversion above,
					// which is not wrapped.
					Logger.Trace($"ADStepper converted value velocity: {val}");

					return val;
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("Get Velocity Failed");
			}
		}

		private void MoveByInternal(int steps)
		{
			try
			{
				// A relative step count is sent with invariant formatting, so -200 with address
				// "1" becomes "1FL-200"; only "%" is accepted as an acknowledgement.
				string mesOut = Address + "FL" + steps.ToString(CultureInfo.InvariantCulture);

				string retStr = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, mesOut, "ADStepper", Logger);
				if(retStr == Address + "%")
				{
					return;
				}
				else
				{
					throw new IOException("MoveBy Failed");
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("MoveBy Failed");
			}
		}

		private void MoveToInternal(int steps)
		{
			try
			{
				// The target is sent after "FP"; unlike MoveBy, a "*" reply is also accepted.
				string mesOut = Address + "FP" + steps.ToString(CultureInfo.InvariantCulture);

				string retStr = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, mesOut, "ADStepper", Logger);
				if(retStr == Address + "%" || retStr == Address + "*")			//either one acknowledges
				{
					return;
				}
				else
				{
					throw new IOException("MoveTo Failed");
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("MoveTo Failed");
			}
		}

		private void SetAccelInternal(double value)
		{
			try
			{
				// The value is rounded to 4 decimals and formatted with a point as the separator,
				// whatever the current culture.
				string mesOut = Address + "AC" + Math.Round(value, 4).ToString(CultureInfo.InvariantCulture);

				string retStr = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, mesOut, "ADStepper", Logger);
				if(retStr == Address + "%")
				{
					return;
				}
				else
				{
					throw new IOException("SetAccel Failed");
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("SetAccel Failed");
			}
		}

		private void SetMaxAccelInternal(double value)
		{
			try
			{
				// Uses the same 4-decimal rounding and invariant formatting as SetAccel, so
				// 2.00005 is sent as "2" because rounding is to even.
				string mesOut = Address + "AM" + Math.Round(value, 4).ToString(CultureInfo.InvariantCulture);

				string retStr = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, mesOut, "ADStepper", Logger);
				if(retStr == Address + "%")
				{
					return;
				}
				else
				{
					throw new IOException("SetMaxAccel Failed");
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("SetMaxAccel Failed");
			}
		}

		private void SetDecelInternal(double value)
		{
			try
			{
				// For example, with address "1", a value of 12.345678 is sent as "1DE12.3457".
				string mesOut = Address + "DE" + Math.Round(value, 4).ToString(CultureInfo.InvariantCulture);

				string retStr = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, mesOut, "ADStepper", Logger);
				if(retStr == Address + "%")
				{
					return;
				}
				else
				{
					throw new IOException("SetDecel Failed");
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("SetDecel Failed");
			}
		}

		private void SetJogAccInternal(double value)
		{
			try
			{
				string mesOut = Address + "JA" + Math.Round(value, 4).ToString(CultureInfo.InvariantCulture);
				

				string retStr = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, mesOut, "ADStepper", Logger);
				if(retStr == Address + "%")
				{
					return;
				}
				else
				{
					throw new IOException("SetJogAcc Failed.  Response: " + retStr);
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("SetJogAcc Failed");
			}
		}

		private void SetJogSpeedInternal(double value)
		{
			try
			{
				// The jog speed is rounded to 4 decimals; the ChangeJogSpeed command below keeps
				// 5.
				string mesOut = Address + "JS" + Math.Round(value, 4).ToString(CultureInfo.InvariantCulture);

				string retStr = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, mesOut, "ADStepper", Logger);
				if(retStr == Address + "%")
				{
					return;
				}
				else
				{
					throw new IOException("SetJogSpeed Failed.  Response: " + retStr);
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("SetJogSpeed Failed");
			}
		}

		private void ChangeJogSpeedInternal(double value)
		{
			try
			{
				// With 5 decimals 0.123456 is sent as "0.12346". The command and reply bypass the
				// handler's logging call.
				string mesOut = Address + "CS" + Math.Round(value, 5).ToString(CultureInfo.InvariantCulture);

				Port.WriteLine(mesOut);
				string retStr = Port.ReadLine();
				if(retStr == Address + "%")
				{
					return;
				}
				else
				{
					throw new IOException("ChangeJogSpeed Failed");
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("ChangeJogSpeed Failed");
			}
		}

		private void SetMicroStepInternal(int microStep)
		{
			try
			{
				// The microstep value is sent as a plain decimal integer after "EG".
				string mesOut = Address + "EG" + microStep.ToString();

				string retStr = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, mesOut, "ADStepper", Logger);
				if(retStr == Address + "%")
				{
					return;
				}
				else
				{
					throw new IOException("SetMicroStep Failed");
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("SetMicroStep Failed");
			}
		}

		private void SetOutputInternal(bool state, int pin = 0)
		{
			try
			{
				// true becomes "IH1" and false "IL1" after the address, so with address "1" the
				// command is "1IH1".
				string onOff;
				if(state)
				{
					onOff = "H";
				}
				else
				{
					onOff = "L";
				}

				string mesOut = Address + "I" + onOff + "1"; //only implemented for Cont A but including pin # for familiarity

				string retStr = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, mesOut, "ADStepper", Logger);
				if(retStr == Address + "%")
				{
					return;
				}
				else
				{
					throw new IOException("SetOutput Failed");
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("SetOutput Failed");
			}
		}

		private bool GetOutputInternal(int output)
		{
			try
			{
				//only implemented for Cont A but including pin # for familiarity
				//output is always output 1 in cont A, cont D 1 through 4 are implemented but included in ADStepper spec

				string mesOut = Address + "IO";

				string retStr = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, mesOut, "ADStepper", Logger);
				string startStr = Address + "IO=";
				if(!retStr.StartsWith(startStr))
				{
					throw new IOException("Unexpected Response From Stepper Drive. GetOutput()");
				}
				else
				{
					retStr = retStr.Substring(startStr.Length);
					// The reply value is read as decimal, and 0 maps to true and 1 to false. Any
					// other number raises IOException, and non-numeric text throws an unwrapped
					// FormatException.
					int val = int.Parse(retStr);
					Logger.Trace($"ADStepper converted value output: {val}");

					if(val == 0)
						return true;
					else if(val == 1)
						return false;
					else
						throw new IOException("Unexpected Response From Stepper Drive. GetOutput()");
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("GetOutput Failed");
			}
		}

		private void SetPosInternal(int postion)
		{
			try
			{
				// The position is sent as a decimal integer after "SP", so SetZero below sends the
				// same command as SetPos(0).
				string mesOut = Address + "SP" + postion.ToString(CultureInfo.InvariantCulture);

				string retStr = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, mesOut, "ADStepper", Logger);
				if(retStr == Address + "%")
				{
					return;
				}
				else
				{
					throw new IOException("SetPos Fail");
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("SetPos Failed");
			}
		}

		private void SetVelocityInternal(double velocity)
		{
			try
			{
				string mesOut = Address + "VE" + Math.Round(velocity, 4).ToString(CultureInfo.InvariantCulture);

				string retStr = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, mesOut, "ADStepper", Logger);
				if(retStr == Address + "%" || retStr == Address + "*")			//either one acknowledges
				{
					return;
				}
				else
				{
					throw new IOException("SetVelocity Fail.  Response: " + retStr);
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("SetVelocity Failed");
			}
		}

		private void SetZeroInternal()
		{
			try
			{
				string mesOut = Address + "SP0";

				string retStr = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, mesOut, "ADStepper", Logger);
				if(retStr == Address + "%")
				{
					return;
				}
				else
				{
					throw new IOException("SetZero Fail");
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("SetZero Failed");
			}
		}

		private void SetDistanceInternal(int dist)
		{
			try
			{
				// Either "%" or "*" is accepted as an acknowledgement for the distance.
				string mesOut = Address + "DI" + dist.ToString(CultureInfo.InvariantCulture);

				string retStr = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, mesOut, "ADStepper", Logger);
				if(retStr == Address + "%" || retStr == Address + "*")			//either one acknowledges
				{
					return;
				}
				else
				{
					throw new IOException("SetDistance Fail");
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("SetDistance Failed");
			}
		}

		private void SetEnableInternal(int state, int pin)
		{
			try
			{
				// Two commands are sent: first "SI" with the state, then "ME". Each must be
				// acknowledged with "%" or "*", and pin is not part of either command.
				string mesOut = Address + "SI" + state.ToString();

				string retStr = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, mesOut, "ADStepper", Logger);
				if(retStr == Address + "%" || retStr == Address + "*")
				{
					// A 10 ms pause separates the two commands.
					Task.Delay(10).Wait();
					mesOut = Address + "ME";

					retStr = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, mesOut, "ADStepper", Logger);
					if(retStr == Address + "%" || retStr == Address + "*")
					{
						// Any further bytes the drive sent after the second acknowledgement are
						// dropped so that the next command's reply is read cleanly.
						Port.DiscardInBuffer();
						return;
					}
					throw new IOException("Enable Fail");
				}
				else
				{
					throw new IOException("Enable Fail");
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("Enable Failed");
			}
		}

		private void StopInternal()
		{
			try
			{
				// Sends address + "SKD", and only a "%" reply counts as success.
				string mesOut = Address + "SKD";

				string retStr = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, mesOut, "ADStepper", Logger);
				if(retStr == Address + "%")
				{
					return;
				}
				else
				{
					throw new IOException("Stop Fail.  Unexpected response: " + retStr);
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("Stop Failed");
			}
		}

		//this will *probably* only work on Cont A, was implemented for limit switches in Cont A
		//input is always input 1 in Cont A, Cont D 1 through 6 are implemented
		private bool GetInputInternal(int sensor)
		{
			try
			{
				string retStr;
				string statStr = Address + "IS";

				// Uses the port directly, so the exchange is not logged by the handler.
				Port.WriteLine(statStr);
				retStr = Port.ReadLine();
				string startStr = Address + "IS=";
				if(!retStr.StartsWith(startStr))
				{
					throw new IOException("Unexpected response from stepper drive.  GetInput");
				}
				else
				{
					// The index counts from the start of the whole reply, address and "IS="
					// included. With address "1" the reply starts "1IS=", sensor 1 reads character
					// 10 and sensor 2 reads character 9. An index past the end throws
					// ArgumentOutOfRangeException, which is not wrapped.
					retStr = retStr.Substring(11 - sensor, 1);

					if(retStr == "1")
					{
						return true;
					}
					else
					{
						return false;
					}
				}
			}
			catch(Exception exp) when(exp is InvalidOperationException || exp is TimeoutException)
			{
				throw new IOException("GetInput Failed");
			}
		}

		private BitArray GetStatusInternal()
		{
			string retStr = "";
			try
			{
				string mesOut = Address + "SC";

				retStr = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, mesOut, "ADStepper", Logger);
				string startStr = Address + "SC=";
				// The prefix only has to appear somewhere in the reply, not at its start.
				if(!retStr.Contains(startStr))
				{
					throw new IOException("Unexpected response from stepper drive.  GetStatus: " + retStr);
				}
				else
				{
					retStr = retStr.Split('=')[1];
					// The text after the first "=" is parsed as decimal, and BitArray places the
					// least significant bit at index 0, so "SC=9" sets indexes 0 and 3.
					return new BitArray(new int[] { int.Parse(retStr) });
				}
			}
			catch(TimeoutException)
			{
				// A parse failure is also converted to IOException and includes the reply text for
				// diagnosis.
				throw new IOException("GetStatus Failed, Timeout");
			}
			catch(FormatException)
			{
				throw new IOException("GetStatus Failed, Invalid input: " + retStr);
			}
			catch(InvalidOperationException)
			{
				throw new IOException("GetStatus Failed");
			}
		}
	}
}
