// Stand-in for a MongoDB server: the exe entry point (ZenveRia's test and development stand-in; MongoDB is not served here).
using System;
using System.Globalization;
using System.Threading;

namespace MongoServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 27017;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length
                    && int.TryParse(args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
                {
                    port = parsed;
                    i++;
                }
                else
                {
                    // Any argument other than --port N exits with code 2, while mongod accepts
                    // many more options, such as --dbpath.
                    Console.Error.WriteLine("usage: MongoServer [--port N]");
                    return 2;
                }
            }

            using (var server = new MongoServer(port))
            using (var stopped = new ManualResetEventSlim(false))
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stopped.Set();
                };
                server.Start();
                Console.WriteLine("MongoDB stand-in listening on 127.0.0.1:" + server.Port + " (in memory; Ctrl+C stops it)");
                stopped.Wait();
            }
            return 0;
        }
    }
}
