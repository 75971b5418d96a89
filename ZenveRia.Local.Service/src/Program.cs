using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog;
using NLog.Extensions.Logging;

namespace ZenveRia.Local.Service
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Run from app base so config and logs are always found and written there.
            var basePath = AppContext.BaseDirectory;
            try { Directory.SetCurrentDirectory(basePath); } catch { /* ignore if base path not writable/accessible */ }

            var builder = Host.CreateApplicationBuilder(args);

            // Config under install folder (appsettings.json, NLog.config), not working directory. This ensures
            // appsettings.json is used even when the service working directory is e.g. system32.
            builder.Configuration.SetBasePath(basePath);

            // Reports to the Windows service manager when run as a service; run from a console, it
            // behaves as a plain host.
            builder.Services.AddWindowsService(options =>
            {
                options.ServiceName = "ZenveRiaDataService";
            });

            // Removes the default providers so all logging goes through NLog alone.
            builder.Logging.ClearProviders();

            var nlogConfigPath = Path.Combine(basePath, "NLog.config");
            // Without this file the load is skipped, and NLog keeps whatever configuration it
            // finds by itself.
            if (File.Exists(nlogConfigPath))
            {
                LogManager.Setup().LoadConfigurationFromFile(nlogConfigPath);
            }

            builder.Logging.AddNLog();

            // Create DataServiceConfig from IConfiguration and register it for DI.
            builder.Services.AddHostedService<DataServiceWorker>();
            // Built on first request, after the host is built, so it reads the configuration
            // rooted at basePath.
            builder.Services.AddSingleton(sp => new DataServiceConfig(sp.GetRequiredService<IConfiguration>()));

            var host = builder.Build();
            var startupLogger = host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Startup");
            startupLogger.LogInformation("AppBase (config/log base path): {AppBase}", basePath);
            var appsettingsPath = Path.Combine(basePath, "appsettings.json");
            startupLogger.LogInformation("appsettings.json exists: {Exists} at {Path}", File.Exists(appsettingsPath), appsettingsPath);
            // Logs only whether the connection string is set, keeping its value out of the log.
            var dataStoreConnectionString = host.Services.GetRequiredService<IConfiguration>().GetConnectionString("DataStore");
            startupLogger.LogInformation("ConnectionStrings:DataStore is {Status}", string.IsNullOrEmpty(dataStoreConnectionString) ? "MISSING" : "set (MongoDB configured)");
            startupLogger.LogInformation("Log file: {LogPath}", Path.Combine(basePath, "ZenveRiaDataService.log"));
            host.Run();
        }
    }
}
