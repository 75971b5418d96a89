using Topshelf;

namespace ZenveRia.Local.Service
{
    public class QuadetixServer
    {
        public static void Main(string[] args)
        {
            // HostFactory.Run blocks until the host stops, and it also handles Topshelf
            // command-line verbs such as install.
            HostFactory.Run(x =>
            {
                x.Service<DataService>(s =>
                {
                    // Topshelf builds one DataService and calls its Start and Stop when the
                    // service starts and stops.
                    s.ConstructUsing(c => new DataService());
                    s.WhenStarted(v => v.Start());
                    s.WhenStopped(v => v.Stop());
                });

                x.RunAsLocalSystem();

                x.EnableShutdown();
                x.EnableServiceRecovery(rc =>
                {
                    // After a failure, Windows restarts the service five minutes later, and the
                    // failure count resets after one day.
                    rc.RestartService(5);
                    rc.SetResetPeriod(1);
                });

                x.SetDescription("ZenveRiaDataService");
                x.SetDisplayName("ZenveRiaDataService");
                x.SetServiceName("ZenveRiaDataService");

                x.StartAutomatically();
            });
        }
    }
}
