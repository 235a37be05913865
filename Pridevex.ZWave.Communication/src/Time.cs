using System;
using Pridevex.ZWave;


namespace Pridevex.ZWave.Communication
{
    /// <summary>
    /// Class containing Weekday, hours and minutes
    /// </summary>
    public class Time
    {

        /// <summary>
        /// 0-127 where 0 is middle of the week, 
        /// +1 sunday, +2 monday, -1 saturday, -2 friday, ...
        /// </summary>
        internal byte weekday;

        /// <summary>
        /// 0-23
        /// </summary>
        internal byte hour;

        /// <summary>
        /// 0-59
        /// </summary>
        internal byte minute;

        /// <summary>
        /// Contructor
        /// </summary>
        public Time()
        {
            // Zero for weekday means "middle of the week" in this class's scheme, not Sunday.
            this.weekday = this.hour = this.minute = 0;
        }

        /// <summary>
        /// 0-127 where 0 is middle of the week, 
        /// +1 sunday, +2 monday, -1 saturday, -2 friday, ...
        /// </summary>
        /// <param name="weekday">parameter for weekday</param>
        /// <param name="hour">parameter for hour</param>
        /// <param name="minute">parameter for minute</param>
        public Time(byte weekday, byte hour, byte minute)
        {
            // Values are not range-checked; callers must keep hour at 0-23 and minute at 0-59.
            this.minute = minute;
            this.hour = hour;
            this.weekday = weekday;
        }

        /// <summary>
        /// Constructor taking a DateTime value and converts to its equivalence.
        /// </summary>
        /// <param name="dt">The specific date and time from which to get the corresponding three values.</param> 
        public Time(System.DateTime dt)
        {
            this.minute = (byte)dt.Minute;
            this.hour = (byte)dt.Hour;
            // DayOfWeek gives Sunday 0 through Saturday 6: Sunday to Tuesday become +1 to +3,
            // Wednesday the middle of the week 0, Thursday to Saturday -3 to -1.
            int day = (int)dt.DayOfWeek;
            this.weekday = (byte)(day < 3 ? day + 1 : day == 3 ? 0 : day - 7);
        }
    }
}
