#region using

using System;
using System.Configuration;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using PasswordHashTool;
using ZenveRia.Core.Data;
using ZenveRia.Core.Web.Services.Authentication;

#endregion

namespace ZenveRia.Local.Web {
	class Program {
		static void Main(string[] args) {
			AddFirstAdministrator();

			var webHost = new WebHost();
			webHost.Start();

			// Run until Ctrl+C or the service manager stops the process (SIGTERM, held off until the web host is stopped)
			var stopped = new ManualResetEventSlim();
			// Cancelling keeps the process alive so that webHost.Stop still runs.
			Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };
			AppDomain.CurrentDomain.ProcessExit += (sender, e) => stopped.Set();
			using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopped.Set(); });
			stopped.Wait();

			// Reached after any of the three signals; SIGTERM stays registered until Main returns.
			webHost.Stop();
		}

		// A new install has no user to sign in with: add the site administrator named in App.config
		internal static void AddFirstAdministrator() {
			var settings = ConfigurationManager.AppSettings;
			var dataStore = new DataStore(ConfigurationManager.ConnectionStrings["DataStore"].ConnectionString, 30);
			// Any existing user, enabled or not, means setup is done. Only an empty store gets the
			// first administrator.
			if (dataStore.GetUsers().Any()) {
				return;
			}

			var customer = dataStore.AddCustomer(settings["FirstCustomerName"]);
			// Hashed here because this constructor expects a hash.
			var administrator = new UserIdentity(settings["FirstAdminUserName"], PasswordHashManager.CreateHash(settings["FirstAdminPassword"])) {
				CustomerId = customer.Id
			};
			administrator.AddClaim("user");
			// With admin, CanManageUser is true for every user.
			administrator.AddClaim("admin");
			new UserStore(dataStore).AddUser(administrator);
		}
	}
}
