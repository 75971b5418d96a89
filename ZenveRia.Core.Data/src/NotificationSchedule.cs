using System;
using MongoDB.Bson;

namespace ZenveRia.Core.Data
{
    // Pure decision helpers for the status/alarm email schedulers. They take only
    // value types so they can be unit tested without a DataStore, SMTP, or the clock.
    // All DateTimes are handled as UTC instants; initialHour/localTimeZone are only
    // used to resolve "at this local hour on this weekday" into one of those instants.
    public static class NotificationSchedule
    {
        /// <summary>
        /// Interval lengths in minutes: 1440 = 24 × 60, 10080 = 7 × 1440, 20160 = 14 × 1440.
        /// </summary>
        public const int HourlyMinutes = 60;
        public const int DailyMinutes = 1440;
        public const int WeeklyMinutes = 10080;
        public const int FourteenDayMinutes = 20160;

        public static bool ShouldSendStatusUpdate(
            DateTime utcNow,
            DateTime? lastStatusNotificationUtc,
            int frequencyMinutes,
            int initialHourLocal,
            TimeZoneInfo localTimeZone,
            DayOfWeek? initialDayOfWeekLocal = null)
        {
            utcNow = AsUtc(utcNow);
            lastStatusNotificationUtc = AsUtc(lastStatusNotificationUtc);

            DateTime dueTimeUtc;
            // Any frequency under a day is treated as hourly: 15, 90 or 720 minutes all send at
            // most once per local clock hour, at its top.
            if (frequencyMinutes < DailyMinutes)
            {
                // Hourly: due at the top of the current local hour we're in
                dueTimeUtc = StartOfLocalHourUtc(utcNow, localTimeZone);
            }
            else
            {
                // Integer division truncates: 2880 gives 2 days, 2000 gives 1, 20160 gives 14.
                int daysBetweenSends = frequencyMinutes / DailyMinutes;
                // A weekday is only honoured from weekly up; a daily schedule ignores
                // initialDayOfWeekLocal.
                bool pinnedToWeekday = frequencyMinutes >= WeeklyMinutes && initialDayOfWeekLocal.HasValue;

                // With no prior send and today's hour already passed, the due time lies in the
                // past, so the first send goes out immediately.
                if (!lastStatusNotificationUtc.HasValue)
                {
                    // No prior send: the very next occurrence of the schedule
                    dueTimeUtc = pinnedToWeekday
                        ? LocalDateTimeForWeekdayOnOrAfter(utcNow, initialDayOfWeekLocal.Value, initialHourLocal, localTimeZone)
                        : LocalHourToUtcDateTime(utcNow, initialHourLocal, localTimeZone);
                }
                else
                {
                    // Anchor on the most recent occurrence of the schedule at/before the last send
                    DateTime anchorOccurrence = pinnedToWeekday
                        ? LocalDateTimeForWeekdayOnOrBefore(lastStatusNotificationUtc.Value, initialDayOfWeekLocal.Value, initialHourLocal, localTimeZone)
                        : LocalHourToUtcDateTime(lastStatusNotificationUtc.Value, initialHourLocal, localTimeZone);

                    // If the last send happened at/after that occurrence, it was the send for
                    // THIS week, so the next is one full interval later. Otherwise the schedule
                    // hasn't come up yet (e.g. dated weekly report, last sent three days ago) and
                    // the anchor occurrence itself is the due time. DST-safe since both are UTC.
                    dueTimeUtc = lastStatusNotificationUtc.Value >= anchorOccurrence
                        ? anchorOccurrence.AddDays(daysBetweenSends)
                        : anchorOccurrence;
                }
            }

            if (utcNow < dueTimeUtc)
                return false;

            // Never send more than once per schedule window (e.g. floor-to-hour for hourly sends)
            if (lastStatusNotificationUtc.HasValue && lastStatusNotificationUtc.Value >= dueTimeUtc)
                return false;

            return true;
        }

        public static bool ShouldSendAlarmNotification(
            DateTime utcNow,
            DateTime? lastAlarmNotificationUtc,
            int alarmFrequencyMinutes,
            bool anyAlarmChambers)
        {
            // A null last-send time counts as an infinite gap, so the first alarm goes out as soon
            // as any chamber is in alarm.
            return anyAlarmChambers && IntervalHasElapsed(AsUtc(utcNow), AsUtc(lastAlarmNotificationUtc), alarmFrequencyMinutes);
        }

        // A DateTime with DateTimeKind.Unspecified from client code is assumed to already be UTC
        public static DateTime AsUtc(DateTime value)
        {
            switch (value.Kind)
            {
                case DateTimeKind.Utc:
                    return value;
                case DateTimeKind.Local:
                    return value.ToUniversalTime();
                default:
                    return DateTime.SpecifyKind(value, DateTimeKind.Utc);
            }
        }

        public static DateTime? AsUtc(DateTime? value)
        {
            return value.HasValue ? AsUtc(value.Value) : null;
        }

        // Interprets localHour on the local calendar date that utcNow falls on, returns UTC
        public static DateTime LocalHourToUtcDateTime(DateTime utcNow, int localHour, TimeZoneInfo localTimeZone)
        {
            return LocalDateAndHourToUtc(ToLocalDate(utcNow, localTimeZone), localHour, localTimeZone);
        }

        // The top of the local hour utcNow currently falls within, returns its UTC instant
        public static DateTime StartOfLocalHourUtc(DateTime utcNow, TimeZoneInfo localTimeZone)
        {
            DateTime localNow = TimeZoneInfo.ConvertTimeFromUtc(AsUtc(utcNow), localTimeZone);
            return LocalDateAndHourToUtc(localNow.Date, localNow.Hour, localTimeZone);
        }

        public static DateTime LocalDateTimeForWeekdayOnOrAfter(
            DateTime referenceUtc, DayOfWeek targetDayOfWeek, int localHour, TimeZoneInfo localTimeZone)
        {
            DateTime localDate = ToLocalDate(referenceUtc, localTimeZone);
            // E.g. Friday (5) to Monday (1): (1 - 5 + 7) % 7 = 3 days ahead; the same weekday
            // gives 0.
            int forwardDays = ((int)targetDayOfWeek - (int)localDate.DayOfWeek + 7) % 7;
            return LocalDateAndHourToUtc(localDate.AddDays(forwardDays), localHour, localTimeZone);
        }

        public static DateTime LocalDateTimeForWeekdayOnOrBefore(
            DateTime referenceUtc, DayOfWeek targetDayOfWeek, int localHour, TimeZoneInfo localTimeZone)
        {
            DateTime localDate = ToLocalDate(referenceUtc, localTimeZone);
            // E.g. Friday (5) back to Monday (1): (5 - 1 + 7) % 7 = 4 days back; the same weekday
            // gives 0.
            int backwardDays = ((int)localDate.DayOfWeek - (int)targetDayOfWeek + 7) % 7;
            return LocalDateAndHourToUtc(localDate.AddDays(-backwardDays), localHour, localTimeZone);
        }

        private static DateTime ToLocalDate(DateTime utcInstant, TimeZoneInfo localTimeZone)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(AsUtc(utcInstant), localTimeZone).Date;
        }

        private static DateTime LocalDateAndHourToUtc(DateTime localDate, int localHour, TimeZoneInfo localTimeZone)
        {
            // ConvertTimeToUtc throws when the Kind is Local or Utc and does not match the zone,
            // so the kind is cleared before conversion.
            DateTime localDateTime = DateTime.SpecifyKind(localDate.AddHours(localHour), DateTimeKind.Unspecified);
            // An hour skipped by the change to daylight saving time: the first hour after it
            if (localTimeZone.IsInvalidTime(localDateTime))
            {
                localDateTime = localDateTime.AddHours(1);
            }
            // An hour repeated by the change back to standard time is read as standard time, i.e.
            // the later of the two instants.
            return TimeZoneInfo.ConvertTimeToUtc(localDateTime, localTimeZone);
        }

        public static int LocalHourToUtcHour(DateTime utcNow, int localHour, TimeZoneInfo localTimeZone)
        {
            // Hour-of-day only: display the UTC hour that localHour currently maps to.
            return LocalHourToUtcDateTime(utcNow, localHour, localTimeZone).Hour;
        }

        public static bool ShouldResetAlarmEmailCount(bool alarmActive)
        {
            return !alarmActive;
        }

        public static int ReadAlarmEmailsSent(BsonDocument currentStatus)
        {
            if (currentStatus == null || !currentStatus.Contains("AlarmEmailsSent"))
                return 0;

            BsonValue alarmEmailsSent = currentStatus["AlarmEmailsSent"];
            // Int64 and Double are accepted as well as Int32; casts truncate (2.9 gives 2), and
            // any other type reads as 0.
            if (alarmEmailsSent.IsInt32)
                return alarmEmailsSent.AsInt32;
            if (alarmEmailsSent.IsInt64)
                return (int)alarmEmailsSent.AsInt64;
            if (alarmEmailsSent.IsDouble)
                return (int)alarmEmailsSent.AsDouble;
            return 0;
        }

        public static bool ChamberQualifiesForAlarmEmail(BsonDocument currentStatus, int maxAlarmEmails)
        {
            // A cap of zero or less turns alarm emails off for every chamber.
            if (currentStatus == null || maxAlarmEmails <= 0)
                return false;

            // Only a BSON boolean true qualifies; a string "true" or the number 1 does not.
            if (!currentStatus.Contains("AlarmStatus") || !currentStatus["AlarmStatus"].IsBoolean || !currentStatus["AlarmStatus"].AsBoolean)
                return false;

            return ReadAlarmEmailsSent(currentStatus) < maxAlarmEmails;
        }

        private static bool IntervalHasElapsed(DateTime utcNow, DateTime? lastSentUtc, int frequencyMinutes)
        {
            TimeSpan elapsed = lastSentUtc.HasValue ? (utcNow - lastSentUtc.Value) : TimeSpan.MaxValue;
            return elapsed.TotalMinutes >= frequencyMinutes;
        }
    }
}
