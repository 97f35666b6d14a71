using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using GeneralEventArg;
using StepperDrivers;
using Stubs;
using Xunit;

namespace StepperDrivers.Tests
{
	/// <summary>
	/// Each test finds the simulated drive, which listens on the far end of the cable that
	/// stubs/virtual-port.sh lays, as a caller would. All run one at a time on the one port.
	/// </summary>
	public class ADStepperTests : IDisposable
	{
		private readonly SimulatedDrive Drive = new SimulatedDrive(Environment.GetEnvironmentVariable("DRIVE_PORT"));
		private readonly IStepperDriver Stepper;

		public ADStepperTests()
		{
			Stepper = new ADStepper("1");
		}

		public void Dispose()
		{
			Stepper.Dispose();
			Drive.Dispose();
		}

		[Fact]
		public void ConnectFindsTheDriveAtItsAddressOnly()
		{
			Assert.Equal("/dev/ttyUSB90", Stepper.ConnectionName);
			Stepper.Dispose();
			// A listed port that can't be opened, here one that is no serial port, is passed over
			// when it is tried first. The system lists the ports that stubs/virtual-port.sh lays.
			Directory.CreateDirectory("/sys/class/tty/ttyUSB89/device/tty");
			File.CreateSymbolicLink("/dev/ttyUSB89", "/dev/null");
			try
			{
				IStepperDriver found = new ADStepper("1", "USB89");
				Assert.Equal("/dev/ttyUSB90", found.ConnectionName);
				found.Dispose();
			}
			finally
			{
				File.Delete("/dev/ttyUSB89");
				Directory.Delete("/sys/class/tty/ttyUSB89", true);
			}
			IOException exp = Assert.Throws<IOException>(() => new ADStepper("2"));
			Assert.Equal("Couldn't find ADStepper", exp.Message);
		}

		[Fact]
		public void MovesAndPositionReadBack()
		{
			// This culture writes a negative number with a minus sign that the drive doesn't read.
			CultureInfo.CurrentCulture = new CultureInfo("sv-SE");
			Stepper.MoveTo(100);
			Stepper.MoveBy(-30);
			Assert.Equal(70, Stepper.GetPos());
			Stepper.SetPos(-1);
			Assert.Equal("FFFFFFFF", Drive.Position.ToString("X8"));
			Assert.Equal(-1, Stepper.GetPos());
			Stepper.SetZero();
			Assert.Equal(0, Stepper.GetPos());
		}

		[Fact]
		public void MotionSettingsReachTheDrive()
		{
			// This culture writes and reads a comma as the decimal separator.
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			Stepper.SetVelocity(2.5);
			Stepper.SetAccel(12.34567);
			Stepper.SetDecel(8);
			Stepper.SetMaxAccel(30);
			Stepper.SetMicroStep(20000);
			Stepper.SetDistance(-400);
			Assert.Equal("2.5", Drive.Values["VE"]);
			Assert.Equal("12.3457", Drive.Values["AC"]);
			Assert.Equal("8", Drive.Values["DE"]);
			Assert.Equal("30", Drive.Values["AM"]);
			Assert.Equal("20000", Drive.Values["EG"]);
			Assert.Equal("-400", Drive.Values["DI"]);
		}

		[Fact]
		public void JogStartsChangesSpeedAndEnds()
		{
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			Stepper.SetJogSpeed(5);
			Stepper.SetJogAcc(20);
			Assert.Equal("20", Drive.Values["JA"]);
			Stepper.BeginJog();
			Assert.True(Stepper.GetMovingStatus());
			Assert.Equal(5, Stepper.GetVelocity());
			Stepper.ChangeJogSpeed(7.5);
			Assert.Equal(7.5, Stepper.GetVelocity());
			Stepper.EndJog();
			Assert.False(Stepper.GetMovingStatus());
			Assert.Equal(0, Stepper.GetVelocity());
			Stepper.BeginJog();
			Stepper.Stop();
			Assert.False(Stepper.GetMovingStatus());
		}

		[Fact]
		public void InputsOutputsAndAnalog()
		{
			Stepper.SetOutput(true);
			Assert.True(Drive.OutputHigh);
			Assert.True(Stepper.GetOutput(1));
			Stepper.SetOutput(false);
			Assert.False(Stepper.GetOutput(1));
			Drive.Inputs = 1 << 3;
			Assert.True(Stepper.GetInput(3));
			Assert.False(Stepper.GetInput(2));
			Drive.Analog = 0x1FF;
			Assert.Equal(511, Stepper.GetAnalog());
			Stepper.DefineLimits(3);
			Stepper.FeedToSensor(3, true);
			Stepper.SetEnable(1);
			Assert.Equal("3", Drive.Values["DL"]);
			Assert.Equal("3H", Drive.Values["FS"]);
			Assert.Equal("1", Drive.Values["SI"]);
			Assert.True(Drive.Values.ContainsKey("ME"));
			Drive.Fault = true;
			Assert.Equal("Enable Fail", Assert.Throws<IOException>(() => Stepper.SetEnable(1)).Message);
		}

		[Fact]
		public async Task FailuresReachTheCaller()
		{
			IOException refused = Assert.Throws<IOException>(() => Stepper.DefineLimits(9));
			Assert.Equal("DefineLimits Fail", refused.Message);

			// A reply that does not fit an int is not wrapped: it raises FatalError and still
			// reaches the caller.
			GeneralEventArgs fatal = null;
			Stepper.FatalError += (sender, e) => fatal = e;
			Drive.Analog = 1L << 32;
			OverflowException exp = Assert.Throws<OverflowException>(() => Stepper.GetAnalog());
			Assert.Equal(exp.Message, fatal.Message);

			// Commands from several threads at once are queued, so each reads its own reply.
			Task[] threads = new Task[8];
			for(int i = 0; i < threads.Length; i++)
			{
				threads[i] = Task.Factory.StartNew(() =>
				{
					for(int j = 0; j < 5; j++)
					{
						Stepper.MoveBy(1);
						Stepper.GetPos();
					}
				}, TaskCreationOptions.LongRunning);
			}
			await Task.WhenAll(threads);
			Assert.Equal(40, Stepper.GetPos());
		}
	}
}
