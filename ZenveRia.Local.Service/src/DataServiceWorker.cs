/*
 * Hosted background service that builds a DataService from the injected DataServiceConfig, starts
 * it, and idles until the host asks it to stop. StopAsync closes the listener and disposes clients
 * before the base stop cancels the idle wait in ExecuteAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZenveRia.Local.Service
{
    internal sealed class DataServiceWorker : BackgroundService
    {
        private readonly ILogger<DataServiceWorker> logger;
        private readonly DataServiceConfig config;
        private DataService dataService;

        public DataServiceWorker(ILogger<DataServiceWorker> logger, DataServiceConfig config)
        {
            this.logger = logger;
            this.config = config;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Use config injected via DI instead of loading in worker
            logger.LogInformation("ZenveRia Data Service starting...");

            try
            {
                // Start the data service with the injected configuration
                dataService = new DataService(config);
                dataService.Start();

                logger.LogInformation("ZenveRia Data Service started successfully on {Address}:{Port}", 
                    dataService.ServerAddress, dataService.ServerPort);

                // Keep the service running until cancellation
                await Task.Delay(Timeout.Infinite, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is the normal shutdown path, so it is logged and not rethrown.
                logger.LogInformation("ZenveRia Data Service is stopping...");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Fatal error in ZenveRia Data Service");
                // Rethrowing faults ExecuteAsync so the host sees the service as failed.
                throw;
            }
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            logger.LogInformation("ZenveRia Data Service is shutting down...");

            if (dataService != null)
            {
                // Listening stops before clients are disposed, so no new client arrives during
                // teardown.
                dataService.Stop();
                dataService.Dispose();
            }

            await base.StopAsync(cancellationToken);
            logger.LogInformation("ZenveRia Data Service stopped");
        }

        public override void Dispose()
        {
            dataService?.Dispose();
            base.Dispose();
        }
    }
}
