/*
 * Once started, a timer fires at once and then every minute. Each round takes every enabled user
 * who has notification settings and gathers the chambers that user may see. NotificationSchedule
 * then decides whether a status mail, an alarm mail or both are due. Each mail is an HTML table of
 * the chambers' current status, sent over SMTP to every recipient in the settings. A per-chamber
 * count of alarm mails is raised with each alarm mail and reset once the alarm clears, and the
 * times of the last mails are saved for later rounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading;
using MongoDB.Bson;
using NLog;
using ZenveRia.Core.Data;
using ZenveRia.Core.Web.Services.Authentication;

namespace ZenveRia.Core.Web.Services.EmailNotificationServices
{
    /// <summary>
    /// Every minute, sends each user's status e-mail and alarm e-mail when their settings make them due.
    /// </summary>
    public class EmailNotificationService
    {
        private readonly DataStore dataStore;
        private readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Taken only with Monitor.TryEnter in the timer callback, so it keeps rounds apart but not
        /// direct SendNotification calls.
        /// </summary>
        private readonly object sending = new object();
        private Timer timer;

        public EmailNotificationService(DataStore dataStore)
        {
            this.dataStore = dataStore;
        }

        public void Start()
        {
            // A round that outlasts the minute lets the next tick pass
            timer = new Timer(_ =>
            {
                if (Monitor.TryEnter(sending))
                {
                    try
                    {
                        // Failures are caught per user inside; only a failure to read the user
                        // list gets here, and finally still frees the lock.
                        SendDueNotifications();
                    }
                    finally
                    {
                        Monitor.Exit(sending);
                    }
                }
            }, null, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }

        /// <summary>
        /// Throws InvalidOperationException before building the mail when there are no recipients
        /// or no SMTP host; errors from Send reach the caller.
        /// </summary>
        public void SendNotification(IUser user, EmailNotificationSettings settings, List<BsonDocument> chambers, string title)
        {
            IReadOnlyList<string> recipients = settings.GetRecipientAddresses();
            if (recipients.Count == 0)
            {
                throw new InvalidOperationException("No notification e-mail address is set.");
            }
            if (string.IsNullOrWhiteSpace(settings.SmtpHost))
            {
                throw new InvalidOperationException("No SMTP server is set.");
            }

            var body = new StringBuilder();
            body.Append($"<h2>ZenveRia {WebUtility.HtmlEncode(title)}</h2><table border=\"1\">");
            body.Append("<tr><th>Chamber</th><th>Time</th><th>Mode</th><th>Values</th><th>Set points</th><th>Lights</th><th>Alarm</th></tr>");
            foreach (BsonDocument chamber in chambers)
            {
                // A chamber without CurrentStatus gets an empty document, and each missing field
                // becomes "", so its cells show empty.
                BsonDocument status = chamber.GetValue("CurrentStatus", new BsonDocument()).AsBsonDocument;
                body.Append("<tr>");
                foreach (BsonValue cell in new[] { chamber.GetValue("Name", ""), status.GetValue("Timestamp", ""), status.GetValue("ProgramMode", ""),
                    status.GetValue("DataValues", ""), status.GetValue("SetPoints", ""), status.GetValue("LightStatus", ""), status.GetValue("AlarmStatus", "") })
                {
                    // Every cell is HTML-encoded, so a chamber named "<b>" shows as text.
                    body.Append($"<td>{WebUtility.HtmlEncode(cell.ToString())}</td>");
                }
                body.Append("</tr>");
            }
            body.Append("</table>");

            // An SMTP user name containing '@' is the sender; any other, or none, falls back to
            // the first recipient.
            string sender = settings.SmtpUsername != null && settings.SmtpUsername.Contains('@') ? settings.SmtpUsername : recipients[0];
            // Port 25 is used when the settings give none; the message and the client are both
            // disposed after sending.
            using (var message = new MailMessage { From = new MailAddress(sender), Subject = $"ZenveRia {title}: {user.UserName}", Body = body.ToString(), IsBodyHtml = true })
            using (var client = new SmtpClient(settings.SmtpHost, settings.SmtpPort ?? 25))
            {
                foreach (string recipient in recipients)
                {
                    message.To.Add(recipient);
                }
                if (!string.IsNullOrEmpty(settings.SmtpUsername))
                {
                    client.Credentials = new NetworkCredential(settings.SmtpUsername, settings.SmtpPassword);
                }
                client.Send(message);
            }
        }

        private void SendDueNotifications()
        {
            DateTime now = DateTime.UtcNow;
            // Disabled users get no mail, and their saved times stay unchanged.
            foreach (User user in dataStore.GetUsers().Where(u => u.Enabled))
            {
                try
                {
                    SendDueNotifications(user, now);
                }
                catch (Exception ex)
                {
                    // One user's failure, such as an unreachable SMTP host, is logged, and the
                    // round goes on with the next user.
                    log.Error(ex, "Failed to send notifications to user " + user.UserName);
                }
            }
        }

        private void SendDueNotifications(User user, DateTime now)
        {
            EmailNotificationSettings settings = dataStore.GetEmailNotificationSettings(user.UserId.ToString());
            if (settings == null)
            {
                return;
            }

            // Unlike the mail body, the alarm steps below index CurrentStatus directly; an
            // exception there still reaches the finally block and then the per-user catch.
            List<BsonDocument> chambers = new UserIdentity(user).GetChambers(dataStore).Select(c => c.ToBsonDocument()).ToList();
            DateTime? lastStatus = settings.LastStatusNotificationTime;
            DateTime? lastAlarm = settings.LastAlarmNotificationTime;

            // The schedule uses the last status time, the frequency, the start hour in the
            // server's local time zone and the start weekday.
            if (settings.NotificationsEnabled && NotificationSchedule.ShouldSendStatusUpdate(now, lastStatus,
                settings.StatusUpdateFrequency, settings.InitialHour, TimeZoneInfo.Local, settings.InitialDayOfWeek))
            {
                SendNotification(user, settings, chambers, "Status");
                // This is the round's start time, the same for every user in the round.
                lastStatus = now;
            }

            // What was sent is recorded, even when a later step fails
            try
            {
                // Only chambers that qualify, given their status and MaxAlarmEmails, are listed in
                // the alarm mail.
                var alarmChambers = chambers.Where(c => NotificationSchedule.ChamberQualifiesForAlarmEmail(c["CurrentStatus"].AsBsonDocument, settings.MaxAlarmEmails)).ToList();
                if (NotificationSchedule.ShouldSendAlarmNotification(now, lastAlarm, settings.AlarmNotificationFrequency, alarmChambers.Any()))
                {
                    SendNotification(user, settings, alarmChambers, "ALARM");
                    lastAlarm = now;
                    foreach (BsonDocument chamber in alarmChambers)
                    {
                        // The count comes from the status loaded at the start of the round and is
                        // raised by one; a chamber at 2 is written as 3.
                        dataStore.UpdateChamberAlarmEmailsSent(chamber["_id"].ToString(), NotificationSchedule.ReadAlarmEmailsSent(chamber["CurrentStatus"].AsBsonDocument) + 1);
                    }
                }

                // A chamber whose alarm has cleared may be reported again
                foreach (BsonDocument chamber in chambers)
                {
                    BsonDocument status = chamber["CurrentStatus"].AsBsonDocument;
                    // Writes only when the stored count is above 0, so chambers already at 0 cause
                    // no update.
                    if (NotificationSchedule.ShouldResetAlarmEmailCount(status["AlarmStatus"].AsBoolean) && NotificationSchedule.ReadAlarmEmailsSent(status) > 0)
                    {
                        dataStore.UpdateChamberAlarmEmailsSent(chamber["_id"].ToString(), 0);
                    }
                }
            }
            finally
            {
                // Saved only when a time changed this round; note that the alarm time comes before
                // the status time.
                if (lastStatus != settings.LastStatusNotificationTime || lastAlarm != settings.LastAlarmNotificationTime)
                {
                    dataStore.UpdateEmailNotificationTimestamps(user.UserId.ToString(), lastAlarm, lastStatus);
                }
            }
        }
    }
}
