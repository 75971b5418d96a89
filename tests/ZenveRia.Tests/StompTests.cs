using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using ZenveRia.Client;
using ZenveRia.Core.Data;
using ZenveRia.Core.Service;
using ZenveRia.Core.Service.Enums;
using ZenveRia.Local.Service;

namespace ZenveRia.Tests
{
    public class StompTests : IClassFixture<MongoFixture>, IDisposable
    {
        private readonly MongoFixture mongo;
        private readonly DataStore store;
        private readonly int port = WebFixture.FreePort();
        private readonly CoreStompBrokerService broker;

        public StompTests(MongoFixture mongo)
        {
            this.mongo = mongo;
            store = mongo.NewDataStore();
            broker = new CoreStompBrokerService(NullLogger<CoreStompBrokerService>.Instance, new CoreServiceConfig(Configuration("CoreService:StompPort", port.ToString())));
            broker.StartAsync(CancellationToken.None).Wait();
            // The broker starts listening on a thread of its own
            SpinWait.SpinUntil(() =>
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return true;
                    }
                }
                catch (SocketException)
                {
                    return false;
                }
            }, TimeSpan.FromSeconds(10));
        }

        public void Dispose()
        {
            broker.StopAsync(CancellationToken.None).Wait();
        }

        [Fact]
        public void TheClientsSampleFileIsStoredThroughTheCoreService()
        {
            string customerId = store.AddCustomer("Acme " + Guid.NewGuid()).Id;

            TestClient.Test4("localhost", port, "SampleData.csv", false, customerId, "123456", 0);

            Chamber chamber = store.GetChamberBySerialNumber(customerId, "123456");
            Assert.Equal(new[] { "PV_1", "PV_2", "PV_3", "PV_4", "PV_5" }, chamber.CurrentConfig.Inputs.Select(i => i.Tag));
            Assert.Equal(new[] { "EO_1", "EO_2" }, chamber.CurrentConfig.OutputLightTags);
            Assert.Equal("26.4", chamber.CurrentStatus.DataValues[0]);
            Assert.True(chamber.CurrentStatus.AlarmStatus);
            DeviceData data = Assert.Single(store.GetChamberData(chamber.Id, DateTime.MinValue, DateTime.MaxValue));
            Assert.Equal(12, data.Count);
            Assert.Equal(12, store.GetLastChamberDataReadable(chamber.Id).Count);
        }

        [Fact]
        public void AnUnknownCustomerAnExpiredChamberAndASendBeforeConnectGetAnError()
        {
            string customerId = store.AddCustomer("Acme " + Guid.NewGuid()).Id;
            Chamber expired = store.AddChamber(customerId, "999");
            expired.ExpirationDate = DateTime.UtcNow.AddDays(-1);
            store.UpdateChamber(expired);

            Assert.Equal(Command.ERROR, Connect("NOBODY", "123456").Command);

            Assert.Equal(Command.ERROR, Connect(customerId, "999").Command);

            using (var client = new TcpClient("localhost", port))
            {
                var stream = new StompStream(client.GetStream());
                new StompFrame(Command.SEND, new Dictionary<string, string> { { "destination", "/data" } }, "1,2,3").Write(stream);
                Assert.Equal(Command.ERROR, StompFrame.Read(stream).Command);
            }
        }

        [Fact]
        public void TheDataServiceServesATlsSession()
        {
            string customerId = store.AddCustomer("Acme " + Guid.NewGuid()).Id;
            int tlsPort = WebFixture.FreePort();
            var config = new DataServiceConfig(Configuration("DataService:IsSecure", "true", "DataService:ServerPort", tlsPort.ToString()));
            var service = new DataService(config);
            service.Start();
            try
            {
                TestClient.Test4("localhost", tlsPort, "SampleData.csv", true, customerId, "4711", 0);
            }
            finally
            {
                service.Stop();
            }

            Assert.Equal("26.4", store.GetChamberBySerialNumber(customerId, "4711").CurrentStatus.DataValues[0]);
        }

        [Fact]
        public void TheClientStopsReadingWhenTheServerClosesMidFrame()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            sock.Connect(listener.LocalEndpoint);
            using (TcpClient server = listener.AcceptTcpClient())
            {
                server.GetStream().Write(Encoding.UTF8.GetBytes("CONNECTED\n"));
            }
            listener.Stop();

            Task<string> read = Task.Run(() => TestClient.ReadUntilNull(sock));
            Assert.True(read.Wait(TimeSpan.FromSeconds(5)));
            Assert.Equal("CONNECTED\n", read.Result);
        }

        private StompFrame Connect(string customerId, string chamber)
        {
            using (var client = new TcpClient("localhost", port))
            {
                var stream = new StompStream(client.GetStream());
                var connect = new StompFrame(Command.CONNECT, null, string.Empty);
                connect.SetAuthentication(customerId, chamber);
                connect.Write(stream);
                return StompFrame.Read(stream);
            }
        }

        private IConfiguration Configuration(params string[] keysAndValues)
        {
            var values = new Dictionary<string, string> { { "ConnectionStrings:DataStore", mongo.ConnectionString } };
            for (int i = 0; i < keysAndValues.Length; i += 2)
            {
                values[keysAndValues[i]] = keysAndValues[i + 1];
            }
            return new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        }
    }
}
