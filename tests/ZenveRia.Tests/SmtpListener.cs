using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ZenveRia.Tests
{
    // A small SMTP server on loopback that keeps the messages it is sent
    public sealed class SmtpListener : IDisposable
    {
        private readonly TcpListener listener;

        private readonly string refused;

        // A message holding the text refused is answered with an error and not kept
        public SmtpListener(int port, string refused = null)
        {
            this.refused = refused;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(Serve);
        }

        public BlockingCollection<string> Messages { get; } = new BlockingCollection<string>();

        private async Task Serve()
        {
            while (true)
            {
                using (TcpClient client = await listener.AcceptTcpClientAsync())
                using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
                using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
                {
                    writer.WriteLine("220 localhost");
                    string line;
                    while ((line = reader.ReadLine()) != null && !line.StartsWith("QUIT"))
                    {
                        if (line.StartsWith("DATA"))
                        {
                            writer.WriteLine("354 go on");
                            var message = new StringBuilder();
                            while ((line = reader.ReadLine()) != ".")
                            {
                                message.AppendLine(line);
                            }
                            if (refused != null && message.ToString().Contains(refused))
                            {
                                writer.WriteLine("554 refused");
                                continue;
                            }
                            Messages.Add(message.ToString());
                        }
                        writer.WriteLine("250 OK");
                    }
                    writer.WriteLine("221 bye");
                }
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
