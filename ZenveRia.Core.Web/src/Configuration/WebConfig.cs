/*
 * Holds the application's settings, filled from appSettings by Load; before Load runs, every
 * property is null, false or 0. String settings are taken as stored, so a missing key leaves its
 * property null. The two flags and the idle timeout fall back to false and 0 instead.
 */
using System.Configuration;

namespace ZenveRia.Core.Web.Configuration
{
    public class WebConfig
    {
        public string ServerUrl { get; private set; }
        public bool LaunchDefaultBrowser { get; private set; }
        public int IdleTimeoutMinutes { get; private set; }
        public string SoftwareVersion { get; private set; }
        public bool UseSsl { get; private set; }
        public string ServerName { get; private set; }
        public string PasswordRecoveryEmail { get; private set; }
        public string SendGridUsername { get; private set; }
        public string SendGridPassword { get; private set; }
        public string DataServiceAddress { get; private set; }

        public void Load()
        {
            var settings = ConfigurationManager.AppSettings;

            ServerUrl = settings["ServerUrl"];
            // bool.TryParse accepts only "true" or "false", ignoring case, so "yes" or "1" reads
            // as false.
            LaunchDefaultBrowser = bool.TryParse(settings["LaunchDefaultBrowser"], out bool launch) && launch;
            // A missing or non-numeric value such as "ten" gives 0.
            IdleTimeoutMinutes = int.TryParse(settings["IdleTimeoutMinutes"], out int idle) ? idle : 0;
            SoftwareVersion = settings["SoftwareVersion"];
            UseSsl = bool.TryParse(settings["UseSsl"], out bool useSsl) && useSsl;
            ServerName = settings["ServerName"];
            PasswordRecoveryEmail = settings["PasswordRecoveryEmail"];
            SendGridUsername = settings["SendGridUsername"];
            SendGridPassword = settings["SendGridPassword"];
            DataServiceAddress = settings["DataServiceAddress"];
        }
    }
}
