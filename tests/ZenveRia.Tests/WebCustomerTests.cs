using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;
using ZenveRia.Core.Data;

namespace ZenveRia.Tests
{
    [Collection("Web")]
    public class WebCustomerTests
    {
        private readonly WebFixture web;
        private readonly DataStore store;

        public WebCustomerTests(WebFixture web)
        {
            this.web = web;
            store = web.NewDataStore();
        }

        /// <summary>
        /// The GUID keeps names unique, because every test shares one database.
        /// </summary>
        private Customer NewCustomer()
        {
            return store.AddCustomer("Customer " + Guid.NewGuid());
        }

        [Fact]
        public async Task ACustomerIsCreatedAndListed()
        {
            HttpClient admin = await web.Admin();
            string name = "Customer " + Guid.NewGuid();

            HttpResponseMessage answer = await WebFixture.PostForm(admin, "/Customer/Create", new() { ["CustomerName"] = name });
            Assert.Equal("/Customer/Index", answer.Headers.Location?.ToString());
            Customer customer = store.GetCustomers().Single(c => c.CustomerName == name);
            Assert.Contains("id=\"customers\"", await admin.GetStringAsync("/Customer/Index"));
            // In the list, each row begins with a link ending in the id, followed by the name; a
            // new customer's row ends in "0".
            Assert.Contains($"{customer.Id}</a>\",\"{name}\",\"0\"", await admin.GetStringAsync("/Customer/GetCustomers"));
        }

        [Fact]
        public async Task ADuplicateNameIsRefused()
        {
            Customer existing = NewCustomer();

            HttpResponseMessage answer = await WebFixture.PostForm(await web.Admin(), "/Customer/Create", new() { ["CustomerName"] = existing.CustomerName });
            // A duplicate name re-shows the form with status 200 rather than redirecting. The
            // apostrophes come back encoded as &#x27;.
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            Assert.Contains($"A customer named &#x27;{existing.CustomerName}&#x27; already exists.", await answer.Content.ReadAsStringAsync());
            // Exactly one record with the name proves the duplicate was not stored.
            Assert.Single(store.GetCustomers(), c => c.CustomerName == existing.CustomerName);
        }

        [Fact]
        public async Task ACustomerIsRenamed()
        {
            Customer customer = NewCustomer();
            HttpClient admin = await web.Admin();
            // The edit form comes pre-filled with the current name.
            Assert.Contains($"value=\"{customer.CustomerName}\"", await admin.GetStringAsync($"/Customer/Edit/{customer.Id}/"));

            HttpResponseMessage answer = await WebFixture.PostForm(admin, $"/Customer/Edit/{customer.Id}/", new() { ["CustomerName"] = customer.CustomerName + " B" });
            Assert.Equal($"/Customer/Details/{customer.Id}", answer.Headers.Location?.ToString());
            Assert.Equal(customer.CustomerName + " B", store.GetCustomer(customer.Id).CustomerName);
        }

        [Fact]
        public async Task TheDetailsShowTheCustomer()
        {
            Customer customer = NewCustomer();

            string page = await (await web.Admin()).GetStringAsync($"/Customer/Details/{customer.Id}/");
            Assert.Contains($"<h1>{customer.CustomerName}</h1>", page);
            Assert.Contains($"<dd>{customer.Id}</dd>", page);
        }

        [Fact]
        public async Task ACustomerIsDeleted()
        {
            Customer customer = NewCustomer();

            HttpResponseMessage answer = await WebFixture.PostForm(await web.Admin(), $"/Customer/Delete/{customer.Id}/", new());
            Assert.Equal("/Customer/Index", answer.Headers.Location?.ToString());
            Assert.Null(store.GetCustomer(customer.Id));
        }
    }
}
