/*
 * Holds a signed duration as whole milliseconds and offers conversions, comparisons, arithmetic
 * and stopwatch text. TimeSpan input and float scaling pass through CMathUtils.Round to get back
 * to whole milliseconds. The integer second and minute conversions truncate toward zero. The
 * stopwatch methods produce fixed-width MM:SS.mmm digits, either overwriting positions in an
 * existing StringBuilder or appending to it.
 */
using System;
using System.Text;
using Microsoft.Xna.Framework;

namespace Framework
{
    /// <summary>
    /// Multi-functional time structure
    /// </summary>
    public struct TTime
    {
        /// <summary>
        /// Contructor
        /// </summary>
        public TTime(int milliseconds)
        {
            mMilliseconds = milliseconds;
        }

        public TTime(TimeSpan span)
        {
            // The cast to float represents whole milliseconds exactly only up to 16,777,216, which
            // is about 4.6 hours; longer spans lose precision before rounding.
            mMilliseconds = CMathUtils.Round((float)span.TotalMilliseconds);
        }

        public void Clear()
        {
            mMilliseconds = 0;
        }

        /// <summary>
        /// Conversion to TimeSpan
        /// </summary>
        /// <returns>Converted TimeSpan</returns>
        public TimeSpan ToTimeSpan()
        {
            return TimeSpan.FromMilliseconds(mMilliseconds);
        }

        /// <summary>
        /// Go to milliseconds
        /// </summary>
        /// <returns>Current state</returns>
        public int ToMilliseconds()
        {
            return mMilliseconds;
        }

        /// <summary>
        /// Convert to int seconds
        /// </summary>
        public int ToIntSeconds()
        {
            // Integer division truncates toward zero, so 1999 gives 1 and -1500 gives -1.
            return mMilliseconds / 1000;
        }

        /// <summary>
        /// Conver to float seconds
        /// </summary>
        public float ToFloatSeconds()
        {
            // For example, 1500 gives 1.5f.
            return mMilliseconds * 0.001f;
        }

        /// <summary>
        /// Convert to int minutes
        /// </summary>
        public int ToMinutes()
        {
            // For example, 125000 gives 2.
            return mMilliseconds / 60000;
        }

        public void GetAsStopWatch(out int minutes, out int seconds, out int milliSeconds)
        {
            minutes = ToMinutes();
            seconds = ToIntSeconds() - minutes * 60;
            // For example, 125678 splits into 2 minutes, 125 - 120 = 5 seconds and 125678 - 125000
            // = 678 milliseconds.
            milliSeconds = mMilliseconds - ToIntSeconds() * 1000;
        }

        public void GetAsStopWatch(StringBuilder dest, int firstChar)
        {
			int minutes = ToMinutes();
			int seconds = ToIntSeconds() - minutes * 60;
			int milliSeconds = mMilliseconds - ToIntSeconds() * 1000;
			
			// This overwrites existing characters, so dest must already reach at least firstChar +
			// 9. Positions +2 and +5 are left for separators already in the builder. Adding 48
			// maps a digit to its character from '0' upward. For example, 125678 writes 0, 2, 0,
			// 5, 6, 7, 8. Minutes above 99 put a non-digit in the first position, and negative
			// times give characters below '0'.
			dest[firstChar] = (char) (48 + minutes / 10);
			dest[firstChar+1] = (char) (48 + minutes % 10);
			dest[firstChar+3] = (char) (48 + seconds / 10);
			dest[firstChar+4] = (char) (48 + seconds % 10);
			dest[firstChar+6] = (char) (48 + milliSeconds / 100);
			dest[firstChar+7] = (char) (48 + milliSeconds/10 % 10);
			dest[firstChar+8] = (char) (48 + milliSeconds % 10);
        }

        public void GetAsStopWatchAppend(StringBuilder dest)
        {
			int minutes = ToMinutes();
			int seconds = ToIntSeconds() - minutes * 60;
			int milliSeconds = mMilliseconds - ToIntSeconds() * 1000;
			
			// Appends exactly nine characters, for example "02:05.678" for 125678.
			dest.Append((char) (48 + minutes / 10));
			dest.Append((char) (48 + minutes % 10));
			dest.Append(':');
			dest.Append((char) (48 + seconds / 10));
			dest.Append((char) (48 + seconds % 10));
			dest.Append('.');
			dest.Append((char) (48 + milliSeconds / 100));
			dest.Append((char) (48 + milliSeconds/10 % 10));
			dest.Append((char) (48 + milliSeconds % 10));
        }
		
		public void GetAsStopWatchSigned(StringBuilder dest, int firstChar)
        {
			// The sign is taken from the time and the parts from absolute values. For example,
			// -125678 gives minutes 2, seconds 125 - 120 = 5 and milliseconds 678.
			int minutes = CMathUtils.Abs(ToMinutes());
			int seconds = CMathUtils.Abs(ToIntSeconds()) - minutes * 60;
			int milliSeconds = CMathUtils.Abs(mMilliseconds) - CMathUtils.Abs(ToIntSeconds()) * 1000;

			// The sign goes at firstChar and the digits shift one place right, so dest must reach
			// firstChar + 10. Zero is shown with '+'.
			dest[firstChar] = IsNegative() ? '-' : '+';
			dest[firstChar+1] = (char) (48 + minutes / 10);
			dest[firstChar+2] = (char) (48 + minutes % 10);
			dest[firstChar+4] = (char) (48 + seconds / 10);
			dest[firstChar+5] = (char) (48 + seconds % 10);
			dest[firstChar+7] = (char) (48 + milliSeconds / 100);
			dest[firstChar+8] = (char) (48 + milliSeconds/10 % 10);
			dest[firstChar+9] = (char) (48 + milliSeconds % 10);
        }

        /// <summary>
        /// Check for zero time
        /// </summary>
        public bool IsZero()
        {
            return mMilliseconds == 0;
        }

        /// <summary>
        /// Check for negative time
        /// </summary>
        public bool IsNegative()
        {
            return mMilliseconds < 0;
        }

        /// <summary>
        /// Check for positive time
        /// </summary>
        public bool IsPositive()
        {
            return mMilliseconds > 0;
        }

        /// <summary>
        /// Adding operator
        /// </summary>
        public static TTime operator +(TTime time1, TTime time2)
        {
            return new TTime(time1.mMilliseconds + time2.mMilliseconds);
        }

        /// <summary>
        /// Subtracting operator
        /// </summary>
        public static TTime operator -(TTime time1, TTime time2)
        {
            return new TTime(time1.mMilliseconds - time2.mMilliseconds);
        }

        /// <summary>
        /// Multiplation operator
        /// </summary>
        public static TTime operator *(TTime time, float factor)
        {
			// The scaled value is rounded back to whole milliseconds. For example, 1000 * 0.5f
			// gives 500.
			return new TTime(CMathUtils.Round(time.mMilliseconds * factor));
        }

        /// <summary>
        /// Division operator
        /// </summary>
        public static TTime operator /(TTime time, float div)
        {
			// For example, 1000 / 4 gives 250, while 1000 / 3 gives 333.33 before rounding.
			return new TTime(CMathUtils.Round(time.mMilliseconds / div));
        }

        /// <summary>
        /// Smalling operator
        /// </summary>
        public static bool operator <(TTime time1, TTime time2)
        {
            return time1.mMilliseconds < time2.mMilliseconds;
        }

        /// <summary>
        /// Small or equal operator
        /// </summary>
        public static bool operator <=(TTime time1, TTime time2)
        {
            return time1.mMilliseconds <= time2.mMilliseconds;
        }

        /// <summary>
        /// Bigger operator
        /// </summary>
        public static bool operator >(TTime time1, TTime time2)
        {
            return time1.mMilliseconds > time2.mMilliseconds;
        }

        /// <summary>
        /// Bigger or equal time
        /// </summary>
        public static bool operator >=(TTime time1, TTime time2)
        {
            return time1.mMilliseconds >= time2.mMilliseconds;
        }

        public static TTime Min(TTime time1, TTime time2)
        {
            // On a tie the first argument is returned.
            if (time1.mMilliseconds > time2.mMilliseconds)
                return time2;
            else
                return time1;
        }

        public static TTime Max(TTime time1, TTime time2)
        {
            // On a tie the first argument is returned.
            if (time1.mMilliseconds < time2.mMilliseconds)
                return time2;
            else
                return time1;
        }

        int mMilliseconds;
    }
}
