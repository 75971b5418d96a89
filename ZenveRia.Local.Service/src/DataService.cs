/*
 * Accepts TCP connections on a configured address and port and gives each accepted socket to a
 * DataServiceClient, which runs Core.Service.StompServicer over either a plain NetworkStream or a
 * TLS stream on its own thread-pool task. DataService owns the listener and a lock-guarded list of
 * live clients. Each client, when its run ends, calls back ClientDisconnected, which disposes it
 * and removes it from that list. Start opens the listener and launches the accept loop. Stop
 * closes the listener, which ends the loop, and Dispose tears down any clients still in the list.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using NLog;

namespace ZenveRia.Local.Service
{
    /// <summary>
    /// Callback each client receives at construction; Do and DoSsl invoke it from their outer
    /// finally, so it runs once per run whether the session ends normally or by exception.
    /// </summary>
    internal delegate void ClientDisconnectedDelegate(DataServiceClient client);

    /// <summary>
    /// The configuration-derived properties are fixed by the constructor; only the listener
    /// property changes afterwards, set by Start and cleared by Stop.
    /// </summary>
    internal sealed class DataService : IDisposable
    {
        private readonly X509Certificate2 sslCertificate;
        private readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared between the accept loop, client callbacks running on other tasks, and Dispose, so
        /// every read or write of it takes a lock on the list itself.
        /// </summary>
        private readonly IList<DataServiceClient> clients = new List<DataServiceClient>();

        /// <summary>
        /// Pass config when creating (e.g. used by DataServiceWorker).
        /// </summary>
        public DataService(DataServiceConfig config = null)
        {
            // The parameter defaults to null only syntactically; a null config throws, so every
            // constructed instance carries real settings.
            if (config == null)
            {
                throw new InvalidOperationException("DataService requires DataServiceConfig to be injected. Use dependency injection.");
            }

            UseSsl = config.UseSsl;
            ServerAddress = config.ServerAddress;
            ServerPort = config.ServerPort;
            SocketTimeout = config.SocketTimeout;
            ExpirationDays = config.ExpirationDays;
            ConnectionString = config.ConnectionString;

            // Loading the certificate here means a missing or unreadable resource fails
            // construction instead of the first TLS connection.
            if (UseSsl)
            {
                sslCertificate = GetSslCertificate();
            }

            // Only whether the connection string is present is logged, never its value.
            log.Info("DataService: ConnectionString[{0}]", string.IsNullOrEmpty(ConnectionString) ? "not set" : "set");
            log.Info("DataService: Ssl[{0}], Address[{1}], Port[{2}]", UseSsl, ServerAddress, ServerPort);
        }

        #region Properties

        public bool UseSsl { get; private set; }

        public IPAddress ServerAddress { get; private set; }

        public int ServerPort { get; private set; }

        public int SocketTimeout { get; private set; }
        
        public int ExpirationDays { get; private set; }

        public string ConnectionString { get; private set; }

        /// <summary>
        /// Null before Start and after Stop; ListenLoop's error handler reads it to tell a
        /// requested stop from a failure.
        /// </summary>
        private TcpListener TcpListener { get; set; }

        #endregion

        #region Public

        public void Start()
        {
            log.Info("DataService: Start");

            TcpListener = new TcpListener(ServerAddress, ServerPort);
            // Binding happens here, so an address already in use throws from Start itself rather
            // than inside the background loop.
            TcpListener.Start();

            // Start returns as soon as the loop is scheduled; connections are accepted in the
            // background from then on.
            Task.Factory.StartNew(ListenLoop);
        }

        public void Stop()
        {
            log.Info("DataService: Stop");

            if (TcpListener != null)
            {
                TcpListener.Stop();
                // Clearing the property after stopping is what makes ListenLoop's handler treat
                // the resulting accept exception as a requested stop.
                TcpListener = null;
            }
        }

        public void Dispose()
        {
            List<DataServiceClient> running;
            // Copying under the lock lets each client be disposed without holding it, and keeps
            // the enumeration valid while ClientDisconnected callbacks remove entries from the
            // live list.
            lock (clients) { running = new List<DataServiceClient>(clients); }

            foreach(var client in running)
            {
                client.Dispose();
            }
        }

        #endregion

        #region Private

        /// <summary>
        /// An async void method surfaces no errors to a caller, so all failures are caught inside;
        /// any exception, including one from a stopped listener, ends the loop.
        /// </summary>
        private async void ListenLoop()
        {
            var status = true;

            try
            {
                while (status)
                {
                    var socket = await TcpListener.AcceptSocketAsync();

                    // A null socket ends the loop without logging or an exception.
                    if (socket == null)
                    {
                        status = false;
                    }
                    else
                    {
                        log.Info("DataService: Incoming TCP connection from {0}", socket.RemoteEndPoint);

                        if (UseSsl)
                        {
                            log.Info("DataService: AcceptClient SSL");

                            // One certificate instance, loaded once by the constructor, is shared
                            // by every TLS client.
                            var client = new DataServiceClient(ConnectionString, ExpirationDays, SocketTimeout, sslCertificate, socket, ClientDisconnected);

                            // The client is listed before its task starts, so even an immediate
                            // disconnect callback finds it there to remove.
                            lock (clients) { clients.Add(client); }

                            Task.Factory.StartNew(client.DoSsl);

                            log.Info("DataService: AcceptClient SSL Done");
                        }
                        else
                        {
                            log.Info("DataService: AcceptClient");

                            var client = new DataServiceClient(ConnectionString, ExpirationDays, SocketTimeout, socket, ClientDisconnected);

                            lock (clients) { clients.Add(client); }

                            Task.Factory.StartNew(client.Do);

                            log.Info("DataService: AcceptClient Done");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Stop ends the loop this way too; any other end is logged
                if (TcpListener != null)
                {
                    log.Error(ex, "DataService: No longer accepting connections");
                }
            }
        }

        /// <summary>
        /// GetManifestResourceStream(Type, string) scopes the name to the given type's namespace,
        /// so the resource must be embedded under this class's namespace.
        /// </summary>
        private X509Certificate2 GetSslCertificate()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var stream = assembly.GetManifestResourceStream(GetType(), "ZenveRiaPrivate.pfx");
            // The buffer is sized to the whole resource and filled by one Read before the bytes
            // are handed to the certificate constructor.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);

            return new X509Certificate2(buffer, "PFX_PASSWORD_PLACEHOLDER");
        }

        /// <summary>
        /// Runs on the client's own task when its session ends; the socket is disposed first, then
        /// the entry is removed under the shared lock.
        /// </summary>
        private void ClientDisconnected(DataServiceClient client)
        {
            if (client != null)
            {
                client.Dispose();
                lock (clients) { clients.Remove(client); }
            }
        }

        #endregion
    }

    /// <summary>
    /// Owns one accepted socket; the connection string and expiration days are passed through to
    /// StompServicer, and the socket is released through Dispose when the owning service's callback
    /// runs.
    /// </summary>
    internal sealed class DataServiceClient : IDisposable
    {
        private readonly string connectionString;
        private readonly int expirationDays;
        private readonly Socket socket;
        private readonly X509Certificate sslCertificate;
        private readonly ClientDisconnectedDelegate doDisconnect;
        private readonly Logger log = LogManager.GetCurrentClassLogger();

        public DataServiceClient(string connectionString, int expirationDays, int socketTimeout, Socket socket, ClientDisconnectedDelegate doDisconnect)
        {
            this.connectionString = connectionString;
            this.expirationDays = expirationDays;
            this.socket = socket;
            this.doDisconnect = doDisconnect;

            // ReceiveTimeout is in milliseconds, and 0 or -1 means no limit; the config default of
            // 120000 gives a receive a two-minute limit.
            socket.ReceiveTimeout = socketTimeout;
        }

        /// <summary>
        /// TLS variant; the plain constructor leaves the certificate null, so only clients built
        /// here may run DoSsl.
        /// </summary>
        public DataServiceClient(string connectionString, int expirationDays, int socketTimeout, X509Certificate2 sslCertificate, Socket socket, ClientDisconnectedDelegate doDisconnect)
        {
            this.connectionString = connectionString;
            this.expirationDays = expirationDays;
            this.sslCertificate = sslCertificate;
            this.socket = socket;
            this.doDisconnect = doDisconnect;

            socket.ReceiveTimeout = socketTimeout;
        }

        public void Do()
        {
            try
            {
                log.Info("Non SSL");
                log.Info("Creating network stream");

                // A NetworkStream built this way does not own the socket, so disposing it leaves
                // the socket open for the explicit shutdown below.
                var stream = new NetworkStream(socket);
                try
                {
                    using (var servicer = new Core.Service.StompServicer(connectionString, expirationDays))
                    {
                        servicer.Run(stream);
                    }
                }
                finally
                {
                    log.Info("Disposing network stream");
                    stream.Dispose();
                }

                log.Info("Begin socket shutdown");
                // Reached only when Run returns normally; if it throws, the exception leaves Do
                // after the finally below has run.
                socket.Shutdown(SocketShutdown.Both);
                socket.Close();
                log.Info("End socket shutdown");
            }
            finally
            {
                // Runs on every exit path, so the service always disposes and unlists this client.
                doDisconnect(this);
            }
        }

        public void DoSsl()
        {
            try
            {
                log.Info("SSL");
                log.Info("Creating network stream");

                using (var stream = new NetworkStream(socket))
                {
                    log.Info("Creating network stream");

                    // Passing false for leaveInnerStreamOpen means disposing the SslStream also
                    // closes the NetworkStream beneath it.
                    using (var sslStream = new System.Net.Security.SslStream(stream, false))
                    {
                        try
                        {
                            // No client certificate is required, only TLS 1.2 is allowed, and
                            // revocation of the certificate chain is checked.
                            sslStream.AuthenticateAsServer(sslCertificate, false, System.Security.Authentication.SslProtocols.Tls12, true);

                            using (var servicer = new Core.Service.StompServicer(connectionString, expirationDays))
                            {
                                servicer.Run(sslStream);
                            }
                        }
                        catch (Exception e)
                        {
                            // Handshake and servicer failures are logged at Info and swallowed, so
                            // the socket shutdown below still runs.
                            log.Info("Exception: " + e.GetType());
                            log.Info("Message: " + e.Message);
                        }
                    }
                }

                // Exceptions from shutdown itself are not caught, but the finally still signals
                // the disconnect.
                socket.Shutdown(SocketShutdown.Both);
                socket.Close();
            }
            finally
            {
                doDisconnect(this);
            }
        }

        public void Dispose()
        {
            // Called through ClientDisconnected after every session, and again from
            // DataService.Dispose for clients still listed.
            if (socket != null) { socket.Dispose(); }
        }
    }
}
