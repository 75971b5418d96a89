/*
 * Checks, signed in as the first administrator, the dashboard's JSON, the support page's version
 * text, and a data service address saved through the settings form.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;
using ZenveRia.Core.Data;

namespace ZenveRia.Tests
{
    [Collection("Web")]
    public class WebHomeTests
    {
        private readonly WebFixture web;

        public WebHomeTests(WebFixture web)
        {
            this.web = web;
        }

        [Fact]
        public async Task TheDashboardListsAChamberWithItsValues()
        {
            DataStore store = web.NewDataStore();
            // The Guid keeps this customer's name apart from those of other tests in the same
            // database.
            Chamber chamber = store.AddChamber(store.AddCustomer("Home " + Guid.NewGuid()).Id, "H1");
            SampleChamber.Configure(store, chamber);
            store.AddChamberData(chamber, SampleChamber.Line(DateTime.UtcNow, 21.5, 100, "0"));

            string json = await (await web.Admin()).GetStringAsync("/GetData");
            // The dashboard's JSON links each chamber to its status page by id.
            Assert.Contains("/Chamber/Status/" + chamber.Id, json);
            Assert.Contains("21.5 C; 50.5 %RH", json);
        }

        [Fact]
        public async Task TheSupportPageShowsTheVersion()
        {
            Assert.Contains("ZenveRia version 1.0.0", await (await web.Admin()).GetStringAsync("/Support"));
        }

        [Fact]
        public async Task TheDataServiceAddressIsSavedAndShown()
        {
            HttpClient admin = await web.Admin();
            // A new address per run, so finding it on both pages can only come from this post.
            string address = Guid.NewGuid().ToString("N") + ".example.test";

            HttpResponseMessage answer = await WebFixture.PostForm(admin, "/Settings", new() { ["DataServiceAddress"] = address });
            // A saved form is answered with a redirect home.
            Assert.Equal("/", answer.Headers.Location?.ToString());
            Assert.Contains("value=\"" + address + "\"", await admin.GetStringAsync("/Settings"));
            Assert.Contains("Data service: " + address, await admin.GetStringAsync("/"));
        }
    }
}
