/*
 * Tracks an analog level, such as a volume, within MinLevel to MaxLevel. Each commanded change
 * goes to onOutputLevelChange, and the value to display goes through onFeedbackLevelChange.
 * Percent (0–100) and analog (0–65535) inputs are mapped onto that range linearly or
 * logarithmically through Maths, and the reverse mapping gives PercentLevel and AnalogLevel. When
 * FeedbackExpected is set, each commanded level opens a throttle window on levelUpdateTimer.
 * During that window Level reads the commanded value and reports from UpdateLevelToActualValue are
 * held back, and the last held report is applied when the timer fires. A second, repeating timer
 * drives RampUp and RampDown in Step increments until StopRamp is called or a range limit is hit.
 */
using System;
using Janus.Debug;
using Janus.Utils;
using Janus.Timer;

namespace Janus.Components
{
    public delegate void LevelCallback(float value);
    /// <summary>
    /// Used to handle a analog levels such as volume with rampping etc
    /// </summary>
    public class LevelHandler : IDisposable
    {
        /// <summary>
        /// Refresh period in ms of UpdateTimer is restarted if volume levels keep changing - Default: 2 seconds
        /// </summary>
        public int LevelUpdateThrottleTime = 2000;

        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(LevelHandler).FullName);

        private const ushort MINIMUM_ANALOG_VALUE = 0;
        private const ushort MAXIMUM_ANALOG_VALUE = 65535;
        private const int PERCENTAGE_MINIMUM_VALUE = 0;
        private const int PERCENTAGE_MAXIMUM_VALUE = 100;

        /// <summary>
        /// Amount added or subtracted by StepUp and StepDown and by each ramp tick; RampDown uses
        /// its negative.
        /// </summary>
        public int Step = 1;
        /// <summary>
        /// Passed as both arguments of CreateTimerWithRepeat whenever a ramp starts.
        /// </summary>
        public int RampRate = 200;
        public float MaxLevel = 100;
        public float MinLevel = 0;
        /// <summary>
        /// When true, setting Level opens the throttle window instead of committing to _level; when
        /// false, the new value is committed to _level at once.
        /// </summary>
        public bool FeedbackExpected = true;
        /// <summary>
        /// Left unset, this is LINEAR, the enum's zero value.
        /// </summary>
        public ScaleType Scale;
        /// <summary>
        /// Must be assigned before Level can change, because the Level setter only logs an error
        /// while this is null.
        /// </summary>
        public LevelCallback onOutputLevelChange { get; set; }

        public LevelCallback onFeedbackLevelChange { get; set; }

        public float SetPercentLevel
        {
            set
            {
                if (Scale == ScaleType.LOGARITHMIC)
                {
                    // A zero input is raised to one before the logarithmic conversion, so 0% is
                    // converted as 1%.
                    if (value == 0) { value = value + 1; }
                    // The short cast drops any fraction before the value reaches Level, so a
                    // result of -20.7 becomes -20.
                    Level = (short)Maths.ConvertToLogarithmicDecibelScale(value, PERCENTAGE_MINIMUM_VALUE, PERCENTAGE_MAXIMUM_VALUE, MinLevel, MaxLevel);
                }
                else { Level = (short)Maths.Scale(value, PERCENTAGE_MINIMUM_VALUE, PERCENTAGE_MAXIMUM_VALUE, MinLevel, MaxLevel); }
            }
        }
        public float SetAnalogLevel
        {
            set
            {
                if (Scale == ScaleType.LOGARITHMIC)
                {
                    // Same zero-to-one bump as SetPercentLevel, here on the 0–65535 analog scale.
                    if (value == 0) { value = value + 1; }
                    DBG.v(string.Format("SetLogarithmic {0} minval{1} maxval{2}, minlevel{3}, maxLevel{4}", value, MINIMUM_ANALOG_VALUE, MAXIMUM_ANALOG_VALUE, MinLevel, MaxLevel));
                    Level = (short)Maths.ConvertToLogarithmicDecibelScale(value, MINIMUM_ANALOG_VALUE, MAXIMUM_ANALOG_VALUE, MinLevel, MaxLevel);
                    DBG.v("logarithmic level: " + Level.ToString());
                }
                else
                {
                    DBG.v(string.Format("SetStandard {0} minval{1} maxval{2}, minlevel{3}, maxLevel{4}", value, MINIMUM_ANALOG_VALUE, MAXIMUM_ANALOG_VALUE, MinLevel, MaxLevel));
                    Level = (short)Maths.Scale(value, MINIMUM_ANALOG_VALUE, MAXIMUM_ANALOG_VALUE, MinLevel, MaxLevel);
                    DBG.v("standard level: " + Level.ToString());
                }
            }
        }

        /// <summary>
        /// Sets the level and sends the value to the output level delegate
        /// </summary>
        public float Level
        {
            get {
                // While a throttle window is open, the last commanded value is returned, so
                // StepUp, StepDown and ramp ticks build on it rather than on the older
                // device-reported _level.
                if(UpdateTimeRunning)
                {
                    return _levelTemp;
                }
                return _level; 
            }
            set
            {
                float newLevel;
                // Out-of-range input is clamped, never rejected: with MinLevel 0 and MaxLevel 100,
                // 120 becomes 100 and -5 becomes 0.
                _checkLevel(value, out newLevel);

                if (onOutputLevelChange != null)
                {
                    _levelTemp = newLevel;                    

                    if (FeedbackExpected)
                    {
                        // Each set calls Start with LevelUpdateThrottleTime again, so the window
                        // stays open while changes keep arriving.
                        UpdateTimeRunning = true;
                        levelUpdateTimer.Start(LevelUpdateThrottleTime);
                    }
                    else { _level = newLevel; }

                    // Output is sent first, then feedback echoes the commanded value at once so a
                    // display follows the change before the device reports back.
                    onOutputLevelChange(newLevel);

                    if (onFeedbackLevelChange != null)
                    {
                        onFeedbackLevelChange(newLevel);
                    }
                }
                else
                {
                    // The requested value is dropped here; neither _level nor _levelTemp changes.
                    DBG.e("LevelControl Set onOutputLevelChange Delegate");
                }
            }
        }

        /// <summary>
        /// Sets both stored values directly with no clamping, no callbacks and no timer change; an
        /// open window can still overwrite _level with a held report when it closes.
        /// </summary>
        public float ForceLevel
        {
            set
            {
                _level = value;
                _levelTemp = value;
            }
        }

        /// <summary>
        /// Gets the percentage level
        /// </summary>
        public int PercentLevel
        {
            get
            {
                if (Scale == ScaleType.LOGARITHMIC)
                {
                    // Reads Level, so during a throttle window this reflects the commanded value;
                    // the int cast truncates toward zero.
                    return (int)Maths.ConvertFromLogarithmicDecibelScale(Level, PERCENTAGE_MINIMUM_VALUE,
                        PERCENTAGE_MAXIMUM_VALUE, MinLevel, MaxLevel);
                }
                else
                {
                    return (int)Maths.Scale(Level, MinLevel, MaxLevel, PERCENTAGE_MINIMUM_VALUE, PERCENTAGE_MAXIMUM_VALUE);
                }
            }
        }
        /// <summary>
        /// Gets the fader level
        /// </summary>
        public int AnalogLevel
        {
            get {
                if (Scale == ScaleType.LOGARITHMIC)
                {
                    DBG.v(string.Format("ConvertFromLogarithmicDecibelScale {0} minlevel{1} maxlevel{2}, minval{3}, maxval{4}", Level, MinLevel, MaxLevel, MINIMUM_ANALOG_VALUE, MAXIMUM_ANALOG_VALUE));
                    return (int)Maths.ConvertFromLogarithmicDecibelScale(Level, MINIMUM_ANALOG_VALUE,
                        MAXIMUM_ANALOG_VALUE, MinLevel, MaxLevel);
                }
                else
                {
                    DBG.v(string.Format("Analog level {0} minlevel{1} maxlevel{2}, minval{3}, maxval{4}", Level, MinLevel, MaxLevel, MINIMUM_ANALOG_VALUE, MAXIMUM_ANALOG_VALUE));
                    return (int)Maths.Scale(Level, MinLevel, MaxLevel, MINIMUM_ANALOG_VALUE,
                        MAXIMUM_ANALOG_VALUE);
                }                
            }
        }

        public enum ScaleType
        {
            LINEAR,
            LOGARITHMIC
        }
        private bool _disposed = false;
        /// <summary>
        /// True from a Level set with FeedbackExpected until levelUpdateTimer fires; it decides
        /// which stored value Level returns and whether device reports are held.
        /// </summary>
        private bool UpdateTimeRunning = false;
        

        /// <summary>
        /// Last actual level, either reported by the device or committed directly when no feedback
        /// is expected.
        /// </summary>
        private float _level;
        /// <summary>
        /// Last commanded level, returned by Level while the throttle window is open.
        /// </summary>
        private float _levelTemp;
        /// <summary>
        /// Latest report received during a window; null when none arrived.
        /// </summary>
        private float? _holdingLevel;
        /// <summary>
        /// Signed change per ramp tick: +Step for RampUp, -Step for RampDown.
        /// </summary>
        private float _rampDirection;

        private AsyncTimer levelUpdateTimer;
        private AsyncTimer levelRampTimer;

        public LevelHandler(float minLevel, float maxLevel)
        {
            MaxLevel = maxLevel;
            MinLevel = minLevel;

            // Both timers are wired to their callbacks here and live until Dispose.
            levelUpdateTimer = new AsyncTimer("LevelUpdateTimer");
            levelUpdateTimer.Callback = _onlevelUpdateTimer;
            levelRampTimer = new AsyncTimer("LevelRampTimer");
            levelRampTimer.Callback = _onlevelRampTimer;
        }

        public LevelHandler(float minLevel, float maxLevel, ScaleType scale)
            : this(minLevel, maxLevel)
        {
            Scale = scale;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            // Repeat calls do nothing, and the timers are disposed only on the Dispose() path, not
            // when called with disposing false.
            if (!_disposed)
            {
                if (disposing)
                {
                    //Timers
                    if (levelUpdateTimer != null) levelUpdateTimer.Dispose();
                    if (levelRampTimer != null) levelRampTimer.Dispose();
                }
                _disposed = true;
            }
        }


        /// <summary>
        /// Validates the level is in valid range
        /// </summary>
        private bool _checkLevel(float level, out float newLevel)
        {
            if (level >= MinLevel && level <= MaxLevel)
            {
                newLevel = level;
                // The return value tells the ramp callback whether the step stayed inside the
                // range.
                return true;
            }
            else
            {
                DBG.w(string.Format("Volume level out of range - (Min){0}, (MAX){1}, (VALUE){2}", MinLevel, MaxLevel, level));

                if (level < MinLevel)
                {
                    newLevel = MinLevel;
                    return false;
                }
                else if (level > MaxLevel)
                {
                    newLevel = MaxLevel;
                    return false;
                }
                // Only a NaN level reaches here, since NaN fails every comparison above; it is
                // replaced by MinLevel.
                newLevel = MinLevel;
                return false;
            }
        }

        /// <summary>
        /// Updates overall (un-throttled) level and fires the feedback level change
        /// </summary>
        /// <param name="level"></param>
        public void UpdateLevelToActualValue(float level)
        {
            DBG.v(string.Format("UpdateLevelToActualValue : {0}", level));
            // During a window the report is stored, not applied, so feedback does not jump to a
            // device value while commands are still being sent; only the newest report is kept.
            if (UpdateTimeRunning)
            {
                _holdingLevel = level;
                DBG.v(string.Format("UpdateLevelToActualValue : _holdingLevel {0}", _holdingLevel));
            }
            else
            {
                // Outside a window the report is taken without clamping and sent straight to
                // feedback.
                _level = level;
                DBG.v(string.Format("UpdateLevelToActualValue : _level {0}", _level));
                if (onFeedbackLevelChange != null)
                {
                    onFeedbackLevelChange(level);
                }
            }
        }

        public void StepUp()
        {
            // Goes through the Level setter, so the result is clamped, output is sent and a window
            // opens when feedback is expected.
            Level += Step;
        }

        public void StepDown()
        {
            Level -= Step;
        }

        public void RampUp()
        {
            DBG.v("RampUp");

            //Set Level ramp direction to positive
            _rampDirection = Step;

            DBG.v("Calling levelRampTimer.CreateTimerWithRepeat");
            levelRampTimer.CreateTimerWithRepeat(RampRate, RampRate);

            //Call ramp onRampTimer one initially
            DBG.v("Calling _onLevelRampTimer");
            // The first step is applied here directly rather than left to the timer.
            _onlevelRampTimer(levelRampTimer);
            DBG.v("Done RampUp");
        }

        public void RampDown()
        {
            DBG.v("RampDown");

            //Set Level ramp direction to negative
            _rampDirection = Step * -1;

            DBG.v("Calling levelRampTimer.CreateTimerWithRepeat");
            levelRampTimer.CreateTimerWithRepeat(RampRate, RampRate);

            //Call ramp onRampTimer one initially
            DBG.v("Calling _onLevelRampTimer");
            _onlevelRampTimer(levelRampTimer);
            DBG.v("Done RampDown");
        }

        public void StopRamp()
        {
            DBG.v("StopRamp");
            levelRampTimer.Stop();
            DBG.v("Done StopRamp");
        }

        private void _onlevelUpdateTimer(AsyncTimer firedBy)
        {
            DBG.v("_onlevelUpdateTimer - " + UpdateTimeRunning.ToString());
            // Closing the window first makes Level return _level again and lets later reports
            // apply at once.
            UpdateTimeRunning = false;

            if(_holdingLevel != null)
            {
                _level = (float)_holdingLevel;
            }

            if (onFeedbackLevelChange != null)
            {
                // Fired even when no report was held, so the display falls back to the last actual
                // level if the device never answered.
                onFeedbackLevelChange(_level);
            }

            _holdingLevel = null;
        }

        private void _onlevelRampTimer(AsyncTimer firedBy)
        {
            // Level reads _levelTemp during a window, so consecutive ticks accumulate.
            float newLevel = Level + _rampDirection;
            if (_checkLevel(newLevel, out newLevel))
            {
                Level = newLevel;
            }
            else
            {
                // Example with MaxLevel 100 and Step 3: from 99 the next value 102 is clamped to
                // 100, the ramp stops, and Level is set to 100; if Level were already 100, nothing
                // would be sent.
                StopRamp();
                if (Level != newLevel)
                {
                    Level = newLevel;
                }
            }
        }
    }
}
