/*
 * Holds one user's email notification preferences, the SMTP server values and the times of the
 * last alarm and status emails, and turns the four address fields into one recipient list.
 */
using System;
using System.Collections.Generic;

namespace ZenveRia.Core.Data
{
    public class EmailNotificationSettings
    {
        public string UserId { get; set; }
        public string NotificationEmail1 { get; set; }
        public string NotificationEmail2 { get; set; }
        public string NotificationEmail3 { get; set; }
        public string NotificationEmail4 { get; set; }
        public int StatusUpdateFrequency { get; set; }
        public bool NotificationsEnabled { get; set; }
        public int AlarmNotificationFrequency { get; set; }
        public int InitialHour { get; set; }
        public DayOfWeek? InitialDayOfWeek { get; set; }
        public int MaxAlarmEmails { get; set; }
        public DateTime? LastAlarmNotificationTime { get; set; }
        public DateTime? LastStatusNotificationTime { get; set; }
        public string SmtpHost { get; set; }
        public int? SmtpPort { get; set; }
        public string SmtpUsername { get; set; }
        public string SmtpPassword { get; set; }

        /// <summary>
        /// Returns the usable addresses in field order 1 to 4, each trimmed; for example the values
        /// " x ", null, "", "y" give the list "x", "y". Duplicates are kept.
        /// </summary>
        public IReadOnlyList<string> GetRecipientAddresses()
        {
            var addresses = new List<string>(4);
            AddRecipient(addresses, NotificationEmail1);
            AddRecipient(addresses, NotificationEmail2);
            AddRecipient(addresses, NotificationEmail3);
            AddRecipient(addresses, NotificationEmail4);

            return addresses;
        }

        private static void AddRecipient(ICollection<string> addresses, string value)
        {
            // Null, empty and whitespace-only values are skipped, so the list can be empty.
            if (!string.IsNullOrWhiteSpace(value))
                addresses.Add(value.Trim());
        }
    }
}
