/*
 * Runs a TCP listener on the configured STOMP port as a hosted background service and gives each
 * accepted connection its own StompServicer. ExecuteAsync loops on AcceptTcpClientAsync, which
 * returns null once the service token is cancelled, and starts HandleClientAsync on the thread
 * pool for each client without awaiting it. Each connection owns its socket and servicer, both
 * disposed when the servicer's synchronous Run returns. StopAsync cancels the token through the
 * base class, which ends the loop, and then stops the listener.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZenveRia.Core.Service;

/// <summary>
/// STOMP Broker Service - runs as Windows Service and accepts STOMP connections
/// </summary>
public class CoreStompBrokerService : BackgroundService
{
    private readonly ILogger<CoreStompBrokerService> _logger;
    private readonly CoreServiceConfig _config;
    private TcpListener? _listener;

    public CoreStompBrokerService(
        ILogger<CoreStompBrokerService> logger,
        CoreServiceConfig config)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _config = config ?? throw new ArgumentNullException(nameof(config));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var loggedConnectionString = _config.ConnectionString?.Length > 0
            ? (_config.ConnectionString.Contains("@") ? "***" : _config.ConnectionString)
            : "(not set)";
        _logger.LogInformation(
            "Core Service STOMP Broker starting. Port: {Port}, MongoDB: {MongoConnection}",
            _config.StompPort, loggedConnectionString);

        try
        {
            // Create TCP listener
            _listener = new TcpListener(IPAddress.Any, _config.StompPort);
            // Set before Start binds the socket, since the option has no effect on an already
            // bound listener.
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();

            _logger.LogInformation("STOMP Broker listening on port {Port}", _config.StompPort);

            // Accept client connections
            while (!stoppingToken.IsCancellationRequested)
            {
                TcpClient? client = null;
                try
                {
                    // A null result means cancellation won the wait, so the loop condition then
                    // sees the token and exits.
                    client = await AcceptTcpClientAsync(_listener, stoppingToken);

                    if (client != null)
                    {
                        _logger.LogInformation("Client connected from {RemoteEndPoint}", client.Client.RemoteEndPoint);

                        // Handle client in background task
                        _ = Task.Run(() => HandleClientAsync(client, stoppingToken), stoppingToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Normal shutdown
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error accepting client connection");
                    // Pauses one second after a failed accept so a persistent error does not spin
                    // the loop and flood the log.
                    await Task.Delay(1000, stoppingToken);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fatal error in STOMP Broker");
            throw;
        }
        finally
        {
            _listener?.Stop();
            _logger.LogInformation("STOMP Broker stopped");
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken stoppingToken)
    {
        try
        {
            // Disposing the client also closes the stream taken from it, whether the servicer
            // returns or throws.
            using (client)
            {
                var remoteEndPoint = client.Client.RemoteEndPoint;
                _logger.LogDebug("Processing connection from {RemoteEndPoint}", remoteEndPoint);

                var stream = client.GetStream();
                
                // One servicer per connection, so no servicer state is shared between clients.
                using (var servicer = new StompServicer(_config.ConnectionString, _config.ExpirationDays))
                {
                    // Note: Run() is synchronous, so we call it on the thread pool
                    await Task.Run(() => servicer.Run(stream), stoppingToken);
                }

                _logger.LogInformation("Client {RemoteEndPoint} disconnected", remoteEndPoint);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Client connection cancelled (service stopping)");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling client connection");
        }
    }

    private async Task<TcpClient?> AcceptTcpClientAsync(TcpListener listener, CancellationToken cancellationToken)
    {
        try
        {
            // Disposed when the accept ends, so the wait leaves no registration on the service's token
            using var acceptEnded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The accept takes no token, so it is raced against a delay that completes only when
            // the token is cancelled.
            var acceptTask = listener.AcceptTcpClientAsync();
            var delayTask = Task.Delay(Timeout.Infinite, acceptEnded.Token); // Infinite wait, but cancellation enabled

            // WhenAny does not throw when the delay is cancelled; it returns that cancelled task,
            // which leads to the null return.
            var completed = await Task.WhenAny(acceptTask, delayTask);

            if (completed == acceptTask)
            {
                return await acceptTask;
            }

            return null;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Core Service is starting");
        return base.StartAsync(cancellationToken);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Core Service is stopping");
        // The token is cancelled first, so a waiting accept ends as a normal shutdown
        await base.StopAsync(cancellationToken);
        // Runs after the base has waited for ExecuteAsync, whose finally has normally stopped the
        // listener already.
        _listener?.Stop();
    }
}
