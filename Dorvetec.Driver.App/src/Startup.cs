/*
 * Builds the app's service provider once at launch. The embedded appsettings.json is copied to the
 * app data folder, then a generic host reads it as configuration, registers services through
 * ServiceConfiguration and adds console logging. Only the built service provider is kept.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;
using Xamarin.Essentials;

namespace Dorvetec.Driver.App
{
    public static class Startup
    {
        public static IServiceProvider ServiceProvider { get; private set; }
		public static IConfiguration Configuration { get; private set; }

		public static void Init()
        {
            try
            {
                // AddJsonFile reads from a file path, so the embedded settings are first written
                // to disk.
                var configFile = ExtractResource("Dorvetec.Driver.App.appsettings.json", FileSystem.AppDataDirectory);
                
                ServiceProvider = new HostBuilder()
                    .ConfigureHostConfiguration(c =>
                    {
                        c.AddCommandLine(new[] { $"ContentRoot={FileSystem.AppDataDirectory}" });
						c.AddJsonFile(configFile);
                    })
                    .ConfigureServices((c, x) =>
					{
						// Assigned before Configure runs, so code inside it can read
						// Startup.Configuration.
						Configuration = c.Configuration;
						ServiceConfiguration.Configure(c, x);
					})
                    .ConfigureLogging(l => l.AddConsole(o => { o.DisableColors = true; }))
                    .Build()
                    .Services;
            }
            catch (Exception)
            {
                // A start without services cannot go on, so the cause is passed on, not dropped.
                throw;
            }
        }

        /// <summary>
        /// File.Create overwrites any earlier copy. A missing resource writes nothing, yet the path
        /// is still returned.
        /// </summary>
        private static string ExtractResource(string filename, string location)
        {
            using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream(filename))
            {
                if (input != null)
                {
                    using (var output = File.Create(Path.Combine(location, filename)))
                        input.CopyTo(output);
                }
            }
            return Path.Combine(location, filename);
        }
    }
}
