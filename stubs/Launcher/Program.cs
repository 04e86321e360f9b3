// The launcher program (the Android host is not available here): starts the web service stand-in,
// then the app on this thread as Android would, and reads one command a line (see Host.cs), printing
// the screen after each.
//   Launcher [--position <lat>,<lng>] [--no-location] [--tablet] [--offline]
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace StandIns.Launcher
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var position = HostDevice.Position;
            bool permission = HostDevice.LocationPermission, tablet = HostDevice.IsTablet, offline = false;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--position" when i + 1 < args.Length:
                        var ll = args[++i].Split(',');
                        position = (double.Parse(ll[0], CultureInfo.InvariantCulture), double.Parse(ll[1], CultureInfo.InvariantCulture));
                        break;
                    case "--no-location": permission = false; break;
                    case "--tablet": tablet = true; break;
                    case "--offline": offline = true; break;
                    default:
                        Console.Error.WriteLine("usage: Launcher [--position <lat>,<lng>] [--no-location] [--tablet] [--offline]");
                        return 2;
                }
            }

            Microsoft.AspNetCore.Builder.WebApplication server = null;
            if (!offline && Environment.GetEnvironmentVariable("JALNEVO_API_URL") == null)
            {
                server = JalnevoServer.ServerApp.Build(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning" },
                    Path.Combine(AppContext.BaseDirectory, "data"));
                server.StartAsync().GetAwaiter().GetResult();
                var url = server.Urls.First().TrimEnd('/');
                Environment.SetEnvironmentVariable("JALNEVO_API_URL", url + "/api/v1");
                Environment.SetEnvironmentVariable("JALNEVO_PLACES_URL", url + "/places");
                Console.WriteLine("[host] web service stand-in on " + url);
            }

            // what the app writes to the console is its log (Android's logcat): it goes to stderr
            var screen = Console.Out;
            Console.SetOut(Console.Error);
            var host = Host.Start(position, permission, tablet);
            var shown = host.Do("screen");
            string line = null;
            do
            {
                if (line != null)
                {
                    if (line.Trim() == "")
                        continue;
                    screen.WriteLine();
                    screen.WriteLine("> " + line.Trim());
                    shown = host.Do(line);
                }
                foreach (var passed in host.Passed)
                    screen.WriteLine(passed + "\n---");
                host.Passed.Clear();
                screen.WriteLine(shown);
            }
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit");
            // off the main thread: its context runs only while the host pumps
            if (server != null)
                Task.Run(() => server.StopAsync()).GetAwaiter().GetResult();
            return 0;
        }
    }
}
