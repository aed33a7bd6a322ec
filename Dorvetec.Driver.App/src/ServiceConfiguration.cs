/*
 * Registers the app's services for the host: logging, three Refit HTTP clients with Polly retry
 * policies, and the stores, services and view models. Startup calls Configure once while building
 * the host, after setting Startup.Configuration, which the token client reads. The retry policies
 * wrap the clients, and the bearer-token handler sits inside them, so each attempt passes through
 * it. Singleton view models keep their state for the life of the provider; transient ones are new
 * on each resolve.
 */
using System;
using System.Net.Http;
using Polly;
using Polly.Extensions.Http;
using Dorvetec.Driver.App.Interfaces;
using Dorvetec.Driver.App.Services;
using Dorvetec.Driver.App.Services.API;
using Dorvetec.Driver.App.Services.Http;
using Dorvetec.Driver.App.Services.Logging;
using Dorvetec.Driver.App.Services.Settings;
using Dorvetec.Driver.App.Services.Tracking;
using Dorvetec.Driver.App.Services.UI;
using Dorvetec.Driver.App.ViewModels;
using Dorvetec.Driver.App.ViewModels.Delivery;
using Dorvetec.Driver.App.ViewModels.Route;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NLog;
using NLog.Config;
using Polly.Retry;
using Refit;
using Xamarin.Essentials;

namespace Dorvetec.Driver.App
{
    public static class ServiceConfiguration
    {
        public static void Configure(HostBuilderContext context, IServiceCollection services)
        {
	        // Retries transient failures (network errors, 5xx, 408) up to four times, waiting 1,
	        // 2, 3 and 10 seconds, so one request makes at most five attempts with 16 seconds of
	        // waiting.
	        AsyncRetryPolicy<HttpResponseMessage> defaultRetry = HttpPolicyExtensions
                .HandleTransientHttpError()
                .WaitAndRetryAsync(new[]
                {
                    TimeSpan.FromSeconds(1),
                    TimeSpan.FromSeconds(2),
                    TimeSpan.FromSeconds(3),
                    TimeSpan.FromSeconds(10)
                });

            // One retry after a second, so at most two attempts.
            AsyncRetryPolicy<HttpResponseMessage> authRetry = HttpPolicyExtensions
                .HandleTransientHttpError()
                .WaitAndRetryAsync(new[]
                {
                    TimeSpan.FromSeconds(1)
                });

            // Passes requests through unchanged, so only GET requests are retried by defaultRetry.
            var noOpPolicy = Policy.NoOpAsync().AsAsyncPolicy<HttpResponseMessage>();

            var logFactory = new LogFactory(new XmlLoggingConfiguration(DeviceInfo.Platform == DevicePlatform.Android ? "assets/NLog.config" : "NLog.config"));
            services.AddSingleton(logFactory);
            services.AddSingleton<LogFileService>();

            var baseUrl = context.Configuration["BaseAddress"] ?? "";

            // The models are mapped with Json.NET attributes (JsonProperty, JsonIgnore), so the
            // clients serialize with Json.NET.
            var refitSettings = new RefitSettings(new NewtonsoftJsonContentSerializer());

            // Only GET requests are retried here; other methods go through once.
            services
               .AddRefitClient<IRouteApi>(refitSettings)
               .ConfigureHttpClient(c => 
                    c.BaseAddress = new Uri(baseUrl))
               .AddPolicyHandler(request => request.Method == HttpMethod.Get ? defaultRetry : noOpPolicy)
               .AddHttpMessageHandler<BearerTokenHandler>();

            // The first policy added is the outer one, so authRetry wraps the GET retry. A GET
            // that keeps failing runs the inner five attempts twice, ten in all, while any other
            // method gets two attempts.
            services
               .AddRefitClient<IDriverApi>(refitSettings)
               .ConfigureHttpClient(c => 
                   c.BaseAddress = new Uri(baseUrl))
               .AddPolicyHandler(authRetry)
               .AddPolicyHandler(request => request.Method == HttpMethod.Get ? defaultRetry : noOpPolicy)
               .AddHttpMessageHandler<BearerTokenHandler>();

            // The token client has no bearer-token handler and only the single auth retry.
            services
               .AddRefitClient<ITokenApi>(refitSettings)
               .ConfigureHttpClient(c => 
                    c.BaseAddress = new Uri(Startup.Configuration["BaseAddress"]))
               .AddPolicyHandler(authRetry);

            services.AddSingleton<UserStore>();
            // Transient because the HTTP client factory builds a new handler for each client
            // pipeline.
            services.AddTransient<BearerTokenHandler>();
            services.AddSingleton<DialogService>();
            services.AddSingleton<LocationTracker>();
            services.AddSingleton<SettingsHelper>();
            services.AddSingleton<IBackgroundServiceHelper, BackgroundTrackingService>();
            services.AddSingleton<StopService>();

            services.AddSingleton<LoadRouteViewModel>();
            services.AddSingleton<LoginViewModel>();
            services.AddSingleton<StopViewModel>();
            services.AddSingleton<StopMessagesViewModel>();
            services.AddSingleton<SignatureViewModel>();
            services.AddSingleton<PhotoViewModel>();
            services.AddSingleton<DebugViewModel>();
            services.AddSingleton<LoadScanDeliveryViewModel>();
            services.AddSingleton<RouteCompletedViewModel>();
            services.AddSingleton<DrivingListViewModel>();
            
            services.AddTransient<StopScanViewModel>();
            services.AddTransient<ScanPickupTagViewModel>();
            services.AddTransient<LoadScanAllDeliveriesViewModel>();
            services.AddTransient<TrackedItemsViewModel>();
        }
    }
}
