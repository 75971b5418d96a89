/*
 * Starts one web host for the "Web" test collection and gives its tests HTTP visitors. The
 * constructor takes two free loopback ports and writes a copy of the web app's config carrying the
 * database connection string, server URL, server name and SMTP port. It points the app domain at
 * that copy, then adds the first administrator and starts the host. Sign-in and form posts fetch a
 * page for its NCSRF token first, and Dispose stops the host, then the database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;
using ZenveRia.Core.Data;
using ZenveRia.Local.Web;

namespace ZenveRia.Tests
{
    /// <summary>
    /// xUnit builds one WebFixture for all classes marked [Collection("Web")] and does not run
    /// those classes in parallel with each other.
    /// </summary>
    [CollectionDefinition("Web")]
    public class WebCollection : ICollectionFixture<WebFixture>
    {
    }

    // The web as Local.Web starts it: its App.config pointed at the MongoDB stand-in and free ports, the first
    // administrator added, and WebHost started
    public sealed class WebFixture : IDisposable
    {
        private readonly MongoFixture mongo = new MongoFixture();
        private readonly WebHost webHost;

        public WebFixture()
        {
            Url = $"http://127.0.0.1:{FreePort()}";
            SmtpPort = FreePort();
            var settings = new Dictionary<string, string> { { "ServerUrl", Url }, { "ServerName", new Uri(Url).Authority }, { "SendGrid.SmtpPort", SmtpPort.ToString() } };

            XDocument config = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "ZenveRia.Local.Web.dll.config"));
            config.Root.Element("connectionStrings").Element("add").SetAttributeValue("connectionString", mongo.ConnectionString);
            foreach (XElement setting in config.Root.Element("appSettings").Elements("add"))
            {
                // Settings whose key is not in the dictionary keep their value, and a dictionary
                // entry with no matching add element is not added.
                if (settings.TryGetValue((string)setting.Attribute("key"), out string value))
                {
                    setting.SetAttributeValue("value", value);
                }
            }
            string path = Path.Combine(Path.GetTempPath(), $"ZenveRia.Tests.{Guid.NewGuid():N}.config");
            config.Save(path);
            // On the .NET Framework, APP_CONFIG_FILE names the file the configuration system reads
            // for this app domain; it is set before the administrator is added and the host
            // started.
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", path);

            Program.AddFirstAdministrator();
            webHost = new WebHost();
            webHost.Start();
        }

        public string Url { get; }

        public int SmtpPort { get; }

        public DataStore NewDataStore()
        {
            return mongo.NewDataStore();
        }

        // A visitor with its own cookies, who does not follow redirects
        public HttpClient NewVisitor()
        {
            return new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Url) };
        }

        // A visitor signed in as the first administrator
        public async Task<HttpClient> Admin()
        {
            HttpClient visitor = NewVisitor();
            await SignIn(visitor, "admin", "admin");
            return visitor;
        }

        // A visitor signed in as a user of WebJobs.NewUser
        public async Task<HttpClient> SignedIn(IUser user)
        {
            HttpClient visitor = NewVisitor();
            await SignIn(visitor, user.UserName, "secret");
            return visitor;
        }

        // Posts a form, with the visitor's CSRF token
        public static async Task<HttpResponseMessage> PostForm(HttpClient visitor, string url, Dictionary<string, string> fields)
        {
            // Whatever url is posted, the token comes from the login page; it overwrites any NCSRF
            // entry and so changes the caller's dictionary.
            fields["NCSRF"] = await Token(visitor, "/account/login");
            return await visitor.PostAsync(url, new FormUrlEncodedContent(fields));
        }

        // The NCSRF token of the form on the page
        public static async Task<string> Token(HttpClient visitor, string page)
        {
            string html = await visitor.GetStringAsync(page);
            return Regex.Match(html, "name=\"NCSRF\" value=\"([^\"]*)\"").Groups[1].Value;
        }

        // Posts the login form; the answer's redirect
        public static async Task<string> SignIn(HttpClient visitor, string userName, string password)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "NCSRF", await Token(visitor, "/account/login") }, { "Username", userName }, { "Password", password }
            });
            // Null when the answer has no Location; tests read "/" as success and a login URL with
            // an error query as refusal.
            return (await visitor.PostAsync("/account/login", form)).Headers.Location?.ToString();
        }

        public static int FreePort()
        {
            // Port 0 asks the system for an unused port, and the listener stops at once to free it
            // for the host.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            webHost.Stop();
            mongo.Dispose();
        }
    }
}
