// Stand-in for the phone: prints the app's screen as text and takes typed lines (see Usage).
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dorvetec.Driver.Backend;

namespace Dorvetec.Driver.Launcher
{
    public static class Program
    {
        const string Usage = "tap N | hold N | tap2 N | type N TEXT | scan CODE | pick N [TEXT] | refresh | gps LAT LON | back | quit";

        public static async Task Main(string[] args)
        {
            var backend = args.Contains("--no-backend") ? null : BackendApp.Create(args);
            await (backend?.StartAsync() ?? Task.CompletedTask);
            var device = Array.IndexOf(args, "--device");
            if (device >= 0 && device + 2 < args.Length)
            {
                Environment.SetEnvironmentVariable("DEVICE_MANUFACTURER", args[device + 1]);
                Environment.SetEnvironmentVariable("DEVICE_MODEL", args[device + 2]);
            }
            var screen = Console.Out;
            var phone = new Phone();
            phone.Start();
            screen.WriteLine(Usage);
            var stop = false;
            var printer = new Thread(() =>
            {
                string last = null;
                while (!Volatile.Read(ref stop))
                {
                    try
                    {
                        var text = phone.Screen;
                        var news = phone.TakeNews();
                        lock (screen)
                        {
                            screen.Write(text == last ? "" : "\n" + text);
                            news.ForEach(screen.WriteLine);
                        }
                        last = text;
                    }
                    catch (Exception e)
                    {
                        screen.WriteLine("! " + e.Message);
                    }
                    Thread.Sleep(300);
                }
            });
            printer.Start();
            string line;
            while ((line = Console.In.ReadLine()) != null && line.Trim() != "quit")
            {
                var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                int N() => int.Parse(words[1]);
                try
                {
                    var done = words.FirstOrDefault() switch
                    {
                        null => true,
                        "tap" => phone.Tap(N()),
                        "hold" => phone.Hold(N()),
                        "tap2" => phone.Tap(N(), 2),
                        "type" => phone.Type(N(), words.Length > 2 ? words[2] : ""),
                        "scan" => Do(() => phone.Scan(line.Trim()[5..])),
                        "pick" => phone.Pick(N(), words.Length > 2 ? words[2] : null),
                        "refresh" => phone.Refresh(),
                        "gps" => Do(() => phone.Gps(double.Parse(words[1], CultureInfo.InvariantCulture), double.Parse(words[2], CultureInfo.InvariantCulture))),
                        "back" => Do(phone.Back),
                        _ => throw new FormatException(Usage)
                    };
                    if (!done)
                    {
                        lock (screen)
                        {
                            screen.WriteLine("(nothing happened)");
                        }
                    }
                }
                catch (Exception e)
                {
                    lock (screen)
                    {
                        screen.WriteLine(e.Message);
                    }
                }
            }
            Volatile.Write(ref stop, true);
            printer.Join();
            phone.Dispose();
            await (backend?.StopAsync() ?? Task.CompletedTask);
        }

        static bool Do(Action action)
        {
            action();
            return true;
        }
    }
}
