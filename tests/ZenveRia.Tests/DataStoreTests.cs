using System;
using System.Linq;
using MongoDB.Bson;
using Xunit;
using ZenveRia.Core.Data;
using ZenveRia.Core.Data.Enums;
using ZenveRia.Core.Data.Exceptions;

namespace ZenveRia.Tests
{
    public class DataStoreTests : IClassFixture<MongoFixture>
    {
        private readonly DataStore store;

        public DataStoreTests(MongoFixture mongo)
        {
            store = mongo.NewDataStore();
        }

        [Fact]
        public void CustomersGetUniqueIdsAndATakenNameIsRefused()
        {
            Customer first = store.AddCustomer("Acme " + Guid.NewGuid());
            Customer second = store.AddCustomer("Beta " + Guid.NewGuid());

            Assert.Matches("^[A-Z0-9]{6}$", first.Id);
            Assert.NotEqual(first.Id, second.Id);
            Assert.Equal(first.CustomerName, store.GetCustomer(first.Id).CustomerName);
            Assert.Throws<CustomerExistsException>(() => store.AddCustomer(first.CustomerName));

            second.CustomerName = first.CustomerName;
            Assert.Throws<CustomerExistsException>(() => store.UpdateCustomer(second));
            Assert.NotEqual(first.CustomerName, store.GetCustomer(second.Id).CustomerName);
        }

        [Fact]
        public void AConfigurationIsStoredAndBecomesTheChambersCurrentOne()
        {
            Chamber chamber = store.AddChamber("CUST01", Guid.NewGuid().ToString("N"));
            Config config = SampleChamber.Configure(store, chamber);

            Config current = store.GetChamber(chamber.Id.ToString()).CurrentConfig;
            Assert.Equal(config.Id, current.Id);
            Assert.Equal(new[] { "PV_1", "PV_2", "PV_4" }, current.Inputs.Select(i => i.Tag));
            Assert.Equal(new[] { "Temperature", "Humidity", "Probe" }, current.Inputs.Select(i => i.Name));
            Assert.Equal(new[] { "C", "%RH", "C" }, current.Inputs.Select(i => i.Units));
            Assert.All(current.Inputs, i => Assert.True(i.IsSetPointEnabled));
            Assert.Equal(new[] { "EO_1", "EO_2" }, current.OutputLightTags);
            Assert.Equal(new[] { "EO_3" }, current.OutputEventTags);
            Assert.Equal(new[] { "Alm_1_Alarm" }, current.AlarmsTags);
            Assert.Equal(SampleChamber.DataTags, store.GetChamberConfiguration(config.Id).Configuration);
        }

        [Fact]
        public void DataLinesFillDeviceDataAndChamberDataAndRollOver()
        {
            Chamber chamber = store.AddChamber("CUST01", Guid.NewGuid().ToString("N"));
            Config config = SampleChamber.Configure(store, chamber);
            var start = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);

            for (int minute = 0; minute <= DeviceData.DataSize; minute++)
            {
                store.AddChamberData(chamber, SampleChamber.Line(start.AddMinutes(minute), 20 + minute * 0.5, 100, "OFF"));
            }

            var devices = store.GetChamberData(chamber.Id, start, start.AddDays(1)).ToList();
            Assert.Equal(new[] { DeviceData.DataSize, 1 }, devices.Select(d => d.Count));
            Assert.Equal(new[] { start, start.AddMinutes(DeviceData.DataSize) }, devices.Select(d => d.Timestamp));
            Assert.Equal(SampleChamber.Line(start.AddMinutes(1), 20.5, 100, "OFF"), devices[0].DataSamples[1]);
            Assert.All(devices, d => Assert.Equal(config.Id, d.ConfigId));

            var readable = store.GetChamberDataReadable(chamber.Id).ToList();
            Assert.Equal(2, readable.Count);
            Assert.Equal(DeviceData.DataSize, readable[0].Count);
            Assert.Equal(20500, readable[0].Inputs["PV_1"].Values[1]);
            Assert.Equal(25000, readable[0].Inputs["PV_1"].SetPoints[1]);
            Assert.Equal(31000, readable[0].Inputs["PV_4"].SetPoints[1]);
            Assert.Equal(100000, readable[0].Lights["EO_1"].Values[1]);
            Assert.Equal(start.AddMinutes(DeviceData.DataSize), store.GetLastChamberDataReadable(chamber.Id).Timestamp);

            // A new configuration starts new containers
            SampleChamber.Configure(store, chamber);
            store.AddChamberData(chamber, SampleChamber.Line(start.AddMinutes(DeviceData.DataSize + 1), 21, 100, "OFF"));
            Assert.Equal(3, store.GetChamberData(chamber.Id, start, start.AddDays(1)).Count());
            Assert.Equal(3, store.GetChamberDataReadableCount(chamber.Id));
        }

        [Fact]
        public void ChartQueriesReturnTheContainersAskedFor()
        {
            Chamber chamber = store.AddChamber("CUST01", Guid.NewGuid().ToString("N"));
            SampleChamber.Configure(store, chamber);
            var start = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
            for (int minute = 0; minute < 3; minute++)
            {
                store.AddChamberData(chamber, SampleChamber.Line(start.AddMinutes(minute), 20, 100, "OFF"));
            }
            store.AddChamberData(chamber, SampleChamber.Line(start.AddHours(5), 20, 100, "OFF"));
            long epoch = (long)(start - DateTime.UnixEpoch).TotalSeconds;

            var extents = store.GetChamberDataReadableLimited(chamber.Id, new[] { epoch + 60, epoch + 120 }).ToList();
            Assert.Equal(start, Assert.Single(extents).Timestamp);
            Assert.Equal(3, extents[0].Count);
            Assert.Null(extents[0].Inputs);

            var slices = store.GetChamberDataReadable(chamber.Id, new[] { epoch }, new[] { "PV_2" }).ToList();
            Assert.Equal(new[] { "PV_2" }, Assert.Single(slices).Inputs.Keys);
            Assert.Equal(50500, slices[0].Inputs["PV_2"].Values[2]);
            Assert.NotNull(slices[0].Lights["EO_3"].Values);
        }

        [Fact]
        public void TheChambersStatusFollowsTheData()
        {
            Chamber chamber = store.AddChamber("CUST01", Guid.NewGuid().ToString("N"));
            SampleChamber.Configure(store, chamber);
            var minute = new DateTime(2026, 3, 1, 8, 30, 0, DateTimeKind.Utc);

            store.AddChamberData(chamber, SampleChamber.Line(minute, 22.5, 100, "ON"));
            ChamberStatus status = store.GetChamber(chamber.Id.ToString()).CurrentStatus;
            Assert.Equal("22.5", status.DataValues[0]);
            Assert.Equal("31.0", status.SetPoints[3]);
            Assert.Equal(LightStatus.On, status.LightStatus);
            Assert.True(status.AlarmStatus);
            Assert.Equal("Run", status.ProgramMode);

            store.AddChamberData(chamber, SampleChamber.Line(minute.AddMinutes(1), 22.5, 0, "OFF"));
            status = store.GetChamber(chamber.Id.ToString()).CurrentStatus;
            Assert.Equal(LightStatus.Off, status.LightStatus);
            Assert.False(status.AlarmStatus);
            Assert.Equal(minute.AddMinutes(1), status.Timestamp.ToUniversalTime());
        }

        [Fact]
        public void SessionsAndResetTokensAreFoundUntilRemoved()
        {
            Guid userId = Guid.NewGuid();

            Guid session = store.CreateUserSession(userId);
            Guid token = store.CreatePasswordResetToken(userId);
            Assert.Equal(userId, store.GetUserForSession(session));
            Assert.Equal(userId, store.GetUserForResetToken(token));
            Assert.Null(store.GetUserForSession(token));
            Assert.Null(store.GetUserForResetToken(session));

            store.RemoveUserSession(userId);
            store.RemoveResetToken(userId);
            Assert.Null(store.GetUserForSession(session));
            Assert.Null(store.GetUserForResetToken(token));
        }

        [Fact]
        public void NotificationTimestampsSurviveASaveAndAlarmCountsReset()
        {
            string userId = Guid.NewGuid().ToString();
            var sent = new DateTime(2026, 3, 1, 6, 0, 0, DateTimeKind.Utc);
            store.SaveEmailNotificationSettings(new EmailNotificationSettings { UserId = userId, MaxAlarmEmails = 3 });
            store.UpdateEmailNotificationTimestamps(userId, sent, sent.AddHours(1));
            store.SaveEmailNotificationSettings(new EmailNotificationSettings { UserId = userId, MaxAlarmEmails = 5 });

            EmailNotificationSettings settings = store.GetEmailNotificationSettings(userId);
            Assert.Equal(5, settings.MaxAlarmEmails);
            Assert.Equal(sent, settings.LastAlarmNotificationTime);
            Assert.Equal(sent.AddHours(1), settings.LastStatusNotificationTime);

            Chamber chamber = store.AddChamber("CUST01", Guid.NewGuid().ToString("N"));
            store.UpdateChamberAlarmEmailsSent(chamber.Id.ToString(), 2);
            Assert.Equal(2, store.GetChamber(chamber.Id.ToString()).CurrentStatus.AlarmEmailsSent);
            store.ResetAlarmEmailsSent();
            Assert.Equal(0, store.GetChamber(chamber.Id.ToString()).CurrentStatus.AlarmEmailsSent);
        }
    }
}
