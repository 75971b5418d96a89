using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PasswordHashTool;
using Xunit;
using ZenveRia.Core.Data;
using ZenveRia.Core.Web.Services.Authentication;
using ZenveRia.Core.Web.Services.EmailNotificationServices;

namespace ZenveRia.Tests
{
    public class EmailNotificationTests : IClassFixture<MongoFixture>
    {
        private readonly DataStore store;

        public EmailNotificationTests(MongoFixture mongo)
        {
            store = mongo.NewDataStore();
        }

        [Fact]
        public void DueStatusAndAlarmEmailsAreSentAndCounted()
        {
            Chamber chamber = store.AddChamber("CUST01", "123456");
            SampleChamber.Configure(store, chamber);
            store.AddChamberData(chamber, SampleChamber.Line(DateTime.UtcNow, 25, 100, "HIGH"));
            int smtpPort = WebFixture.FreePort();
            DateTime now = DateTime.UtcNow;

            // Notified a moment ago: nothing is due
            string quiet = AddWatcher(store, "quiet", chamber, smtpPort);
            store.UpdateEmailNotificationTimestamps(quiet, now, now);
            string watcher = AddWatcher(store, "watcher", chamber, smtpPort);

            var service = new EmailNotificationService(store);
            using (var smtp = new SmtpListener(smtpPort))
            {
                service.Start();
                var mails = new List<string>();
                for (int i = 0; i < 2; i++)
                {
                    Assert.True(smtp.Messages.TryTake(out string mail, TimeSpan.FromSeconds(20)));
                    mails.Add(mail);
                }
                service.Stop();

                Assert.All(mails, m => Assert.Contains("watcher@example.test", m));
                Assert.Single(mails, m => m.Contains("Subject: ZenveRia Status: watcher"));
                Assert.Single(mails, m => m.Contains("Subject: ZenveRia ALARM: watcher"));
                Assert.False(smtp.Messages.TryTake(out _, TimeSpan.FromSeconds(1)));
            }

            Assert.Equal(1, store.GetChamber(chamber.Id.ToString()).CurrentStatus.AlarmEmailsSent);
            EmailNotificationSettings settings = store.GetEmailNotificationSettings(watcher);
            Assert.True(settings.LastStatusNotificationTime >= now.AddSeconds(-1));
            Assert.True(settings.LastAlarmNotificationTime >= now.AddSeconds(-1));
        }

        [Fact]
        public void TheStatusEmailIsRecordedWhenTheAlarmEmailFails()
        {
            // A store of its own: the service serves every user of its store
            using var mongo = new MongoFixture();
            DataStore store = mongo.NewDataStore();
            Chamber chamber = store.AddChamber("CUST01", "123456");
            SampleChamber.Configure(store, chamber);
            store.AddChamberData(chamber, SampleChamber.Line(DateTime.UtcNow, 25, 100, "HIGH"));
            int smtpPort = WebFixture.FreePort();
            string watcher = AddWatcher(store, "watcher", chamber, smtpPort);

            var service = new EmailNotificationService(store);
            using (var smtp = new SmtpListener(smtpPort, "Subject: ZenveRia ALARM"))
            {
                service.Start();
                Assert.True(smtp.Messages.TryTake(out string mail, TimeSpan.FromSeconds(20)));
                Assert.Contains("Subject: ZenveRia Status: watcher", mail);
                EmailNotificationSettings settings = store.GetEmailNotificationSettings(watcher);
                for (int i = 0; i < 100 && settings.LastStatusNotificationTime == null; i++)
                {
                    Thread.Sleep(100);
                    settings = store.GetEmailNotificationSettings(watcher);
                }
                service.Stop();

                Assert.NotNull(settings.LastStatusNotificationTime);
                Assert.Null(settings.LastAlarmNotificationTime);
            }
        }

        [Fact]
        public void ADailyStatusAtAnHourSkippedByDaylightSavingTimeIsDueAfterIt()
        {
            // UTC-5, daylight saving time from 2:00 on the second Sunday of March (2025-03-09)
            var rule = TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(DateTime.MinValue.Date, DateTime.MaxValue.Date, TimeSpan.FromHours(1),
                TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 3, 2, DayOfWeek.Sunday),
                TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 11, 1, DayOfWeek.Sunday));
            TimeZoneInfo zone = TimeZoneInfo.CreateCustomTimeZone("Test", TimeSpan.FromHours(-5), "Test", "Test", "Test daylight", new[] { rule });
            var changeDay = new DateTime(2025, 3, 9, 0, 0, 0, DateTimeKind.Utc);

            Assert.False(NotificationSchedule.ShouldSendStatusUpdate(changeDay.AddHours(6).AddMinutes(59), null, NotificationSchedule.DailyMinutes, 2, zone));
            Assert.True(NotificationSchedule.ShouldSendStatusUpdate(changeDay.AddHours(7), null, NotificationSchedule.DailyMinutes, 2, zone));
        }

        private static string AddWatcher(DataStore store, string name, Chamber chamber, int smtpPort)
        {
            var user = new UserIdentity(name, PasswordHashManager.CreateHash("secret")) { Chambers = new List<string> { chamber.Id.ToString() } };
            user.AddClaim("user");
            store.AddUser(user);
            store.SaveEmailNotificationSettings(new EmailNotificationSettings
            {
                UserId = user.UserId.ToString(),
                NotificationEmail1 = name + "@example.test",
                NotificationsEnabled = true,
                StatusUpdateFrequency = NotificationSchedule.HourlyMinutes,
                AlarmNotificationFrequency = 60,
                MaxAlarmEmails = 2,
                SmtpHost = "127.0.0.1",
                SmtpPort = smtpPort
            });
            return user.UserId.ToString();
        }
    }
}
