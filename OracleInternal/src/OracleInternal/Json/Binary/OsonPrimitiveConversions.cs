/*
 * Converts between the database's packed binary forms and .NET values or ISO 8601 text. Date and
 * timestamp readers decode a two-byte year biased by 100, raw month and day bytes, and hour,
 * minute and second bytes stored plus one. They then build a DateTime or format text through
 * AppendInt, and the ToOracle* writers apply the same biases in reverse. Interval values pair a
 * big-endian int biased by 2^31 with single bytes biased by 60; WriteIntervalInt writes them and
 * the Get*FromInterval* helpers read them back. Doubles and floats map to an order-preserving byte
 * form and back, and numbers go through DecimalConv, OracleNumberCore.lnxmin and private base-100
 * digit helpers.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Text;
using Oracle.ManagedDataAccess.Types;

#nullable enable

namespace OracleInternal.Json.Binary
{
    /// <summary>
    /// Converts the database's binary date, timestamp, interval, number and float forms to and from
    /// .NET values and ISO 8601 text.
    /// </summary>
    internal sealed class OsonPrimitiveConversions
    {
        /// <summary>
        /// Eleven bytes: seven date-time bytes followed by a four-byte big-endian nanosecond count
        /// at bytes 7 to 10.
        /// </summary>
        internal static int SIZE_TIMESTAMP = 11;
        /// <summary>
        /// Seven bytes, the same layout with no fraction. Nanos treats only this exact length as
        /// fractionless.
        /// </summary>
        internal static int SIZE_TIMESTAMP_NOFRAC = 7;
        /// <summary>
        /// Thirteen bytes: the 11-byte timestamp plus the hour and minute zone bytes at 11 and 12
        /// that TimestampTZToString reads.
        /// </summary>
        internal static int SIZE_TIMESTAMPTZ = 13;
        /// <summary>
        /// Seven bytes: year pair, month, day and the plus-one hour, minute and second.
        /// </summary>
        internal static int SIZE_DATE = 7;

        /// <summary>
        /// A timestamp of exactly SIZE_TIMESTAMP_NOFRAC bytes carries no fraction, so it reads as
        /// zero nanoseconds; any other length is read as a big-endian 4-byte count starting at byte
        /// 7.
        /// </summary>
        private static int Nanos(byte[] bytes)
        {
            if (bytes.Length != SIZE_TIMESTAMP_NOFRAC)
            {
                // Byte 7 is where the fraction starts in both the 11-byte and the 13-byte layouts,
                // so the zone form is handled by this branch as well.
                return GetNanos(bytes, 7);
            }
            return 0;
        }

        /// <summary>
        /// Every date reader and writer calls this before building anything. It accepts years 1
        /// through 9999 inclusive and throws BAD_YEAR from the supplied factory otherwise.
        /// </summary>
        private static void YearError(Common.IExceptionFactory f, int year)
        {
            if (year < 1 || year > MAXYEAR)
            {
                throw Common.OracleJsonExceptions.BAD_YEAR.Create(f, year);
            }
        }

        internal static bool IsPosInf(byte[] b)
        {
            // _isInf accepts both the two-byte form FF 65 and the one-byte form 00, so this
            // returns true for either.
            return _isInf(b);
        }

        /// <summary>
        /// The value is read in place inside a larger buffer. len is its encoded length and offset
        /// its first byte, so a single 00 byte there counts.
        /// </summary>
        internal static bool IsNegInf(byte[] b, int len, int offset)
        {
            if (len != 1)
            {
                return false;
            }
            return b[offset] == 0;
        }

        /// <summary>
        /// Strips trailing decimal zeros, for example 120 becomes 12. The input must not be zero,
        /// because 0 % 10 is always 0 and the loop would never end.
        /// </summary>
        private static int TruncateZeros(int i)
        {
            int newInt = i;

            // For example, 5000 becomes 500, then 50, then 5, and the loop stops because 5 % 10 is
            // not 0.
            while (newInt % 10 == 0)
            {
                newInt /= 10;
            }

            return newInt;
        }

        /// <summary>
        /// Pads n with leading zeros to width i, then writes it. Once padding has been added,
        /// trailing zeros are dropped as well. For example, with n = 5000 and i = 9 the output is
        /// "00000" followed by "5". A zero n writes only the padding.
        /// </summary>
        private static void AppendInt(StringBuilder result, int n, int i)
        {
            // A negative n gets its sign first and is then handled as a magnitude.
            // TimestampTZToString relies on this for west-of-UTC offsets.
            if (n < 0)
            {
                result.Append("-");
                n = -n;
            }

            // Each digit of n uses up one unit of width, so i ends as the number of zeros to pad.
            // For n = 7 and width 2, i ends at 1 and one zero is written. If n has more digits
            // than the width, i goes negative and no padding is added.
            int t = n;
            while (t > 0)
            {
                t /= 10;
                i--;
            }

            while (i > 0)
            {
                result.Append('0');
                i--;
            }

            // The hour 0 with width 2 therefore comes out as "00", produced entirely by the
            // padding loop.
            if (n != 0)
            {
                int numToAppend = n;
                if (i > 0)
                {
                    numToAppend = TruncateZeros(n);
                }
                result.Append(numToAppend);
            }
        }

        private const int HUNDIGMAX = 66;
        private const int BIGINTARRAYMAX = 54;
        private const int BIGLENMAX = 22;
        private const byte DIGEND = 21;
        private const int LNXSGNBT = 128;
        private const byte LNXDIGS = 20;
        private const int LNXBASE = 100;
        private const int LNXEXPMX = 127;
        private const byte LNXEXPBS = 64;
        private const int LNXEXPMN = 0;
        private const byte ODIGEND = 9;
        private const int TZ_OFFSET_HOURS = 20;
        private const int TZ_OFFSET_MINUTES = 60;
        private const int MAXYEAR = 9999;
        private const int INTERVAL_BYTE_OFFSET = 60;
        private const uint INTERVAL_INT_OFFSET = 2147483648;
        private const int SECONDS_PER_DAY = 86400;
        private const int HOURS_PER_DAY = 24;
        private const int MINUTES_PER_HOUR = 60;
        private const int SECONDS_PER_MINUTE = 60;

        /// <summary>
        /// Builds "yyyy-MM-ddTHH:mm:ss." and then the fraction. The fraction takes 9, 6 or 3
        /// digits, whichever is the shortest exact form. For example, 500000000 ns gives ".500".
        /// </summary>
        internal static string TimestampToString(Common.IExceptionFactory f, byte[] bytes)
        {
            // For example, bytes 120 and 124 give (20 * 100) + 24 = 2024.
            int year = GetJavaYear(bytes[0], bytes[1]);
            int month;
            int day;
            int hour;
            int minute;
            int second;
            int nano;
            YearError(f, year);
            month = bytes[2] & unchecked((int)(0xff));
            day = bytes[3] & unchecked((int)(0xff));
            // The hour, minute and second bytes are stored plus one, so one is subtracted here.
            // The ToOracle* writers add it back.
            hour = (bytes[4] & unchecked((int)(0xff))) - 1;
            minute = (bytes[5] & unchecked((int)(0xff))) - 1;
            second = (bytes[6] & unchecked((int)(0xff))) - 1;
            nano = Nanos(bytes);

            // 27 is only the initial capacity; the builder grows if needed.
            StringBuilder result = new StringBuilder(27);

            AppendInt(result, year, 4);
            result.Append("-");
            AppendInt(result, month, 2);
            result.Append("-");
            AppendInt(result, day, 2);
            result.Append("T");
            AppendInt(result, hour, 2);
            result.Append(":");
            AppendInt(result, minute, 2);
            result.Append(":");
            AppendInt(result, second, 2);
            result.Append(".");
            if (nano > 0)
            {
                // The first test that finds a nonzero remainder picks the width. For 1500 ns, 1500
                // % 1000 is 500, so nine digits are written: ".000001500". For 123456000 ns, the
                // six-digit branch gives ".123456".
                if (nano % 1000 > 0)
                {
                    AppendInt(result, nano, 9);
                }
                else if (nano % 1000000 > 0)
                {
                    AppendInt(result, nano / 1000, 6);
                }
                else
                {
                    AppendInt(result, nano / 1000000, 3);
                }
            }
            else if (nano == 0)
            {
                // When there is no fraction, six zeros follow the dot.
                result.Append("000000");
            }

            return result.ToString();
        }

        /// <summary>
        /// The stored time is shifted by the zone offset to give local wall time. Byte 11 holds
        /// hours plus 20 and byte 12 holds minutes plus 60.
        /// </summary>
        internal static string TimestampTZToString(Common.IExceptionFactory f, byte[] bytes)
        {
            int year;
            int month;
            int day;
            int hour;
            int minute;
            int second;
            int nano;
            int tzOffsetHours;
            int tzOffsetMinutes;
            year = GetJavaYear((bytes[0] & unchecked((int)(0xff))), (bytes[1] & unchecked((int)(0xff))));
            YearError(f, year);
            month = bytes[2] & unchecked((int)(0xff));
            day = bytes[3] & unchecked((int)(0xff));
            hour = (bytes[4] & unchecked((int)(0xff))) - 1;
            minute = (bytes[5] & unchecked((int)(0xff))) - 1;
            second = (bytes[6] & unchecked((int)(0xff))) - 1;
            nano = Nanos(bytes);
            // For example, byte 11 = 25 and byte 12 = 90 mean an offset of +5 hours and +30
            // minutes. The minute bias is written as the literal 60, the same value as
            // TZ_OFFSET_MINUTES.
            tzOffsetHours = (bytes[11] & unchecked((int)(0xff))) - TZ_OFFSET_HOURS;
            tzOffsetMinutes = (bytes[12] & unchecked((int)(0xff))) - 60;

            hour += tzOffsetHours;
            minute += tzOffsetMinutes;

            // A carry moves by at most one unit, into the hour, then the day, the month and the
            // year.
            if (minute >= 60)
            {
                hour += 1;
                minute %= 60;
            }
            else if (minute < 0)
            {
                hour -= 1;
                minute += 60;
            }

            if (hour >= HOURS_PER_DAY)
            {
                day += 1;
                hour %= 24;
                // The month length is checked against the year as it stood before any carry, which
                // is correct because the year changes only after December is passed.
                if (day > DateTime.DaysInMonth(year, month))
                {
                    day = 1;
                    month += 1;
                    if (month > 12)
                    {
                        month = 1;
                        year += 1;
                    }
                }
            }
            else if (hour < 0)
            {
                day -= 1;
                // For example, an hour of -2 becomes 22 on the previous day.
                hour = 24 + hour;
                if (day < 1)
                {
                    month -= 1;
                    if (month < 1)
                    {
                        month = 12;
                        year -= 1;
                    }
                    // DateTime.DaysInMonth throws for years below 1. Math.Max keeps the call valid
                    // when the borrow has taken the year down to 0.
                    day = DateTime.DaysInMonth(Math.Max(year, 1), month);
                }
            }

            StringBuilder result = new StringBuilder(27);

            AppendInt(result, year, 4);
            result.Append(@"-");
            AppendInt(result, month, 2);
            result.Append(@"-");
            AppendInt(result, day, 2);
            result.Append(@"T");
            AppendInt(result, hour, 2);
            result.Append(@":");
            AppendInt(result, minute, 2);
            result.Append(@":");
            AppendInt(result, second, 2);
            result.Append(@".");
            if (nano > 0)
            {
                if (nano % 1000 > 0)
                {
                    AppendInt(result, nano, 9);
                }
                else if (nano % 1000000 > 0)
                {
                    AppendInt(result, nano / 1000, 6);
                }
                else
                {
                    AppendInt(result, nano / 1000000, 3);
                }
            }
            else if (nano == 0)
            {
                result.Append(@"000000");
            }

            // Negative hours get their "-" from AppendInt. A zero hour with nonzero minutes gets
            // no sign.
            if (tzOffsetHours > 0)
            {
                result.Append("+");
            }

            // A zero offset is written as "Z" rather than "+00:00".
            if (tzOffsetHours == 0 && tzOffsetMinutes == 0)
            {
                result.Append("Z");
            }
            else
            {
                // For example, -5 hours and 30 minutes give "-05:30" through AppendInt's sign
                // handling, while +5 and 30 give "+05:30" using the "+" added above.
                AppendInt(result, tzOffsetHours, 2);
                result.Append(@":");

                // The minute sign is dropped here; the direction of the offset comes only from the
                // sign of the hour.
                tzOffsetMinutes = Math.Abs(tzOffsetMinutes);
                AppendInt(result, tzOffsetMinutes, 2);
            }
            return result.ToString();
        }

        internal static DateTime DateToLocalDateTime(Common.IExceptionFactory f, byte[] bytes)
        {
            int year = GetJavaYear((bytes[0] & unchecked((int)(0xff))),
                (bytes[1] & unchecked((int)(0xff))));
            YearError(f, year);

            int month = bytes[2] & unchecked((int)(0xff));
            int day = bytes[3] & unchecked((int)(0xff));
            int hour = (bytes[4] & unchecked((int)(0xff))) - 1;
            int minute = (bytes[5] & unchecked((int)(0xff))) - 1;
            int second = (bytes[6] & unchecked((int)(0xff))) - 1;

            // The DateTime constructor throws ArgumentOutOfRangeException if the stored month, day
            // or time bytes fall outside their valid ranges. The result has Kind Unspecified.
            return new DateTime(year, month, day, hour, minute, second);
        }

        internal static DateTime TimestampToLocalDateTime(Common.IExceptionFactory f, byte[] bytes)
        {
            int year = GetJavaYear((bytes[0] & unchecked((int)(0xff))),
                (bytes[1] & unchecked((int)(0xff))));
            YearError(f, year);

            int month = bytes[2] & unchecked((int)(0xff));
            int day = bytes[3] & unchecked((int)(0xff));
            int hour = (bytes[4] & unchecked((int)(0xff))) - 1;
            int minute = (bytes[5] & unchecked((int)(0xff))) - 1;
            int second = (bytes[6] & unchecked((int)(0xff))) - 1;

            int nano = Nanos(bytes);

            // The nanoseconds are added as ticks of 100 ns.
            return new DateTime(year, month, day, hour, minute, second).AddTicks(nano / 100);
        }

        internal static byte[] ToOracleDate(Common.IExceptionFactory f, DateTime local)
        {
            int year = local.Year;
            YearError(f, year);
            // This writes the same seven-byte layout that DateToString and DateToLocalDateTime
            // read.
            byte[] bytes = new byte[SIZE_DATE];

            // The year is stored as century+100 and year-of-century+100. For example, 2024 is
            // written as bytes 120 and 124.
            bytes[0] = (byte)((year / LNXBASE) + LNXBASE);
            bytes[1] = (byte)((year % LNXBASE) + LNXBASE);
            bytes[2] = (byte)local.Month;
            bytes[3] = (byte)local.Day;
            // The plus-one bias matches the minus one applied by every reader in this class.
            bytes[4] = (byte)(local.Hour + 1);
            bytes[5] = (byte)(local.Minute + 1);
            bytes[6] = (byte)(local.Second + 1);

            return bytes;
        }

        internal static byte[] ToOracleTimestamp(Common.IExceptionFactory f, DateTime local)
        {
            int year = local.Year;
            YearError(f, year);
            // Only whole milliseconds survive, and they are stored as nanoseconds. A zero
            // fraction selects the shorter 7-byte layout, which Nanos() then reads back as 0.
            int us = local.Millisecond * 1000000;
            // For example, 250 ms becomes 250000000 ns. Even the largest value, 999000000, fits in
            // an int.
            byte[] bytes = new byte[(us == 0) ? SIZE_TIMESTAMP_NOFRAC : SIZE_TIMESTAMP];

            bytes[0] = (byte)((year / LNXBASE) + LNXBASE);
            bytes[1] = (byte)((year % LNXBASE) + LNXBASE);
            bytes[2] = (byte)local.Month;
            bytes[3] = (byte)local.Day;
            bytes[4] = (byte)(local.Hour + 1);
            bytes[5] = (byte)(local.Minute + 1);
            bytes[6] = (byte)(local.Second + 1);

            if (us > 0)
            {
                // The nanoseconds are written big-endian so that GetNanos at offset 7 reads them
                // back. For 250000000 (0x0EE6B280), the bytes are 0E E6 B2 80.
                bytes[7] = (byte)(us >> 24);
                bytes[8] = (byte)((us >> 16) & 255);
                bytes[9] = (byte)((us >> 8) & 255);
                bytes[10] = (byte)((us) & 255);
            }

            return bytes;
        }

        /// <summary>
        /// This produces the seconds-precision text only, for example "2024-03-05T07:08:09". Bytes
        /// past index 6 are not read.
        /// </summary>
        internal static string DateToString(Common.IExceptionFactory f, byte[] bytes)
        {
            int year = GetJavaYear((bytes[0] & unchecked((int)(0xff))),
               (bytes[1] & unchecked((int)(0xff))));
            int month;
            int day;
            int hour;
            int minute;
            int second;
            YearError(f, year);
            month = bytes[2] & unchecked((int)(0xff));
            day = bytes[3] & unchecked((int)(0xff));
            hour = (bytes[4] & unchecked((int)(0xff))) - 1;
            minute = (bytes[5] & unchecked((int)(0xff))) - 1;
            second = (bytes[6] & unchecked((int)(0xff))) - 1;

            StringBuilder result = new StringBuilder(27);
            AppendInt(result, year, 4);
            result.Append(@"-");
            AppendInt(result, month, 2);
            result.Append(@"-");
            AppendInt(result, day, 2);
            result.Append(@"T");
            AppendInt(result, hour, 2);
            result.Append(@":");
            AppendInt(result, minute, 2);
            result.Append(@":");
            AppendInt(result, second, 2);
            return result.ToString();
        }

        /// <summary>
        /// The fractional field is added in ticks of 100 ns.
        /// </summary>
        internal static TimeSpan IntervalDSToDuration(byte[] raw)
        {
            long days = GetDaysFromIntervalDS(raw);
            int hours = GetHoursFromIntervalDS(raw);
            int mins = GetMinutesFromIntervalDS(raw);
            int secs = GetSecondsFromIntervalDS(raw);
            long nanos = GetNanosFromIntervalDS(raw);
            // For example, 1 day and 2 hours give 86400 + 7200 = 93600 seconds. The fraction is
            // added afterwards as a separate TimeSpan.
            double seconds = (double)(days * SECONDS_PER_DAY +
               hours * SECONDS_PER_MINUTE * MINUTES_PER_HOUR +
               mins * SECONDS_PER_MINUTE +
               secs);
            return TimeSpan.FromSeconds(seconds) + TimeSpan.FromTicks(nanos / 100);
        }

        /// <summary>
        /// The fraction is split into a 6-digit leading part and a 3-digit trailing part of the
        /// 9-digit field. Negative parts are rejected. A zero interval becomes "P0D", which is why
        /// days are written whenever no time part exists.
        /// </summary>
        internal static string SerializeIntervalDS(Common.IExceptionFactory f, byte[] raw)
        {
            long days = GetDaysFromIntervalDS(raw);
            long hours = GetHoursFromIntervalDS(raw);
            long mins = GetMinutesFromIntervalDS(raw);
            long secs = GetSecondsFromIntervalDS(raw);
            long nanos = GetNanosFromIntervalDS(raw);
            // mils is the fraction divided by 1000, which leaves at most six leading digits, and
            // nanos keeps the last three.
            int mils = (int)(nanos / 1000);
            nanos %= 1000;
            if (days < 0 || hours < 0 || mins < 0 || secs < 0 || mils < 0 || nanos < 0)
            {
                throw Common.OracleJsonExceptions.NOT_IMPLEMENTED.Create(f);
            }
            // sub says whether any time part is nonzero. For 1 day 2 hours the result is "P1DT2H",
            // and for 2 hours alone it is "PT2H".
            bool sub = hours > 0 || mins > 0 || secs > 0 || mils > 0 || nanos > 0;
            StringBuilder sb = new StringBuilder();
            sb.Append("P");
            if (days > 0 || !sub)
            {
                sb.Append(days);
                sb.Append("D");
            }
            if (sub)
            {
                sb.Append("T");
                if (hours > 0)
                {
                    sb.Append(hours).Append("H");
                }
                if (mins > 0)
                {
                    sb.Append(mins).Append("M");
                }
                if (secs > 0 || mils > 0 || nanos > 0)
                {
                    sb.Append(secs);
                    if (mils > 0 || nanos > 0)
                    {
                        string milsStr = mils.ToString();
                        sb.Append(".");
                        // Padding mils to six digits and nanos to three rebuilds the full
                        // nine-digit fraction. For a fraction of 1500001 ns, mils = 1500 and nanos
                        // = 1, giving "0.001500001S"; with nanos 0 the text stops at "0.001500S".
                        for (int i = 0; i < 6 - milsStr.Length; i++)
                        {
                            sb.Append("0");
                        }
                        sb.Append(mils);
                        if (nanos > 0)
                        {
                            string nanosStr = nanos.ToString();
                            for (int i = 0; i < 3 - nanosStr.Length; i++)
                            {
                                sb.Append("0");
                            }
                            sb.Append(nanos);
                        }
                    }
                    sb.Append("S");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The day count must fit in an int, otherwise an ArgumentException is thrown. The hour and
        /// minute fields come from the TimeSpan components, while the seconds are taken from total
        /// seconds modulo 60.
        /// </summary>
        internal static byte[] DurationToIntervalDS(TimeSpan duration)
        {
            // TotalSeconds is truncated toward zero, so sub-second parts are not counted here and
            // come only from the millisecond field below.
            long total_seconds = (long)duration.TotalSeconds;
            long rem_days = total_seconds / (SECONDS_PER_DAY);
            // Hours is already within -23..23 and Minutes within -59..59, so these modulo steps
            // leave the values unchanged.
            long rem_hours = duration.Hours % HOURS_PER_DAY;
            long rem_min = duration.Minutes % MINUTES_PER_HOUR;
            // Worked case: 1 day 02:03:04.005 gives total_seconds 93784, days 1, hours 2, minutes
            // 3, seconds 93784 % 60 = 4, and a fraction of 5000000 ns.
            long rem_secs = total_seconds % (SECONDS_PER_MINUTE);
            // Only whole milliseconds are kept; ticks below one millisecond are lost.
            int rem_micro = duration.Milliseconds * 1000000;

            int days = (int)rem_days;
            if (days != rem_days)
            {
                throw new ArgumentException();
            }

            // The layout is four bytes of biased days, then hour, minute and second each plus 60,
            // then four bytes of biased fraction. The Get*FromIntervalDS readers expect exactly
            // this layout.
            byte[] bytes = new byte[11];
            WriteIntervalInt(days, 0, bytes);
            bytes[4] = (byte)(rem_hours + INTERVAL_BYTE_OFFSET);
            bytes[5] = (byte)(rem_min + INTERVAL_BYTE_OFFSET);
            bytes[6] = (byte)(rem_secs + INTERVAL_BYTE_OFFSET);
            WriteIntervalInt(rem_micro, 7, bytes);
            return bytes;
        }

        /// <summary>
        /// Adding 2^31 biases the value so signed values are stored as unsigned big-endian. For
        /// example, 0 is written as 80 00 00 00. HOURS_PER_DAY appears here only as the shift count
        /// 24.
        /// </summary>
        private static void WriteIntervalInt(long value, int offset, byte[] bytes)
        {
            // value is a long, so adding 2^31 cannot overflow for any int input. For example, 5
            // days is written as 80 00 00 05.
            value += INTERVAL_INT_OFFSET;
            bytes[offset++] = (byte)((value & 0xff000000) >> HOURS_PER_DAY);
            bytes[offset++] = (byte)((value & 0x00ff0000) >> 16);
            bytes[offset++] = (byte)((value & 0x0000ff00) >> 8);
            bytes[offset++] = (byte)((value & 0x000000ff));
        }

        private static int GetDaysFromIntervalDS(byte[] bytes)
        {
            // Subtracting Int32.MinValue undoes the 2^31 bias added by WriteIntervalInt.
            return ((bytes[0] & unchecked((int)(0xff))) << HOURS_PER_DAY |
                      (bytes[1] & unchecked((int)(0xff))) << 16 |
                      (bytes[2] & unchecked((int)(0xff))) << 8 |
                      (bytes[3] & unchecked((int)(0xff)))) - Int32.MinValue;
        }

        private static int GetHoursFromIntervalDS(byte[] bytes)
        {
            // A stored byte below 60 gives a negative part, which SerializeIntervalDS rejects.
            return bytes[4] - INTERVAL_BYTE_OFFSET;
        }

        private static int GetMinutesFromIntervalDS(byte[] bytes)
        {
            return bytes[5] - INTERVAL_BYTE_OFFSET;
        }

        private static int GetSecondsFromIntervalDS(byte[] bytes)
        {
            return bytes[6] - INTERVAL_BYTE_OFFSET;
        }

        private static long GetNanosFromIntervalDS(byte[] bytes)
        {
            // The fraction field is de-biased the same way as the day count, and the int result is
            // then widened to long.
            return ((bytes[7] & unchecked((int)(0xff))) << HOURS_PER_DAY |
                      (bytes[8] & unchecked((int)(0xff))) << 16 |
                      (bytes[9] & unchecked((int)(0xff))) << 8 |
                      (bytes[10] & unchecked((int)(0xff)))) - Int32.MinValue;
        }

        internal static Common.Period IntervalYMToPeriod(byte[] raw)
        {
            int year = GetYearFromIntervalYM(raw);
            int month = GetMonthFromIntervalYM(raw);
            // The fields are decoded in the same layout that PeriodToIntervalYM writes.
            return new Common.Period(year, month);
        }

        /// <summary>
        /// Only non-negative years and 0 to 11 months can be encoded. A Period carrying days has no
        /// year-month form and is rejected.
        /// </summary>
        internal static byte[] PeriodToIntervalYM(Common.IExceptionFactory f, Common.Period p)
        {
            int year = p.Years;
            int month = p.Months;
            if (month > 11)
            {
                throw Common.OracleJsonExceptions.NOT_IMPLEMENTED.Create(f);
            }
            if (year < 0 || month < 0)
            {
                throw Common.OracleJsonExceptions.NOT_IMPLEMENTED.Create(f);
            }
            if (p.Days != 0)
            {
                throw Common.OracleJsonExceptions.NO_DAYS_ALLOWED.Create(f);
            }
            // The layout is four bytes of biased years followed by the month plus 60. For example,
            // 2 years 3 months becomes 80 00 00 02 followed by 63.
            byte[] bytes = new byte[5];
            WriteIntervalInt(p.Years, 0, bytes);
            bytes[4] = (byte)(p.Months + INTERVAL_BYTE_OFFSET);
            return bytes;
        }

        private static int GetMonthFromIntervalYM(byte[] raw)
        {
            return raw[4] - INTERVAL_BYTE_OFFSET;
        }

        private static int GetYearFromIntervalYM(byte[] raw)
        {
            // Here the bias is removed with a uint, so the int and the uint are both promoted to
            // long and the difference is computed in 64 bits; the cast then keeps the low 32 bits.
            // For 80 00 00 02: -2147483646 - 2147483648 = -4294967294, whose low 32 bits are 2.
            return (int)((((raw[0] & unchecked((int)(0xff))) << HOURS_PER_DAY |
                      (raw[1] & unchecked((int)(0xff))) << 16 |
                      (raw[2] & unchecked((int)(0xff))) << 8 |
                      (raw[3] & unchecked((int)(0xff)))) - INTERVAL_INT_OFFSET));
        }

        internal static string SerializeIntervalYM(Common.IExceptionFactory f, byte[] raw)
        {
            int year = GetYearFromIntervalYM(raw);
            int month = GetMonthFromIntervalYM(raw);
            if (year < 0 || month < 0)
            {
                throw Common.OracleJsonExceptions.NOT_IMPLEMENTED.Create(f);
            }
            StringBuilder sb = new StringBuilder();
            sb.Append('P');
            // A zero interval is written as "P0Y".
            if (year > 0 || month == 0)
            {
                // For example, 1 year 2 months gives "P1Y2M", and 5 months alone gives "P5M".
                sb.Append(year).Append('Y');
            }
            if (month > 0)
            {
                sb.Append(month).Append('M');
            }
            return sb.ToString();
        }

        internal static byte[] DateTimeToTimestamp(Common.IExceptionFactory f, DateTime instant)
        {
            // ToUniversalTime treats a DateTime of Kind Unspecified as local time, so such values
            // are shifted by the machine's zone before they are encoded.
            return ToOracleTimestamp(f, instant.ToUniversalTime());
        }

        internal static byte[] DateTimeToDate(Common.IExceptionFactory f, DateTime instant)
        {
            return ToOracleDate(f, instant.ToUniversalTime());
        }

        private static int GetNanos(byte[] buffer, int off)
        {
            // The four bytes are read as a big-endian count, the inverse of the writes in
            // ToOracleTimestamp.
            return (buffer[(off)] & unchecked((byte)(0xff))) << HOURS_PER_DAY |
                         (buffer[(off + 1)] & unchecked((byte)(0xff))) << 16 |
                         (buffer[(off + 2)] & unchecked((byte)(0xff))) << 8 |
                         (buffer[(off + 3)] & unchecked((byte)(0xff)));
        }

        /// <summary>
        /// The year is decoded from the two +100 biased bytes. Negative results are moved up by
        /// one, so the year sequence -1, 0, 1 is shifted.
        /// </summary>
        private static int GetJavaYear(int cent, int decade)
        {
            // For example, bytes 100 and 99 decode to -1, which becomes 0. YearError then rejects
            // that result along with any other year below 1.
            int ret = ((cent - LNXBASE) * LNXBASE) + ((decade - LNXBASE));
            if (ret < 0)
            {
                ret++;
            }
            return ret;
        }
        /// <summary>
        /// NaN never equals itself, which makes d != _d true for NaN; that value is replaced with
        /// double.NaN. A zero input is rewritten as 0.0d.
        /// </summary>
        internal static byte[] DoubleToCanonicalFormatBytes(double _d)
        {
            double d = _d;
            // -0.0 compares equal to 0.0, so negative zero is replaced by positive zero and both
            // encode the same way.
            if (d == 0.0d)
            {
                d = 0.0d;
            }
            else if (d != _d)
            {
                d = double.NaN;
            }
            // The 64 bits are split into a low int i and a high int j, and each is then cut into
            // bytes by shifting. b7 is the top byte and holds the sign.
            long dl = BitConverter.DoubleToInt64Bits(d);
            int i = unchecked((int)(dl));
            dl >>= 32;
            int j = unchecked((int)(dl));
            int b0 = i; i >>= 8;
            int b1 = i; i >>= 8;
            int b2 = i; i >>= 8;
            int b3 = i;
            int b4 = j;
            int b5; b5 = j >>= 8;
            int b6; b6 = j >>= 8;
            int b7; b7 = j >>= 8;
            // For positive values the sign bit is set; for negative values every bit is inverted.
            // This makes the big-endian bytes compare in the same order as the numbers they
            // encode.
            if ((b7 & LNXSGNBT) == 0)
            {
                // For example, 1.0 has bits 3F F0 00 00 00 00 00 00 and is encoded as BF F0 00 00
                // 00 00 00 00. Inverting every byte turns -1.0 into 40 0F FF FF FF FF FF FF, which
                // sorts below it.
                b7 |= LNXSGNBT;
            }
            else
            {
                b7 = ~b7;
                b6 = ~b6;
                b5 = ~b5;
                b4 = ~b4;
                b3 = ~b3;
                b2 = ~b2;
                b1 = ~b1;
                b0 = ~b0;
            }
            // The output is big-endian, so index 0 holds the sign-carrying top byte.
            byte[] bytes = new byte[8];
            bytes[(7)] = (byte)(b0);
            bytes[(6)] = (byte)(b1);
            bytes[(5)] = (byte)(b2);
            bytes[(4)] = (byte)(b3);
            bytes[(3)] = (byte)(b4);
            bytes[(2)] = (byte)(b5);
            bytes[(1)] = (byte)(b6);
            bytes[(0)] = (byte)(b7);
            return bytes;
        }

        internal static double CanonicalFormatBytesToDouble(byte[] b)
        {
            int b0 = b[0];
            int b1 = b[1];
            int b2 = b[2];
            int b3 = b[3];
            int b4 = b[4];
            int b5 = b[5];
            int b6 = b[6];
            int b7 = b[7];
            // This reverses the canonical encoding: a set top bit means the value was positive, so
            // the bit is cleared. Otherwise every byte is inverted back.
            if ((b0 & LNXSGNBT) != 0)
            {
                // LNXEXPMX (0x7F) clears the marker bit. The 0xff masks keep every value to one
                // byte before the bytes are put back together.
                b0 &= LNXEXPMX;
                b1 &= unchecked((int)(0xff));
                b2 &= unchecked((int)(0xff));
                b3 &= unchecked((int)(0xff));
                b4 &= unchecked((int)(0xff));
                b5 &= unchecked((int)(0xff));
                b6 &= unchecked((int)(0xff));
                b7 &= unchecked((int)(0xff));
            }
            else
            {
                b0 = ~b0 & unchecked((int)(0xff));
                b1 = ~b1 & unchecked((int)(0xff));
                b2 = ~b2 & unchecked((int)(0xff));
                b3 = ~b3 & unchecked((int)(0xff));
                b4 = ~b4 & unchecked((int)(0xff));
                b5 = ~b5 & unchecked((int)(0xff));
                b6 = ~b6 & unchecked((int)(0xff));
                b7 = ~b7 & unchecked((int)(0xff));
            }
            int i = b0 << HOURS_PER_DAY | b1 << 16 | b2 << 8 | b3;
            int j = b4 << HOURS_PER_DAY | b5 << 16 | b6 << 8 | b7;
            // The low word is masked so that sign extension of j does not overwrite the high word.
            // For example, BF F0 00 00 00 00 00 00 decodes back to 1.0.
            return BitConverter.Int64BitsToDouble((((long)(i)) << 32) | (j & unchecked(0xffffffffL)));
        }

        /// <summary>
        /// This is the 4-byte form of the same order-preserving encoding used for doubles.
        /// </summary>
        internal static byte[] FloatToCanonicalFormatBytes(float _f)
        {
            float d = _f;
            // The same zero and NaN normalisation applies as in DoubleToCanonicalFormatBytes.
            if (d == 0.0f)
            {
                d = 0.0f;
            }
            else if (d != _f)
            {
                d = float.NaN;
            }
            int va = BitConverter.SingleToInt32Bits(d);
            int i = va;
            // va keeps the low byte, and each shift exposes the next byte up, so b3 ends as the
            // top byte carrying the sign. For example, 1.0f (3F 80 00 00) is encoded as BF 80 00
            // 00.
            int b1; b1 = i >>= 8;
            int b2; b2 = i >>= 8;
            int b3; b3 = i >>= 8;
            if ((b3 & LNXSGNBT) == 0)
            {
                b3 |= LNXSGNBT;
            }
            else
            {
                b3 = ~b3;
                b2 = ~b2;
                b1 = ~b1;
                va = ~va;
            }
            byte[] bytes = new byte[4];
            bytes[3] = (byte)(va);
            bytes[2] = (byte)(b1);
            bytes[1] = (byte)(b2);
            bytes[0] = (byte)(b3);
            return bytes;
        }

        internal static float CanonicalFormatBytesToFloat(byte[] b)
        {
            // The names run opposite to the array order: b3 is taken from b[0], the most
            // significant byte.
            int b3 = b[0];
            int b2 = b[1];
            int b1 = b[2];
            int b0 = b[3];
            if ((b3 & LNXSGNBT) != 0)
            {
                b3 &= LNXEXPMX;
                b2 &= unchecked((int)(0xff));
                b1 &= unchecked((int)(0xff));
                b0 &= unchecked((int)(0xff));
            }
            else
            {
                b3 = ~b3 & unchecked((int)(0xff));
                b2 = ~b2 & unchecked((int)(0xff));
                b1 = ~b1 & unchecked((int)(0xff));
                b0 = ~b0 & unchecked((int)(0xff));
            }
            return BitConverter.Int32BitsToSingle(b3 << HOURS_PER_DAY
                 | b2 << 16
                 | b1 << 8
                 | b0);
        }

        internal static byte[] GetOracleNumberFromDecimal(decimal dec)
        {
            byte[] bytes;
            DecimalConv.GetBytes(dec, out bytes);

            // A buffer of BIGLENMAX bytes is treated as length-prefixed, and only the byte count
            // given in byte 0 is returned.
            if (bytes.Length == BIGLENMAX)
            {
                int size = bytes[0];
                byte[] newBytes = new byte[size];
                // Byte 0 is the length, so the copy starts at index 1 and takes that many bytes.
                Array.Copy(bytes, 1, newBytes, 0, size);
                return newBytes;
            }
            return bytes;
        }

        internal static byte[] ToNumber(decimal BigDecNum)
        {
            return GetOracleNumberFromDecimal(BigDecNum);
        }

        internal static byte[] ToNumber(BigInteger BigIntNum)
        {
            // The cast to decimal throws OverflowException when the BigInteger is outside
            // decimal's range.
            var longValue = (decimal)BigIntNum;
            return GetOracleNumberFromDecimal(longValue);
        }

        internal static byte[] ToNumber(long value)
        {
            return OracleInternal.Core.OracleNumberCore.lnxmin(value);
        }

        private static byte[] _makeZero()
        {
            var bytes = new byte[1];
            // A single 0x80 byte is the zero form that _isZero recognises.
            bytes[0] = LNXSGNBT;
            return bytes;
        }

        /// <summary>
        /// num holds an exponent in byte 0 and base-100 digits after it. A positive value gets
        /// exponent + 193 and each digit + 1; for example, {0, 5} becomes C1 06.
        /// </summary>
        private static byte[] _toLnxFmt(byte[] num, bool pos)
        {
            int siz = num.Length;
            byte[] retVal;
            if (pos)
            {
                retVal = new byte[siz];
                retVal[0] = unchecked((byte)(num[0] + LNXSGNBT + LNXEXPBS + 1));
                int i = 1;
                for (; i < siz; i++)
                {
                    retVal[i] = unchecked((byte)(num[i] + 1));
                }
            }
            else
            {
                // A negative mantissa shorter than 20 digits gets a trailing 102 terminator byte,
                // written after the loop.
                if (siz - 1 < TZ_OFFSET_HOURS)
                {
                    retVal = new byte[siz + 1];
                }
                else
                {
                    retVal = new byte[siz];
                }
                // For a negative value the exponent byte is complemented and each digit becomes
                // 101 minus the digit. For example, {0, 5} becomes 3E 60 66, the same bytes
                // LnxminEncodeN1 writes for -5.
                retVal[0] = unchecked((byte)(~(num[0] + LNXSGNBT + LNXEXPBS + 1)));
                int i = 1;
                for (; i < siz; i++)
                {
                    retVal[i] = unchecked((byte)(101 - num[i]));
                }
                // After the loop i equals siz. The terminator goes in only when the array was made
                // one longer above; TZ_OFFSET_HOURS is used here for its value 20, the mantissa
                // limit also held in LNXDIGS.
                if (i <= TZ_OFFSET_HOURS)
                {
                    retVal[i] = 102;
                }
            }
            return retVal;
        }

        private static byte[] ToNumber(int value)
        {
            return OracleInternal.Core.OracleNumberCore.lnxmin(value);
        }

        /// <summary>
        /// This is called only for values already known to be negative. It returns the count of
        /// base-100 digits, from 4 to 9, for values of at most -10^8.
        /// </summary>
        private static int Log100(long longNum)
        {
            // Worked cases: -5 * 10^11 passes the first test but not the second, so it returns 5.
            // -10^12 passes two tests and returns 6.
            if (longNum <= -10000000000L)
            {
                if (longNum <= -1000000000000L)
                {
                    if (longNum <= -100000000000000L)
                    {
                        if (longNum <= -10000000000000000L)
                        {
                            if (longNum <= -1000000000000000000L)
                            {
                                return 9;
                            }
                            return 8;
                        }
                        return 7;
                    }
                    return 6;
                }
                return 5;
            }
            return 4;
        }

        private static void LnxminEncodeP1(int digit, int exponent, byte[] dst, int offset)
        {
            // The layout is the exponent byte plus 193, then the digit plus 1. For example, digit
            // 5 with exponent 0 gives C1 06.
            dst[offset] = unchecked((byte)(193 + exponent));
            dst[offset + 1] = unchecked((byte)(1 + digit));
        }

        private static void LnxminEncodeN1(int digit, int exponent, byte[] dst, int offset)
        {
            // The layout is 0x3E minus the exponent, then 101 minus the digit, then the 0x66
            // terminator. For example, digit 5 with exponent 0 gives 3E 60 66.
            dst[offset] = unchecked((byte)(0x3e - exponent));
            dst[offset + 1] = unchecked((byte)(101 - digit));
            dst[offset + 2] = 0x66;
        }

        /// <summary>
        /// val holds the remaining digits as a zero-or-negative magnitude, and the loops peel one
        /// base-100 digit at a time from values of -100 or below. The bytes are written right to
        /// left from offset + digits + 1, with leastDigit last. Long arithmetic is used while more
        /// than four digits remain, then int.
        /// </summary>
        private static void LnxminEncodeP(long val, int exponent, int digits, int leastDigit, byte[] dst, int offset)
        {
            dst[offset] = unchecked((byte)(193 + exponent));
            int off = offset + digits + 1;
            dst[off--] = unchecked((byte)(1 + leastDigit));

            while (digits-- > 4)
            {
                long newVal = val / 100;
                // newVal * 100 - val is the magnitude of the lowest digit. For val = -1234, newVal
                // is -12 and the digit is 34, stored as 35.
                dst[off--] = unchecked((byte)(1L + newVal * 100L - val));
                val = newVal;
            }
            int ival = (int)val;
            while (ival <= -100)
            {
                int newVal = ival / 100;
                dst[off--] = unchecked((byte)(1 + newVal * 100 - ival));
                ival = newVal;
            }
            // Worked case: val -1234, leastDigit 56 and digits 2 give the exponent byte, then 13,
            // 35, 57.
            dst[off] = unchecked((byte)(1 - ival));
        }

        private static void LnxminEncodeN(long val, int exponent, int digits, int leastDigit, byte[] dst, int offset)
        {
            // 0x40 - (2 + exponent) equals 0x3E - exponent, the same negative exponent byte that
            // LnxminEncodeN1 writes.
            dst[offset] = unchecked((byte)(0x40 - (2 + exponent)));
            // The layout is one byte longer than the positive form because of the trailing 0x66
            // terminator. The same val -1234, leastDigit 56 and digits 2 give 62 - exponent, then
            // 89, 67, 45 and 102.
            int off = offset + digits + 2;
            dst[off--] = 0x66;
            dst[off--] = unchecked((byte)(101 - leastDigit));

            while (digits-- > 4)
            {
                long newVal = val / 100;
                dst[off--] = unchecked((byte)(101L - ((newVal * 100L) - (long)val)));
                val = newVal;
            }
            int ival = (int)val;
            while (ival <= -100)
            {
                int newVal = ival / 100;
                dst[off--] = unchecked((byte)(101 - ((newVal * 100) - ival)));
                ival = newVal;
            }
            // ival is zero or negative here, so 101 + ival is 101 minus the magnitude of the
            // leading digit.
            dst[off] = unchecked((byte)(101 + ival));
        }

        internal static decimal ToBigDecimal(byte[] num)
        {
            return DecimalConv.GetDecimal(num, 0, num.Length, false);
        }

        private static bool _isZero(byte[] num)
        {
            if (num[0] == LNXSGNBT && num.Length == 1)
            {
                return true;
            }
            return false;
        }

        private static bool _isInf(byte[] num)
        {
            // && binds tighter than ||, so this reads as either the two bytes FF 65, or a single
            // 00 byte.
            if (num.Length == 2
                && unchecked((int)(num[0])) == unchecked((int)(0xff))
                && num[1] == 101
                || unchecked((int)(num[0])) == 0
                && num.Length == 1)
            {
                return true;
            }
            return false;
        }

        private static bool _isPositive(byte[] num)
        {
            // The zero form 0x80 also has this bit set and so counts as positive.
            if ((num[0] & unchecked((byte)(LNXSGNBT))) != 0)
            {
                return true;
            }
            return false;
        }

        private static byte[] _fromLnxFmt(byte[] num)
        {
            int siz = num.Length;
            byte[] retVal;
            if (_isPositive(num))
            {
                retVal = new byte[siz];
                // Masking off the sign bit and subtracting 65 undoes the + 193 applied by
                // _toLnxFmt. For example, C1 06 becomes {0, 5}.
                retVal[0] = unchecked((byte)(unchecked((int)((num[0] & unchecked((byte)(~LNXSGNBT))))) - LNXEXPBS - 1));
                int i = 1;
                for (; i < siz; i++)
                {
                    retVal[i] = unchecked((byte)(unchecked((int)(num[i])) - 1));
                }
            }
            else
            {
                // A 21-byte negative number whose last byte is not the 0x66 terminator has no
                // terminator to drop, so it keeps its full length.
                if ((siz - 1 == 20) && (unchecked((int)(num[siz - 1])) != unchecked((int)(0x66))))
                {
                    retVal = new byte[siz];
                }
                else
                {
                    // Otherwise the trailing 0x66 is dropped by making the result one byte
                    // shorter. The loop below runs only to that shorter length, so 3E 60 66
                    // decodes back to {0, 5}.
                    retVal = new byte[siz - 1];
                }
                // Complementing first gives back 193 plus the exponent. Masking the low seven bits
                // and subtracting 65 then leaves the exponent, mirroring the positive branch.
                retVal[0] = unchecked((byte)(unchecked((int)(~num[0] & unchecked((byte)(~LNXSGNBT)))) - LNXEXPBS - 1));
                int i = 1;
                for (; i < retVal.Length; i++)
                {
                    retVal[i] = unchecked((byte)(101 - unchecked((int)(num[i]))));
                }
            }
            return retVal;
        }
    }
}
