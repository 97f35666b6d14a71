/*
 * Defines the operations a stepper drive offers callers: motion in steps, position, speed and
 * acceleration settings, jogging, limits, digital and analog I/O, status and a fatal-error event.
 */
using System;
using GeneralEventArg;

namespace StepperDrivers
{
	public interface IStepperDriver
	{
		event EventHandler<GeneralEventArgs>? FatalError;
		string ConnectionName { get; }
		void MoveTo(int steps);
		void MoveBy(int steps);
		void SetZero();
		void SetPos(int postion);
		double GetPos();
		void SetMicroStep(int microStep);
		double GetVelocity();
		void SetVelocity(double velocity);
		void SetAccel(double value);
		void SetMaxAccel(double value);
		void SetDecel(double value);
		double GetAnalog();
		void ChangeJogSpeed(double value);
		void SetJogAcc(double value);
		void SetJogSpeed(double value);
		void Stop();
		void BeginJog();
		void EndJog();
		void DefineLimits(int state);
		void FeedToSensor(int sensor, bool state);
		void SetOutput(bool state, int output = 0);
		bool GetOutput(int output);
		void SetDistance(int distance);
		/// <summary>
		/// The default pin of 0 applies only when SetEnable is called through this interface,
		/// because the implementing method declares no default.
		/// </summary>
		void SetEnable(int state, int pin = 0);
		bool GetInput(int input);
		bool GetMovingStatus();
		void Dispose();
	}
}
