namespace Priteren.Data.GuardusG
{
    public class Constants
	{
		//Weekday
		public const int G1WD_WEEKDAY = 0;
		/// <summary>
		/// Weekday and weekend share the value 0 and cannot be told apart by value.
		/// </summary>
		public const int G1WD_WEEKEND = 0;
        //Status
        public const int G1CS_IDLE = 0;
        /// <summary>
        /// Some status codes share numbers with others, such as READY and FAIL at 1 and LEARNING
        /// and READ at 3. Compare only within the same context.
        /// </summary>
        public const int G1CS_READY = 1;
        public const int G1CS_BUSY = 2;
        public const int G1CS_LEARNING = 3;
        public const int G1CS_INVALID = -1;
        public const int G1CS_READ = 3;
        public const int G1CS_FAIL = 1;
        public const int G1CS_SUCCESS = 0;
        //Serial Number
        public const int G1SN_EVENT = 0;
        public const int G1SN_CHECKPOINT = 1;
        public const int G1SN_OFFICER = 2;
        public const int G1SN_GUARD1 = 3;
        public const int G1SN_MASTER = 4;
        public const int G1SN_OTHER = 10;
        public const int G1SN_NUMERIC = 18;
        /// <summary>
        /// Flag bit 0x80. ADDITIONAL_EXTERN (0x90) also has it set.
        /// </summary>
        public const int G1SN_ADDITIONAL = 0x80;
        public const int G1SN_UNKNOWN = 0xff;
        public const int G1SN_ADDITIONAL_EXTERN = 0x90;
        //Schedule Types
        public const int G1ST_WEEKLYMIN = 0;
        public const int G1ST_DAYLYMIN = 1;
        public const int G1ST_WEEKDAYMIN = 2;
        public const int G1ST_WEEKENDMIN = 3;
        //Constants
        public const int G1PROG_NEWFORMAT = 0x0200;
    }

    /// <summary>
    /// Schedule types of a patrol (G1ST_* above): weekly minutes, daily minutes, week days and
    /// weekends.
    /// </summary>
    public enum _TourType : byte
    {
        EveryDay = Constants.G1ST_WEEKLYMIN,
        EvDayExceptSunday = Constants.G1ST_DAYLYMIN,
        OnlyOnWeekDays = Constants.G1ST_WEEKDAYMIN,
        OnlyOnWeekEnds = Constants.G1ST_WEEKENDMIN
    }

    /// <summary>
    /// Keys of the numeric keypad, as the Keypad records carry them in their sub type.
    /// </summary>
    public enum _NumericButtons : byte
    {
        Zero = 0,
        One = 1,
        Two = 2,
        Three = 3,
        Four = 4,
        Five = 5,
        Six = 6,
        Seven = 7,
        Eight = 8,
        Nine = 9,
        Ok = 10,
        Cancel = 11
    }
}
