/*
 * Sets up NLog first, then builds and runs a generic host as a Windows service whose only hosted
 * worker is the STOMP broker. Settings come from JSON files and environment variables, and
 * CoreServiceConfig is registered as a singleton built from them.
 */
using System;

using ZenveRia.Core.Service;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using NLog;
using NLog.Extensions.Logging;

namespace ZenveRia.Core.Service;

public class Program
{
    public static void Main(string[] args)
    {
        var appBase = AppContext.BaseDirectory;
        try
        {
            // Windows services start with a system directory as the working directory, so this
            // makes relative paths such as NLog.config resolve beside the executable.
            Environment.CurrentDirectory = appBase;
        }
        catch { /* may fail in restricted env */ }
        
        // NLog early init in program.cs
        var logger = LogManager.Setup().LoadConfigurationFromFile("NLog.config", optional: true).GetCurrentClassLogger();
        try
        {
            logger.Info("Starting ZenveRia Core Service (STOMP Broker)... Application base: {AppBase}", appBase);
            CreateHostBuilder(args).Build().Run();
        }
        catch (Exception exception)
        {
            logger.Error(exception, "Service terminated unexpectedly");
            throw;
        }
        finally
        {
            // Flushes and closes NLog targets so the final messages, including a termination
            // error, are written before exit.
            LogManager.Shutdown();
        }
    }

    public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .UseContentRoot(AppContext.BaseDirectory)
            .UseWindowsService(options => options.ServiceName = "QuadetixCoreService")
            .ConfigureAppConfiguration((context, config) => {
                config.SetBasePath(AppContext.BaseDirectory);
                config.AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);
                config.AddJsonFile($"appsettings.{context.HostingEnvironment.EnvironmentName}.json", optional: true, reloadOnChange: true);
                // Added last, so environment variables override both JSON files.
                config.AddEnvironmentVariables();
            })
            .ConfigureLogging((context, logging) => {
                logging.ClearProviders();
                logging.AddNLog();
            })
            .ConfigureServices((hostContext, services) =>
            {
                services.AddHostedService<CoreStompBrokerService>();
                // Values are copied once at construction, so a reloaded appsettings.json does not
                // change the config the broker already holds.
                services.AddSingleton<CoreServiceConfig>(sp => new CoreServiceConfig(sp.GetRequiredService<IConfiguration>()));
            });
}
