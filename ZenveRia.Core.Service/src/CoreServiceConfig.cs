using System;
using Microsoft.Extensions.Configuration;

namespace ZenveRia.Core.Service
{
    /// <summary>
    /// Configuration for Core Service STOMP Broker
    /// </summary>
    public class CoreServiceConfig
    {
        /// <summary>
        /// STOMP Broker listening port (default: 61613)
        /// </summary>
        public int StompPort { get; }

        /// <summary>
        /// MongoDB connection string
        /// </summary>
        public string ConnectionString { get; }

        /// <summary>
        /// Message expiration period in days
        /// </summary>
        public int ExpirationDays { get; }

        private const int DefaultStompPort = 61613;

        public CoreServiceConfig(IConfiguration configuration)
        {
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));

            var section = configuration.GetSection("CoreService");

            // A missing section or key yields the default; a value that isn't an integer throws
            // when the config is built.
            StompPort = section.GetValue<int>("StompPort", DefaultStompPort);
            ExpirationDays = section.GetValue<int>("ExpirationDays", 0);
            // Tried in order: DataStore, then MongoDB, then a local default, so ConnectionString
            // is never null.
            ConnectionString = configuration.GetConnectionString("DataStore")
                               ?? configuration.GetConnectionString("MongoDB")
                               ?? "mongodb://localhost:27017/zenveria";
        }
    }
}
