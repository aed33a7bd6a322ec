/*
 * Keeps per-customer settings fetched from the driver API and turns them into yes/no decisions for
 * the stops of a route. LoadHaulierConfiguration fills the list of customer configurations, and
 * LoadStatusOptions caches status options per customer; both log failures and swallow them. The
 * query methods choose a Setting from the stop's customer configuration by the stop's service type
 * and stop action, then pass it through IsEnabled, where a list of service-code exceptions can
 * invert it. StatusOptions falls back to built-in default status lists when no customer-specific
 * list is cached. Until the loaders have run, the queries read a newly created
 * CustomerConfiguration or the defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using NLog;
using Refit;
using Dorvetec.Driver.App.Models;
using Dorvetec.Driver.App.Services.API;
using Xamarin.Essentials;

namespace Dorvetec.Driver.App.Services.Settings
{
    public class SettingsHelper
    {
        private readonly IDriverApi _driverApi;
        private readonly ILogger _logger;
        /// <summary>
        /// Gets one entry for each customer whose load succeeded. Entries are never removed or
        /// refreshed, so a later LoadStatusOptions for the same customer does nothing.
        /// </summary>
        private readonly List<StatusOptions> _statusOptions = new List<StatusOptions>();
        /// <summary>
        /// Stays null until LoadHaulierConfiguration succeeds; GetCustomerConfiguration handles the
        /// null case.
        /// </summary>
        private List<CustomerConfiguration> _configurations;
        /// <summary>
        /// Set by InitRouteSettings; false until it runs.
        /// </summary>
        public bool GuidedDriving;
        public bool LoadScanRoute;

        public SettingsHelper(IDriverApi driverApi)
        {
            _driverApi = driverApi;
            _logger = LogManager.GetLogger(GetType().Name);
        }

        /// <summary>
        /// Compares the manufacturer exactly and checks the model for a substring, both
        /// case-sensitive; any other device gives false.
        /// </summary>
        public bool IsBuiltInScanningSupported()
        {
            return DeviceInfo.Manufacturer == "Zebra Technologies"
                   && DeviceInfo.Model.Contains("TC");
        }

        /// <summary>
        /// On success this replaces the whole configuration list. On any failure the exception is
        /// swallowed and _configurations keeps its previous value, which is null on the first load.
        /// </summary>
        public async Task LoadHaulierConfiguration()
        {
            try
            {
                // Because of ConfigureAwait(false), the assignment can run off the UI thread.
                _configurations = await _driverApi.GetConfigurations().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A 404 gets an extra info entry, but it is still tracked and logged as a warning
                // like any other failure.
                if (ex is ApiException apiException && apiException.StatusCode == HttpStatusCode.NotFound)
                    _logger.Log(LogLevel.Info, "No settings found for haulier");

                // Sends the error to App Center crash reporting; the warning below goes to the
                // NLog logger.
                Crashes.TrackError(ex);
                _logger.Warn(ex, "Could not fetch haulierSettings");
            }
        }

        /// <summary>
        /// Skips the API call when this customer already has a cached entry. A failed load adds
        /// nothing, so the next call for that customer tries again.
        /// </summary>
        public async Task LoadStatusOptions(string customerId)
        {
            if (_statusOptions.Any(x => x.CustomerId == customerId)) return;

            try
            {
                _statusOptions.Add(await _driverApi.GetStatusOptionsAsync(customerId).ConfigureAwait(false));
            }
            catch (Exception ex)
            {
                // As in LoadHaulierConfiguration, a 404 adds an info entry, and the exception is
                // tracked, logged and not rethrown.
                if (ex is ApiException apiException && apiException.StatusCode == HttpStatusCode.NotFound)
                    _logger.Log(LogLevel.Info, "No pod options found for haulier");

                Crashes.TrackError(ex);
                _logger.Warn(ex, "Could not fetch pod options");
            }
        }

        /// <summary>
        /// Only stops with IsDelivery count. GuidedDriving becomes true when at least one such
        /// stop's customer does not have ManualDriving enabled for that stop's service code.
        /// LoadScanRoute does the same with Delivery.SkipParcelScan. Example: two delivery stops,
        /// one resolving ManualDriving to enabled and one to disabled, give GuidedDriving true.
        /// With no delivery stops, both flags are false.
        /// </summary>
        public void InitRouteSettings(List<Stop> stops)
        {
            GuidedDriving = stops.Where(x => x.IsDelivery).Any(d => !IsEnabled(GetCustomerConfiguration(d.PickupDelivery.CustomerDetails.Id).ManualDriving, d.PickupDelivery.ServiceCode));
            LoadScanRoute = stops.Where(x => x.IsDelivery).Any(d => !IsEnabled(GetCustomerConfiguration(d.PickupDelivery.CustomerDetails.Id).Delivery.SkipParcelScan, d.PickupDelivery.ServiceCode));
        }

        /// <summary>
        /// Chooses one of four signature settings from the service type (delivery or pickup) and
        /// the stop action (delivering or loading). For example, a pickup-type stop that is being
        /// delivered reads Pickup.SkipSignatureOnDelivery. Any other type or action, including
        /// null, returns false without touching the configuration.
        /// </summary>
        public bool SkipSignature(Stop stop)
        {
            switch (stop.PickupDelivery.ServiceType)
            {
                case "delivery" when stop.GetStopAction() == "delivering":
                    // GetStopAction is evaluated in each case guard until one matches, so one call
                    // can invoke it up to four times.
                    return IsEnabled(GetCustomerConfiguration(stop.PickupDelivery.CustomerDetails.Id).Delivery.SkipSignatureOnDelivery, stop.PickupDelivery.ServiceCode);
                case "delivery" when stop.GetStopAction() == "loading":
                    return IsEnabled(GetCustomerConfiguration(stop.PickupDelivery.CustomerDetails.Id).Delivery.SkipSignatureOnPickup, stop.PickupDelivery.ServiceCode);
                case "pickup" when stop.GetStopAction() == "delivering":
                    return IsEnabled(GetCustomerConfiguration(stop.PickupDelivery.CustomerDetails.Id).Pickup.SkipSignatureOnDelivery, stop.PickupDelivery.ServiceCode);
                case "pickup" when stop.GetStopAction() == "loading":
                    return IsEnabled(GetCustomerConfiguration(stop.PickupDelivery.CustomerDetails.Id).Pickup.SkipSignatureOnPickup, stop.PickupDelivery.ServiceCode);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Uses the same type-by-action matrix as SkipSignature but reads the RequirePhoto
        /// settings; unmatched combinations mean no photo is required.
        /// </summary>
        public bool RequirePhoto(Stop stop)
        {
            switch (stop.PickupDelivery.ServiceType)
            {
                case "delivery" when stop.GetStopAction() == "delivering":
                    return IsEnabled(GetCustomerConfiguration(stop.PickupDelivery.CustomerDetails.Id).Delivery.RequirePhotoOnDelivery, stop.PickupDelivery.ServiceCode);
                case "delivery" when stop.GetStopAction() == "loading":
                    return IsEnabled(GetCustomerConfiguration(stop.PickupDelivery.CustomerDetails.Id).Delivery.RequirePhotoOnPickup, stop.PickupDelivery.ServiceCode);
                case "pickup" when stop.GetStopAction() == "delivering":
                    return IsEnabled(GetCustomerConfiguration(stop.PickupDelivery.CustomerDetails.Id).Pickup.RequirePhotoOnDelivery, stop.PickupDelivery.ServiceCode);
                case "pickup" when stop.GetStopAction() == "loading":
                    return IsEnabled(GetCustomerConfiguration(stop.PickupDelivery.CustomerDetails.Id).Pickup.RequirePhotoOnPickup, stop.PickupDelivery.ServiceCode);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Unlike SkipSignature, this ignores the stop action: a delivery-type stop reads
        /// Delivery.SkipParcelScan and a pickup-type stop reads Pickup.SkipParcelScan, whatever the
        /// action.
        /// </summary>
        public bool SkipParcelScan(Stop stop)
        {
            return stop.PickupDelivery.ServiceType switch
            {
                "delivery" => IsEnabled(GetCustomerConfiguration(stop.PickupDelivery.CustomerDetails.Id).Delivery.SkipParcelScan, stop.PickupDelivery.ServiceCode),
                "pickup" => IsEnabled(GetCustomerConfiguration(stop.PickupDelivery.CustomerDetails.Id).Pickup.SkipParcelScan, stop.PickupDelivery.ServiceCode),
                _ => false
            };
        }

        /// <summary>
        /// True only for a delivery-type stop whose action is delivering. Because of the &amp;&amp;
        /// order, the configuration is looked up only after both string checks pass.
        /// </summary>
        public bool HasPickup(Stop stop)
        {
            return stop.PickupDelivery.ServiceType == "delivery" && stop.GetStopAction() == "delivering" &&
                   IsEnabled(GetCustomerConfiguration(stop.PickupDelivery.CustomerDetails.Id).Delivery.HasPickup, stop.PickupDelivery.ServiceCode);
        }

        /// <summary>
        /// Covers just two of the four combinations: delivery stops being delivered and pickup
        /// stops being loaded. TrackedItems uses the same two, so its list comes from the same
        /// setting tested here.
        /// </summary>
        public bool HasTrackedItems(Stop stop)
        {
            return stop.PickupDelivery.ServiceType switch
            {
                "delivery" when stop.GetStopAction() == "delivering" =>
                    IsEnabled(GetCustomerConfiguration(stop.PickupDelivery.CustomerDetails.Id).Delivery.TrackedItems, stop.PickupDelivery.ServiceCode),
                "pickup" when stop.GetStopAction() == "loading" =>
                    IsEnabled(GetCustomerConfiguration(stop.PickupDelivery.CustomerDetails.Id).Pickup.TrackedItems, stop.PickupDelivery.ServiceCode),
                _ => false
            };
        }

        /// <summary>
        /// Returns the configured item types for the same combinations as HasTrackedItems, but it
        /// does not check whether the setting is enabled; HasTrackedItems is what tells whether the
        /// list applies. Other combinations get a new empty list.
        /// </summary>
        public List<string> TrackedItems(Stop stop)
        {
            return stop.PickupDelivery.ServiceType switch
            {
                "delivery" when stop.GetStopAction() == "delivering" =>
                    GetCustomerConfiguration(stop.PickupDelivery.CustomerDetails.Id).Delivery.TrackedItems.Types,
                "pickup" when stop.GetStopAction() == "loading" =>
                    GetCustomerConfiguration(stop.PickupDelivery.CustomerDetails.Id).Pickup.TrackedItems.Types,
                _ => new List<string>()
            };
        }

        /// <summary>
        /// A service code listed in Exceptions flips the setting. Example: Enabled true with the
        /// stop's code in Exceptions returns false, and any other code returns true. Enabled false
        /// with the code listed returns true.
        /// </summary>
        private static bool IsEnabled(Setting setting, string serviceCode)
        {
            if (setting.Exceptions.Contains(serviceCode))
                return !setting.Enabled;

            return setting.Enabled;
        }

        /// <summary>
        /// Picks customer-specific statuses by stop action: delivering uses DeliveryStatuses,
        /// loading uses PickupStatuses, and any other action gets the default delivery list.
        /// </summary>
        public List<StatusOption> StatusOptions(Stop stop)
        {
            // When the customer has no cached entry, the null-conditional makes the Count
            // comparison false. A cached but empty list also fails the check, so both cases fall
            // back to the built-in defaults.
            return stop.GetStopAction() switch
            {
                "delivering" => _statusOptions.Find(x => x.CustomerId == stop.PickupDelivery.CustomerDetails.Id)?.DeliveryStatuses.Count > 0
                    ? _statusOptions.Find(x => x.CustomerId == stop.PickupDelivery.CustomerDetails.Id)?.DeliveryStatuses // Specific customer
                    : GetDefaultPodStatuses(), // No specific customer
                "loading" => _statusOptions.Find(x => x.CustomerId == stop.PickupDelivery.CustomerDetails.Id)?.PickupStatuses.Count > 0
                    ? _statusOptions.Find(x => x.CustomerId == stop.PickupDelivery.CustomerDetails.Id).PickupStatuses // Specific customer
                    : GetDefaultPopStatuses(), // No specific customer
                _ => GetDefaultPodStatuses()
            };
        }

        /// <summary>
        /// Returns the first configuration whose CustomerId matches. With no loaded list or no
        /// match, it builds a new CustomerConfiguration on each call, and the setting lookups read
        /// that instead.
        /// </summary>
        private CustomerConfiguration GetCustomerConfiguration(string customerId)
        {
            return _configurations?.FirstOrDefault(x => x.CustomerId == customerId) ?? new CustomerConfiguration();
        }

        /// <summary>
        /// Builds a new list on each call with three statuses: delivered, issue with six
        /// sub-statuses, and notdelivered with four. Every status and sub-status has texts for the
        /// language codes en, sv and da.
        /// </summary>
        private List<StatusOption> GetDefaultPodStatuses()
        {
            return new List<StatusOption>
            {
                new StatusOption
                {
                    // Unlike the two statuses below, this one has no SubStatuses assigned.
                    Status = "delivered",
                    Texts = new List<Text>
                    {
                        new Text {LanguageCode = "en", DisplayText = "Delivered"},
                        new Text {LanguageCode = "sv", DisplayText = "Levererad"},
                        new Text {LanguageCode = "da", DisplayText = "Leveret"}
                    }
                },
                new StatusOption
                {
                    Status = "issue",
                    Texts = new List<Text>
                    {
                        new Text {LanguageCode = "en", DisplayText = "Delivered with remark"},
                        new Text {LanguageCode = "sv", DisplayText = "Levererad med anmärkning"},
                        new Text {LanguageCode = "da", DisplayText = "Leveres med anmærkning"}
                    },
                    SubStatuses = new List<SubStatus>
                    {
                        new SubStatus
                        {
                            // Sub-statuses have no Status value of their own; each is told apart
                            // within its parent by Tag.
                            Texts = new List<Text>
                            {
                                new Text {LanguageCode = "en", DisplayText = "Damaged package"},
                                new Text {LanguageCode = "sv", DisplayText = "Skadat paket"},
                                new Text {LanguageCode = "da", DisplayText = "Beskadiget pakke"}
                            },
                            Tag = "DamagedPackage"
                        },
                        new SubStatus
                        {
                            Texts = new List<Text>
                            {
                                new Text {LanguageCode = "en", DisplayText = "Early delivery"},
                                new Text {LanguageCode = "sv", DisplayText = "Tidig leverans"},
                                new Text {LanguageCode = "da", DisplayText = "Tidlig levering"}
                            },
                            Tag = "EarlyDelivery"
                        },
                        new SubStatus
                        {
                            Texts = new List<Text>
                            {
                                new Text {LanguageCode = "en", DisplayText = "Agreement, outside door"},
                                new Text {LanguageCode = "sv", DisplayText = "ÖK. Utanför dörren"},
                                new Text {LanguageCode = "da", DisplayText = "Aftale, uden for døren"}
                            },
                            Tag = "AgreementOutsideDoor"
                        },
                        new SubStatus
                        {
                            Texts = new List<Text>
                            {
                                new Text {LanguageCode = "en", DisplayText = "Poor route planning"},
                                new Text {LanguageCode = "sv", DisplayText = "Dålig ruttplanering"},
                                new Text {LanguageCode = "da", DisplayText = "Dårlig ruteplanlægning"}
                            },
                            Tag = "PoorRoutePlanning"
                        },
                        new SubStatus
                        {
                            Texts = new List<Text>
                            {
                                new Text {LanguageCode = "en", DisplayText = "Traffic"},
                                new Text {LanguageCode = "sv", DisplayText = "Trafik"},
                                new Text {LanguageCode = "da", DisplayText = "Trafik"}
                            },
                            Tag = "Traffic"
                        },
                        new SubStatus
                        {
                            Texts = new List<Text>
                            {
                                new Text {LanguageCode = "en", DisplayText = "Other"},
                                new Text {LanguageCode = "sv", DisplayText = "Annan"},
                                new Text {LanguageCode = "da", DisplayText = "Andet"}
                            },
                            Tag = "Other",
                            RequireUserInput = true
                        }
                    }
                },
                new StatusOption
                {
                    Status = "notdelivered",
                    Texts = new List<Text>
                    {
                        new Text {LanguageCode = "en", DisplayText = "Not Delivered"},
                        new Text {LanguageCode = "sv", DisplayText = "Ej Levererad"},
                        new Text {LanguageCode = "da", DisplayText = "Ikke Afleveret"}
                    },
                    SubStatuses = new List<SubStatus>
                    {
                        new SubStatus
                        {
                            // In each default list, only the Other sub-status sets
                            // RequireUserInput; the rest leave it at its default.
                            Texts = new List<Text>
                            {
                                new Text {LanguageCode = "en", DisplayText = "Wrong Address"},
                                new Text {LanguageCode = "sv", DisplayText = "Fel adress"},
                                new Text {LanguageCode = "da", DisplayText = "Forkert adresse"}
                            },
                            Tag = "WrongAddress"
                        },
                        new SubStatus
                        {
                            Texts = new List<Text>
                            {
                                new Text {LanguageCode = "en", DisplayText = "Weather"},
                                new Text {LanguageCode = "sv", DisplayText = "Väder"},
                                new Text {LanguageCode = "da", DisplayText = "Vejr"}
                            },
                            Tag = "Weather"
                        },
                        new SubStatus
                        {
                            Texts = new List<Text>
                            {
                                new Text {LanguageCode = "en", DisplayText = "Missing package"},
                                new Text {LanguageCode = "sv", DisplayText = "Saknat paket"},
                                new Text {LanguageCode = "da", DisplayText = "Manglende pakke"}
                            },
                            Tag = "MissingPackage"
                        },
                        new SubStatus
                        {
                            Texts = new List<Text>
                            {
                                new Text {LanguageCode = "en", DisplayText = "Other"},
                                new Text {LanguageCode = "sv", DisplayText = "Annan"},
                                new Text {LanguageCode = "da", DisplayText = "Andet"}
                            },
                            Tag = "Other",
                            RequireUserInput = true
                        }
                    }
                }
            };
        }

        /// <summary>
        /// The loading counterpart of GetDefaultPodStatuses. It builds loaded, loadedissue with
        /// four sub-statuses and notloaded with four, again with en, sv and da texts and a new list
        /// on each call.
        /// </summary>
        private List<StatusOption> GetDefaultPopStatuses()
        {
            return new List<StatusOption>
            {
                new StatusOption
                {
                    // These status strings differ from the delivery ones (loaded rather than
                    // delivered), so which values are offered depends on the stop action that
                    // StatusOptions switches on.
                    Status = "loaded",
                    Texts = new List<Text>
                    {
                        new Text {LanguageCode = "en", DisplayText = "Collected"},
                        new Text {LanguageCode = "sv", DisplayText = "Inhämtad"},
                        new Text {LanguageCode = "da", DisplayText = "Indsamlet"}
                    }
                },
                new StatusOption
                {
                    Status = "loadedissue",
                    Texts = new List<Text>
                    {
                        new Text {LanguageCode = "en", DisplayText = "Collected with remark"},
                        new Text {LanguageCode = "sv", DisplayText = "Inhämtad med anmärkning"},
                        new Text {LanguageCode = "da", DisplayText = "Indsamlet med bemærkning"}
                    },
                    SubStatuses = new List<SubStatus>
                    {
                        new SubStatus
                        {
                            // This remark list leaves out the EarlyDelivery and
                            // AgreementOutsideDoor tags found in the delivery remark list.
                            Texts = new List<Text>
                            {
                                new Text {LanguageCode = "en", DisplayText = "Damaged package"},
                                new Text {LanguageCode = "sv", DisplayText = "Skadat paket"},
                                new Text {LanguageCode = "da", DisplayText = "Beskadiget pakke"}
                            },
                            Tag = "DamagedPackage"
                        },
                        new SubStatus
                        {
                            Texts = new List<Text>
                            {
                                new Text {LanguageCode = "en", DisplayText = "Poor route planning"},
                                new Text {LanguageCode = "sv", DisplayText = "Dålig ruttplanering"},
                                new Text {LanguageCode = "da", DisplayText = "Dårlig ruteplanlægning"}
                            },
                            Tag = "PoorRoutePlanning"
                        },
                        new SubStatus
                        {
                            Texts = new List<Text>
                            {
                                new Text {LanguageCode = "en", DisplayText = "Traffic"},
                                new Text {LanguageCode = "sv", DisplayText = "Trafik"},
                                new Text {LanguageCode = "da", DisplayText = "Trafik"}
                            },
                            Tag = "Traffic"
                        },
                        new SubStatus
                        {
                            Texts = new List<Text>
                            {
                                new Text {LanguageCode = "en", DisplayText = "Other"},
                                new Text {LanguageCode = "sv", DisplayText = "Annan"},
                                new Text {LanguageCode = "da", DisplayText = "Andet"}
                            },
                            Tag = "Other",
                            RequireUserInput = true
                        }
                    }
                },
                new StatusOption
                {
                    Status = "notloaded",
                    Texts = new List<Text>
                    {
                        new Text {LanguageCode = "en", DisplayText = "Not Collected"},
                        new Text {LanguageCode = "sv", DisplayText = "Ej Inhämtad"},
                        new Text {LanguageCode = "da", DisplayText = "Ikke Indsamlet"}
                    },
                    SubStatuses = new List<SubStatus>
                    {
                        new SubStatus
                        {
                            // Uses the same four tags as the notdelivered reasons; only the
                            // English WrongAddress text differs, in letter case.
                            Texts = new List<Text>
                            {
                                new Text {LanguageCode = "en", DisplayText = "Wrong address"},
                                new Text {LanguageCode = "sv", DisplayText = "Fel adress"},
                                new Text {LanguageCode = "da", DisplayText = "Forkert adresse"}
                            },
                            Tag = "WrongAddress"
                        },
                        new SubStatus
                        {
                            Texts = new List<Text>
                            {
                                new Text {LanguageCode = "en", DisplayText = "Weather"},
                                new Text {LanguageCode = "sv", DisplayText = "Väder"},
                                new Text {LanguageCode = "da", DisplayText = "Vejr"}
                            },
                            Tag = "Weather"
                        },
                        new SubStatus
                        {
                            Texts = new List<Text>
                            {
                                new Text {LanguageCode = "en", DisplayText = "Missing package"},
                                new Text {LanguageCode = "sv", DisplayText = "Saknat paket"},
                                new Text {LanguageCode = "da", DisplayText = "Manglende pakke"}
                            },
                            Tag = "MissingPackage"
                        },
                        new SubStatus
                        {
                            Texts = new List<Text>
                            {
                                new Text {LanguageCode = "en", DisplayText = "Other"},
                                new Text {LanguageCode = "sv", DisplayText = "Annan"},
                                new Text {LanguageCode = "da", DisplayText = "Andet"}
                            },
                            Tag = "Other",
                            RequireUserInput = true
                        }
                    }
                }
            };
        }
    }
}
