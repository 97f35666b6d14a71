using System;
using StepperDrivers;

namespace Example
{
	/// <summary>
	/// Finds the drive at the address given (default 1), trying first the port whose name ends
	/// with the second argument, and runs a few of its commands.
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			IStepperDriver stepper = new ADStepper(args.Length > 0 ? args[0] : "1", args.Length > 1 ? args[1] : null);
			Console.WriteLine("Drive found on " + stepper.ConnectionName);
			stepper.SetVelocity(2.5);
			stepper.SetAccel(10);
			stepper.SetDecel(10);
			stepper.MoveTo(2000);
			stepper.MoveBy(-500);
			Console.WriteLine("Position after MoveTo(2000) and MoveBy(-500): " + stepper.GetPos());
			stepper.BeginJog();
			stepper.ChangeJogSpeed(1.5);
			Console.WriteLine("Moving while jogging: " + stepper.GetMovingStatus() + ", velocity " + stepper.GetVelocity());
			stepper.EndJog();
			Console.WriteLine("Moving after EndJog: " + stepper.GetMovingStatus());
			stepper.SetOutput(true);
			Console.WriteLine("Output 1 after SetOutput(true): " + stepper.GetOutput(1));
			stepper.Dispose();
		}
	}
}
