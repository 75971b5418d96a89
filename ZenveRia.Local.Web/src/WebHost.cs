/*
 * Runs a self-hosted Nancy web server alongside an email notification service. The constructor
 * reads the server URL and the browser-launch flag from WebConfig, and builds the data store from
 * the "DataStore" connection string. Start must run before Stop, because Stop uses the host that
 * Start creates. Start brings up the web server, then the notification service, then optionally
 * the browser.
 */
#region using

using System;
using System.Configuration;
using System.Diagnostics;
using Nancy.Hosting.Self;
using NLog;
using ZenveRia.Core.Data;
using ZenveRia.Core.Web;
using ZenveRia.Core.Web.Configuration;
using ZenveRia.Core.Web.Services.EmailNotificationServices;

#endregion

namespace ZenveRia.Local.Web {
	class WebHost {
		private NancyHost nancyHost;
		private readonly Logger log = LogManager.GetCurrentClassLogger();
		private readonly EmailNotificationService emailNotificationService;

		public WebHost() {
			var webConfig = new WebConfig();
			webConfig.Load();
			ServerUrl = webConfig.ServerUrl;
			LaunchDefaultBrowser = webConfig.LaunchDefaultBrowser;
			var dataStore = new DataStore(ConfigurationManager.ConnectionStrings["DataStore"].ConnectionString, 30);
			emailNotificationService = new EmailNotificationService(dataStore);
		}

		private bool LaunchDefaultBrowser { get; set; }

		private string ServerUrl { get; set; }

		public void Start() {
			// Lets Nancy create the URL reservation itself when the address has none.
			var hostConfiguration = new HostConfiguration {
				UrlReservations = { CreateAutomatically = true }
			};
			nancyHost = new NancyHost(new Uri(ServerUrl), new Bootstrapper(), hostConfiguration);
			nancyHost.Start();
			log.Info("Web server started [{0}]", ServerUrl);
			emailNotificationService.Start();
			log.Info("EmailNotificationService started.");
			if (LaunchDefaultBrowser) {
				// Passing a URL to Process.Start opens it with the system's default handler.
				Process.Start(ServerUrl);
			}
		}

		public void Stop() {
			nancyHost.Stop();
			log.Info("Web server stopped.");
			emailNotificationService.Stop();
			log.Info("EmailNotificationService stopped.");
		}
	}
}
