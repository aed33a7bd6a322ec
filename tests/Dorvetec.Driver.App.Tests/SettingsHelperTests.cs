/*
 * Tests SettingsHelper on its own, with a stub API that returns the given customer configurations
 * and does nothing else. Delivery builds an in-progress delivery stop for a customer id and a
 * service code, which the settings read per stop.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Dorvetec.Driver.App.Models;
using Dorvetec.Driver.App.Services.API;
using Dorvetec.Driver.App.Services.Settings;
using Xunit;

namespace Dorvetec.Driver.App.Tests
{
    public class SettingsHelperTests
    {
        /// <summary>
        /// Stub API: configurations come from the constructor, tracking updates complete at once,
        /// and status options are null.
        /// </summary>
        private class ConfigurationsApi : IDriverApi
        {
            private readonly List<CustomerConfiguration> _configurations;

            public ConfigurationsApi(params CustomerConfiguration[] configurations)
            {
                // Copied into a new list, so later changes to the passed array do not reach the
                // API.
                _configurations = new List<CustomerConfiguration>(configurations);
            }

            public Task<List<CustomerConfiguration>> GetConfigurations() => Task.FromResult(_configurations);

            public Task PushDriverTrackingUpdated(TrackingUpdateRequest request) => Task.CompletedTask;

            public Task<StatusOptions> GetStatusOptionsAsync(string customerId) => Task.FromResult<StatusOptions>(null);
        }

        private static Stop Delivery(string customerId, string serviceCode)
        {
            var stop = new Stop { StopType = "pickupdelivery", Status = "inprogress" };
            stop.PickupDelivery.ServiceType = "delivery";
            stop.PickupDelivery.ServiceCode = serviceCode;
            stop.PickupDelivery.CustomerDetails.Id = customerId;
            return stop;
        }

        [Fact]
        public async Task ExceptionsInvertASettingForTheirServiceCodes()
        {
            var configuration = new CustomerConfiguration { CustomerId = "C1" };
            // SkipParcelScan is on for customer C1, with service code X listed as an exception.
            configuration.Delivery.SkipParcelScan = new Setting { Enabled = true, Exceptions = { "X" } };
            var settings = new SettingsHelper(new ConfigurationsApi(configuration));

            await settings.LoadHaulierConfiguration();

            // X inverts the setting to false, Y keeps it true, and a customer with no
            // configuration reads false.
            Assert.False(settings.SkipParcelScan(Delivery("C1", "X")));
            Assert.True(settings.SkipParcelScan(Delivery("C1", "Y")));
            Assert.False(settings.SkipParcelScan(Delivery("unknown customer", "Y")));
        }

        [Fact]
        public void WithoutConfigurationsARouteIsGuidedAndScanned()
        {
            var settings = new SettingsHelper(new ConfigurationsApi());

            // With no configuration at all, InitRouteSettings must leave guided driving and load
            // scanning on.
            settings.InitRouteSettings(new List<Stop> { Delivery("C1", "X") });

            Assert.True(settings.GuidedDriving);
            Assert.True(settings.LoadScanRoute);
        }
    }
}
