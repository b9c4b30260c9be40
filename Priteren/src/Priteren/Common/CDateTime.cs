/*
 * Converts between DateTime and whole seconds counted from the start of 1970, with no time-zone
 * adjustment in either direction. The hex formatter uses this for DateTime values.
 */
using System;

namespace Priteren.Common
{
    public class CDateTime
    {

        public static DateTime UnixTimeToDateTime(uint UnixTime)
        {
            DateTime ret;
            try
            {
                ret = new DateTime(1970,1, 1, 0, 0,0).AddSeconds((double)UnixTime);
            }
            catch (Exception)
            {
                ret = new DateTime(1970, 1, 1, 0, 0, 0);
            }
            return ret;
        }

        public static uint DateTimeToUnixTime(DateTime Time)
        {
            uint ret;
            try
            {
                // The cast drops fractions of a second, so 3600.9 seconds gives 3600.
                ret = (uint)(Time - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds ;
            }
            catch (Exception)
            {
                ret = 0;
            }
            return ret;
        }
    }
}
