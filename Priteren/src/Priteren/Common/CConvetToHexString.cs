/*
 * Formats a value as uppercase hex with at least the number of digits given in the format string,
 * two by default. DateTime, bool, TimeSpan, string and float values are first reduced to an
 * integer; any other value is masked to its marshaled byte size. Any failure prints zero.
 */
using System;
using System.Runtime.InteropServices;

namespace Priteren.Common
{
    public class CConvetToHexString : ICustomFormatter, IFormatProvider
    {
        public object GetFormat(Type argType)
        {
            if (argType == typeof(ICustomFormatter))
            {
                return this;
            }
            return null;
        }

        public string Format(string formatString, object argToBeFormatted, IFormatProvider provider)
        {
            int param;
            if( !int.TryParse( formatString, out param ))
            {
                param = 2;
            }

            long result = 0;

            long and = -1;

            try
            {
                object pd;
                Type t = argToBeFormatted.GetType();

                if (t == typeof(DateTime))
                {
                    pd = CDateTime.DateTimeToUnixTime( ( DateTime ) argToBeFormatted );
                }
                else if (t == typeof(bool)) 
                {
                    pd = ( (bool ) argToBeFormatted == true ) ? 1 : 0;
                }
                else if(t == typeof( TimeSpan))
                {
                    pd = (long)((TimeSpan)argToBeFormatted).TotalSeconds;
                }
                else if (t == typeof(string))
                {
                    pd = long.Parse( (string)argToBeFormatted );
                }
                else if( t == typeof(float))
                {
                    pd = (long)(float)argToBeFormatted;
                }
                else
                {
                    pd = argToBeFormatted;
                    // A 2-byte short gives max 6 and a mask of 0xFFFF, so -1 prints as FFFF
                    // instead of sixteen Fs. An 8-byte value keeps all its bits.
                    int max = 8 - Marshal.SizeOf( argToBeFormatted);
                    and = (long)(ulong.MaxValue >> (8 * max));
                }

                result = Convert.ToInt64(pd.ToString());
                result &= and;
            }
            catch
            {
                result = 0;
            }

            // The digit count is a minimum: 0x1234 with the default of 2 still prints 1234.
            return result.ToString("X" + param.ToString("d"));
        }
    }
}
