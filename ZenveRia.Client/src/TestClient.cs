/*
 * A command-line test client that talks to a STOMP-style server over TCP, optionally inside TLS.
 * Main takes its settings from the app configuration, lets command-line arguments override them,
 * and then calls Test4. Test4 opens the socket and passes the stream to SendFile. SendFile sends a
 * CONNECT frame, a configuration frame built from the data file's first seven lines, one data
 * frame for each remaining line, and a DISCONNECT, reading one reply after each send. Test1 to
 * Test3 write raw frame text straight to a socket and print the raw replies.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using ZenveRia.Core.Service;
using ZenveRia.Core.Service.Enums;

namespace ZenveRia.Client
{
    public class TestClient
    {
        /// <summary>
        /// Reads one byte per Receive so that it stops exactly at the terminating NUL and never
        /// takes bytes that belong to the next frame. The NUL itself is part of the returned
        /// string. Decoding waits until the whole buffer is in, so multi-byte UTF-8 characters
        /// split across reads still decode correctly.
        /// </summary>
        public static string ReadUntilNull(Socket sock)
        {
            var ms = new MemoryStream();
            var bytes = new byte[1];
            do
            {
                // The server closed the connection before the frame's end
                if (sock.Receive(bytes) == 0)
                {
                    // Whatever arrived before the close is still returned, and it may be empty.
                    break;
                }
                ms.WriteByte(bytes[0]);
            }
            while (bytes[0] != 0);

            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// The SEND text stops after its header, with no blank line and no NUL byte. The second
        /// read therefore returns whatever the server answers to that partial frame, or ends when
        /// the server closes.
        /// </summary>
        public static void Test1(string hostname, int port)
        {
            Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            sock.Connect(new DnsEndPoint(hostname, port));

            sock.Send(Encoding.UTF8.GetBytes(
              "STOMP\n" +
              "login:A1B2C3/123456\n" +
              "\n" +
              "This is the body.\r\n" +
              "\x00"));

            Console.Write(ReadUntilNull(sock));

            sock.Send(Encoding.UTF8.GetBytes(
              "SEND\n" +
              "receipt:nosaj"));

            Console.Write(ReadUntilNull(sock));

            // Shutdown comes first so that both directions are ended before the socket is
            // released.
            sock.Shutdown(SocketShutdown.Both);
            sock.Disconnect(true);
            sock.Close();
            sock.Dispose();
        }

        /// <summary>
        /// This uses the same login as Test1, then sends a complete SEND frame with a receipt
        /// header, a body and the NUL terminator.
        /// </summary>
        public static void Test2(string hostname, int port)
        {
            Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            sock.Connect(new DnsEndPoint(hostname, port));

            sock.Send(Encoding.UTF8.GetBytes(
              "STOMP\n" +
              "login:A1B2C3/123456\n" +
              "\n" +
              "This is the body.\r\n" +
              "\x00"));

            Console.Write(ReadUntilNull(sock));

            sock.Send(Encoding.UTF8.GetBytes(
              "SEND\n" +
              "receipt:nosaj\n" +
              "\n" +
              "This is the body.\r\n" +
              "\x00"));

            Console.Write(ReadUntilNull(sock));

            sock.Shutdown(SocketShutdown.Both);
            sock.Disconnect(true);
            sock.Close();
            sock.Dispose();
        }

        /// <summary>
        /// This follows the Test2 pattern but sends DISCONNECT with a receipt header, so the second
        /// read shows the server's reply to disconnecting.
        /// </summary>
        public static void Test3(string hostname, int port)
        {
            Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            sock.Connect(new DnsEndPoint(hostname, port));

            sock.Send(Encoding.UTF8.GetBytes(
              "STOMP\n" +
              "login:A1B2C3/123456\n" +
              "\n" +
              "This is the body.\r\n" +
              "\x00"));

            Console.Write(ReadUntilNull(sock));

            sock.Send(Encoding.UTF8.GetBytes(
              "DISCONNECT\n" +
              "receipt:nosaj\n" +
              "\n" +
              "This is the body.\r\n" +
              "\x00"));

            Console.Write(ReadUntilNull(sock));

            sock.Shutdown(SocketShutdown.Both);
            sock.Disconnect(true);
            sock.Close();
            sock.Dispose();
        }

        /// <summary>
        /// The caller owns the stream and disposes it; this method never closes it. The file
        /// supplies a seven-line configuration block and then one data record per line.
        /// </summary>
        public static void SendFile(Stream stream, string filename, string customerId, string chamberSerialNumber, int delay)
        {
            StompStream sstream = new StompStream(stream);
            using StreamReader sreader = new StreamReader(filename);

            StompFrame frame = new StompFrame(Command.CONNECT, null, "This is the body.\r\n");
            frame.SetAuthentication(customerId, chamberSerialNumber);
            frame.Write(sstream);

            frame = StompFrame.Read(sstream);
            Console.Write(frame.ToString());
            string session = frame.GetHeaderValue("session");

            // ReadLine returns null at end of file, and concatenating null gives an empty string.
            // A file shorter than seven lines therefore yields empty lines instead of an error.
            // The lines are joined with newlines and have no trailing newline.
            string body = sreader.ReadLine() + "\n" +
                          sreader.ReadLine() + "\n" +
                          sreader.ReadLine() + "\n" +
                          sreader.ReadLine() + "\n" +
                          sreader.ReadLine() + "\n" +
                          sreader.ReadLine() + "\n" +
                          sreader.ReadLine();

            frame = new StompFrame(Command.SEND, null, body);
            frame.SetHeaderValue("destination", "/config");
            // The session value from the CONNECT reply doubles as the receipt id.
            frame.SetHeaderValue("receipt", session);
            frame.SetHeaderValue("session", session);
            frame.Write(sstream);

            // The reply is read only to keep request and response in step, and it is then
            // discarded.
            StompFrame.Read(sstream);

            // The same frame object is reused, so the receipt and session headers carry over and
            // only the destination and body change.
            frame.SetHeaderValue("destination", "/data");

            while (!sreader.EndOfStream)
            {
                frame.Body = sreader.ReadLine();
                frame.Write(sstream);

                StompFrame.Read(sstream);

                // The delay is in milliseconds and paces each data line. With the default of 100
                // and 50 lines, the loop waits about 5 seconds in total.
                Thread.Sleep(delay);
            }

            // Because the frame is reused, DISCONNECT still carries the /data destination, the
            // session headers and the last data line as its body.
            frame.Command = Command.DISCONNECT;
            frame.Write(sstream);

            StompFrame.Read(sstream);
        }

        /// <summary>
        /// A certificate with policy errors, such as a self-signed one, is still accepted if its
        /// hash matches the ZenveRia.cer file. That file is read relative to the working directory
        /// on every call.
        /// </summary>
        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }

            X509Certificate cert = new X509Certificate("ZenveRia.cer");

            if (cert.GetCertHashString() == certificate.GetCertHashString())
            {
                return true;
            }

            Console.WriteLine("Certificate error: {0}", sslPolicyErrors);

            return false;
        }

        /// <summary>
        /// The NetworkStream is created without owning the socket, so the socket is shut down and
        /// disposed separately at the end.
        /// </summary>
        public static void Test4(string hostname, int port, string filename, bool isSecure, string customer, string chamber, int delay)
        {
            using Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            sock.Connect(new DnsEndPoint(hostname, port));

            NetworkStream netstream = new NetworkStream(sock);

            if (isSecure)
            {
                // Passing false for leaveInnerStreamOpen means disposing sec also disposes
                // netstream.
                SslStream sec = new SslStream(netstream, false, new RemoteCertificateValidationCallback(ValidateServerCertificate), null);

                try
                {
                    // The hostname is used as the TLS target host, and ValidateServerCertificate
                    // runs during this handshake.
                    sec.AuthenticateAsClient(hostname);

                    Console.WriteLine("IsAuthenticated: " + sec.IsAuthenticated);
                    Console.WriteLine("IsMutuallyAuthenticated: " + sec.IsMutuallyAuthenticated);
                    Console.WriteLine("IsEncrypted: " + sec.IsEncrypted);
                    Console.WriteLine("IsSigned: " + sec.IsSigned);

                    SendFile(sec, filename, customer, chamber, delay);
                }
                finally
                {
                    sec.Dispose();
                }
            }
            else
            {
                SendFile(netstream, filename, customer, chamber, delay);
            }

            sock.Shutdown(SocketShutdown.Both);
            sock.Disconnect(true);
            sock.Close();
            sock.Dispose();
        }

        public static void Main(string[] args)
        {
            // The usage text is printed only when there are no arguments or the first one is -h.
            if (!args.Any() || args[0] == "-h")
            {
                Console.WriteLine("Usage:");
                Console.WriteLine("\t" + Path.GetFileName(Assembly.GetEntryAssembly().Location) + " [--ssl] [--address <address>] [--delay <delay in ms>] [--customer <customer>] [--chamber <chamber>] <datafile>");
            }
            else
            {
                try
                {
                    string hostname = ConfigurationManager.AppSettings.Get("serverAddress");
                    int port = int.Parse(ConfigurationManager.AppSettings.Get("serverPort"));
                    // args[0] is only the starting value. The loop replaces it with every argument
                    // that is not an option, so the last such argument wins. For example, "--ssl
                    // data.txt" ends with filepath "data.txt".
                    string filepath = args[0];
                    string customer = ConfigurationManager.AppSettings.Get("customer");
                    string chamber = ConfigurationManager.AppSettings.Get("chamber");
                    // bool.Parse and int.Parse throw if a setting is missing or malformed, and the
                    // catch below turns that into a printed message.
                    bool isSecure = bool.Parse(ConfigurationManager.AppSettings.Get("isSecure"));
                    int delay = 100;

                    for (int i = 0; i < args.Count(); i++)
                    {
                        if (args[i] == "--ssl")
                        {
                            isSecure = true;
                        }
                        else if (args[i] == "--customer")
                        {
                            // An option given as the last argument has no value, so args[++i]
                            // throws and the run ends in the catch.
                            customer = args[++i];
                        }
                        else if (args[i] == "--chamber")
                        {
                            chamber = args[++i];
                        }
                        else if (args[i] == "--address")
                        {
                            hostname = args[++i];
                        }
                        else if (args[i] == "--delay")
                        {
                            int temp;
                            // An unparsable value falls back to 100 ms.
                            if (int.TryParse(args[++i], out temp))
                                delay = temp;
                            else
                            {
                                delay = 100;
                                Console.WriteLine("specified delay invalid, defaulting to 100");
                            }
                        }
                        else
                        {
                            filepath = args[i];
                        }
                    }

                    // The port is switched after parsing so that either the isSecure setting or
                    // --ssl selects serverPortSSL.
                    if (isSecure)
                    {
                        port = int.Parse(ConfigurationManager.AppSettings.Get("serverPortSSL"));
                    }

                    Test4(hostname, port, filepath, isSecure, customer, chamber, delay);
                    Console.WriteLine("Done: Hit enter to exit program.");
                }
                catch (Exception e)
                {
                    Console.Write(e.Message);
                }
            }
            // Every path waits for Enter here, including the usage and error paths.
            Console.ReadLine();
        }


    }
}
