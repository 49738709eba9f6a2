/*
 * Holds a ushort level and moves it in steps, either between Min and Max while a raise or lower
 * press is held, or toward a set target on a timer. All state sits under one lock. A counter
 * bumped on each cancel lets stale timer callbacks see they are out of date and return. Each
 * change bumps a generation counter, and queueNotify raises onAnalog outside the lock, one thread
 * at a time, so listeners may see only the latest value. It also converts between 0–100 percent
 * and the 0–65535 range.
 */
namespace SOLNOTEC.Support
{
	using System;
	using System.Threading;
	using System.Timers;

	using Timer = System.Timers.Timer;

	public class SOLNOTECAnalog : IDisposable
	{
		public event SOLNOTECAnalogChanged onAnalog;
		public Action<string, Exception> onException;

		#region CrestronValues

		public const ushort Crestron0Percent = 0;
		/// <summary>
		/// One percent step, so ToCrestron(99) gives 99 × 658 = 65142.
		/// </summary>
		public const ushort Crestron1Percent = 658;
		public const ushort Crestron99Percent = 65142;
		public const ushort Crestron100Percent = 65535;

		#endregion

		#region NonCaching

		/// <summary>
		/// Encapsulates our Analog class in a transferable object into our system
		/// </summary>
		public SOLNOTECAnalog()
		{
			// Default range is 0 to 100. A press ramp waits 250 ms before its second step, then
			// steps every 100 ms.
			Min = 0;
			Max = 100;
			incrementTimer = 100;
			startTimer = 250;
		}

		#endregion // NonCaching

		public ushort Min { get; set; }
		public ushort Max { get; set; }
		public ushort incrementTimer { get; set; }
		public ushort startTimer { get; set; }

		public ushort uShortValue
		{
			get { lock (_sync) return _uShortValue; }
			set { lock (_sync) _uShortValue = value; }
		}

		public override string ToString()
		{
			return string.Format("{0}({1})", base.ToString(), uShortValue);
		}

		#region Control

		/// <summary>
		/// Pressing starts a ramp up; releasing cancels any ramp.
		/// </summary>
		public void Raise(bool press)
		{
			if (press)
				ramp(true);
			else
				Stop();
		}

		public void Lower(bool press)
		{
			if (press)
				ramp(false);
			else
				Stop();
		}

		/// <summary>
		///     Sets the value and notifies listeners
		/// </summary>
		public void updateAnalog(ushort analog)
		{
			// The value changes under the lock, but notification runs after the lock is released.
			lock (_sync)
				set(analog);
			queueNotify();
		}

		/// <summary>
		///     Cancels and existing ramps
		/// </summary>
		public void Stop()
		{
			lock (_sync)
				cancel();
		}

		public void Dispose()
		{
			Stop();
		}

		/// <summary> Cancels and existing ramps, then ramps to the target value. </summary>
		public void Ramp(ushort target)
		{
			bool reached = false;
			lock (_sync)
			{
				cancel();
				ushort uShortValue = _uShortValue;
				// An equal target still bumps the generation, so listeners are notified once.
				if (target == uShortValue)
				{
					set(target);
					reached = true;
				}
				else
				{
					// Spreads the move over about 2000 ms: 0 to 10 gives 200 ms per one-unit step.
					double interval = RampDuration / Math.Abs(target - uShortValue);
					int increment = 1;

					// don't want to update more frequent than max rate
					if (interval < MaxAnalogRate)
					{
						// Faster than 150 ms, the step grows instead: 0 to 40 gives an interval of
						// 50, so the step becomes Math.Round(3) + 1 = 4 every 150 ms.
						increment = (int)Math.Round(MaxAnalogRate / interval) + 1;
						interval = MaxAnalogRate;
					}

					bool goUp = target > uShortValue;
					int myCancelCount = _cancelCount;
					_timer = new Timer(interval) { AutoReset = true };
					_timer.Elapsed += (s, e) =>
					{
						lock (_sync)
						{
							if (myCancelCount != _cancelCount)
								return;

							int current = _uShortValue;
							if (goUp)
								current += increment;
							else
								current -= increment;
							// The last step may overshoot, so the value is set to target exactly
							// and the timer is removed.
							if (goUp && current >= target || !goUp && current <= target)
							{
								set(target);
								_timer.Stop();
								_timer.Dispose();
								_timer = null;
							}
							else
								set((ushort)current);
						}

						queueNotify();
					};
					_timer.Start();
				}
			}

			if (reached)
				queueNotify();
		}
		#endregion // Control

		#region Helpers

		/// <summary> Analog report frequency. </summary>
		private const double RampDuration = 2000.0;
		private const double MaxAnalogRate = 150.0;

		/// <summary> Converts a 0-100% into a value from 0-65535. </summary>
		public static ushort ToCrestron(int percentage)
		{
			// Values at or below 0 give 0, and at or above 100 give 65535; 50 gives 32900.
			if (percentage <= 0)
				return Crestron0Percent;
			if (percentage >= 100)
				return Crestron100Percent;
			return (ushort)(percentage * Crestron1Percent);
		}

		/// <summary> Converts a short 0-65535 (i.e 0-100%) into an int 0-100%. </summary>
		public static ushort FromCrestron(ushort percentage)
		{
			// 65535 maps directly to 100; other values round to nearest, so 32900 gives 50.
			if (percentage == Crestron100Percent)
				return 100;
			return (ushort)(percentage / 658f + 0.5f);
		}

		/// <summary>
		///     Scales a short
		/// </summary>
		/// <param name="value">Input value</param>
		/// <param name="inLow">Input Low</param>
		/// <param name="inHigh">Input High</param>
		/// <param name="outLow">Output Low</param>
		/// <param name="outHigh">Input High</param>
		/// <returns>Scaled Out put</returns>
		public static short Scale(short value, short inLow, short inHigh, short outLow, short outHigh)
		{
			// An empty input range returns outLow instead of dividing by zero. Example: 5 in 0–10
			// scaled to 0–100 gives 50.
			if (inHigh == inLow)
				return outLow;
			return (short)((value - (float)inLow) / (inHigh - (float)inLow) * (outHigh - outLow) + outLow);
		}

		/// <summary> Increments a crestron analogue value by 1% </summary>
		public ushort IncrementCrestron(ushort percentage)
		{
			// Moves by one unit, never above Max.
			if (percentage < Max)
				++percentage;
			return percentage;
		}

		/// <summary> Decrements a crestron analogue value by 1% </summary>
		public ushort DecrementCrestron(ushort percentage)
		{
			if (percentage > Min)
				--percentage;
			return percentage;
		}

		// this begins the increment/decrement of the value.
		private void ramp(bool increase)
		{
			lock (_sync)
			{
				cancel();
				// The first step is taken at once; the timer starts only if the limit isn't
				// reached.
				if (rampStep(increase))
				{
					int myCancelCount = _cancelCount;
					// Single-shot timer, restarted each step: the first delay is startTimer, later
					// ones incrementTimer, each at least 1 ms.
					_timer = new Timer(Math.Max((int)startTimer, 1)) { AutoReset = false };
					_timer.Elapsed += (s, e) =>
						{
							lock (_sync)
							{
								if (myCancelCount != _cancelCount)
									return;
								if (rampStep(increase))
								{
									_timer.Interval = Math.Max((int)incrementTimer, 1);
									_timer.Start();
								}
							}

							queueNotify();
						}
					;
					_timer.Start();
				}
			}

			queueNotify();
		}

		/// <summary> Increments/decrements the value. </summary>
		/// <returns> True if should continue ramping. </returns>
		private bool rampStep(bool increase)
		{
			ushort newShort = _uShortValue;

			if (increase)
				newShort = newShort < Max ? (ushort)(newShort + 1) : Max;
			else
				newShort = newShort > Min ? (ushort)(newShort - 1) : Min;

			set(newShort);
			// True while the limit has not been reached.
			return increase ? newShort < Max : newShort > Min;
		}

		private void set(ushort value)
		{
			_uShortValue = value;
			// Each set bumps the generation, even to the same value, so queueNotify will report
			// it.
			_valueGen++;
		}

		/// <summary>Cancels any current tasks without notifying</summary>
		private void cancel()
		{
			unchecked
			{
				// Wraparound is allowed; callbacks only compare for equality with the value they
				// captured.
				++_cancelCount;
			}

			if (_timer == null)
				return;
			_timer.Stop();
			_timer.Dispose();
			_timer = null;
		}

		/// <summary>Raises onAnalog for pending changes; never call while holding _sync</summary>
		private void queueNotify()
		{
			while(true)
			{
				// Only one thread delivers notifications; others return at once and leave their
				// change for the active notifier.
				if(Interlocked.CompareExchange(ref _notifying, 1, 0) != 0)
					return;
				try
				{
					while (true)
					{
						ushort value;
						lock (_sync)
						{
							// Reports the newest value only; intermediate values since the last
							// report are skipped.
							if (_valueGen == _lastNotifyDone)
								break;
							_lastNotifyDone = _valueGen;
							value = _uShortValue;
						}

						try
						{
							onAnalog?.Invoke(value);
						}
						catch (Exception ex)
						{
							// A listener exception is reported and the loop continues.
							onException?.Invoke("SOLNOTECAnalog:send", ex);
						}
					}
				}
				finally
				{
					Volatile.Write(ref _notifying, 0);
				}

				// After clearing the flag, checks again for a change made by a thread that
				// returned while the flag was set.
				lock (_sync)
				{
					if (_valueGen == _lastNotifyDone)
						break;
					// otherwise we were blocked and need to check again.
				}
			}
		}
		#endregion // Helpers

		#region Fields

		/// <summary> Timer for Ramp(). </summary>
		private Timer _timer;

		/// <summary> Timer cancellation support. </summary> 
		private int _cancelCount;
		/// <summary>
		/// Bumped on every value change; compared with _lastNotifyDone to see whether a report is
		/// due.
		/// </summary>
		private int _valueGen;
		private int _lastNotifyDone;
		/// <summary>
		/// Set to 1 while a thread is delivering notifications.
		/// </summary>
		private int _notifying;
		// only ever touch while holding _sync
		private ushort _uShortValue;
		private readonly object _sync = new object();

		#endregion // Fields
	}
}
