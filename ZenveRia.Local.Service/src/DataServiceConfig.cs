using System.Net;
using Microsoft.Extensions.Configuration;

namespace ZenveRia.Local.Service
{
    /// <summary>
    /// Binds the "DataService" section and the "DataStore" connection string once, at construction;
    /// every value is read-only afterwards.
    /// </summary>
    public class DataServiceConfig
    {
        private const int ServerPortNonSsl = 61613;
        private const int ServerPortSsl = 61614;

        /// <summary>
        /// Configuration is populated directly in constructor from injected IConfiguration
        /// </summary>
        /// <param name="configuration">Injected configuration instance</param>
        public DataServiceConfig(IConfiguration configuration)
        {
            var section = configuration.GetSection("DataService");
            UseSsl = section.GetValue("IsSecure", false);
            // UseSsl must be read first because it picks the default port: 61614 when IsSecure is
            // true, 61613 otherwise. An explicit ServerPort overrides both.
            ServerPort = section.GetValue("ServerPort", UseSsl ? ServerPortSsl : ServerPortNonSsl);
            // Missing keys take these defaults. A value that cannot be converted makes GetValue
            // throw, so startup fails.
            SocketTimeout = section.GetValue("SocketTimeout", 120000);
            ExpirationDays = section.GetValue("ExpirationDays", 0);
            var serverAddressStr = section.GetValue("ServerAddress", "localhost");
            
            // Handle "localhost" and invalid IP addresses - bind to the loopback interface
            if (string.IsNullOrEmpty(serverAddressStr) || 
                serverAddressStr.Equals("localhost", System.StringComparison.OrdinalIgnoreCase))
            {
                ServerAddress = IPAddress.Loopback;
            }
            else if (!IPAddress.TryParse(serverAddressStr, out var parsedAddress))
            {
                // If parsing fails, use Loopback to avoid startup failure
                ServerAddress = IPAddress.Loopback;
            }
            else
            {
                ServerAddress = parsedAddress;
            }
            
            // The local MongoDB URL is used only when no "DataStore" connection string exists.
            ConnectionString = configuration.GetConnectionString("DataStore") ?? "mongodb://localhost/zenveria";
        }

        public bool UseSsl { get; }

        public string ConnectionString { get; }

        public IPAddress ServerAddress { get; }

        public int ServerPort { get; }

        public int SocketTimeout { get; }

        public int ExpirationDays { get; }

        /// <summary>
        /// Kept for compatibility. Configuration is now loaded via dependency injection.
        /// </summary>
        [System.Obsolete("Configuration is now loaded via dependency injection in constructor")]
        public void Load()
        {
            // No-op: configuration is loaded in constructor via DI
        }
    }
}
