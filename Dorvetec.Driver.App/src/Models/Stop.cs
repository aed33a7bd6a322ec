/*
 * Derives display values and status checks for one route stop from its DTO fields, converting
 * every time to local time first. Lateness and earliness compare the adjusted ETA with the
 * original ETA, falling back to the time window when the original is missing. The completion and
 * success checks branch on StopType together with the nested PickupDelivery or ServicePoint
 * service type, and compare Status against fixed lowercase strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorvetec.Driver.App.Models
{
    public class Stop : StopDto
    {
        /// <summary>
        /// ToLocalTime leaves Local values unchanged and treats Unspecified ones as UTC, so results
        /// depend on the Kind the deserializer assigned.
        /// </summary>
        public DateTime TimeWindowStartLocal => TimeWindowStart.ToLocalTime();
        public DateTime TimeWindowEndLocal => TimeWindowEnd.ToLocalTime();
        public DateTime? EstimatedTimeLocal => EstimatedTime?.ToLocalTime();
        public DateTime? EstimatedTimeAdjustedLocal => EstimatedTimeAdjusted?.ToLocalTime();
        public DateTime? CompletedAtLocal => CompletedAt?.ToLocalTime();

        public double MinutesLate
        {
            get
            {
                var adjustedEta = EstimatedTimeAdjustedLocal;
                var originalEta = EstimatedTimeLocal ?? TimeWindowEndLocal;
                // A null adjusted ETA makes the lifted comparison false, giving 0. Example:
                // original ETA 10:00 and adjusted 10:25 give 25; with no original ETA and a window
                // end of 10:15, the result is 10.
                return adjustedEta > originalEta ? adjustedEta.Value.Subtract(EstimatedTimeLocal ?? TimeWindowEndLocal).TotalMinutes : 0;
            }
        }

        public double MinutesEarly
        {
            get
            {
                var adjustedEta = EstimatedTimeAdjustedLocal;
                var originalEta = EstimatedTimeLocal ?? TimeWindowStartLocal;
                // Mirrors MinutesLate against the window start: original 09:30 and adjusted 09:10
                // give 20, and a null adjusted ETA gives 0.
                return adjustedEta < originalEta ? (EstimatedTimeLocal ?? TimeWindowStartLocal).Subtract(EstimatedTimeAdjustedLocal.Value).TotalMinutes : 0;
            }
        }


        public bool IsLate => MinutesLate > 0;
        public bool IsEarly => MinutesEarly > 0;

        /// <summary>
        /// False when there is no adjusted ETA, and also when it equals the window start exactly.
        /// </summary>
        public bool IsWithinTimeWindowStart => EstimatedTimeAdjustedLocal > TimeWindowStartLocal;

        public string DeliveryWindow => $"{TimeWindowStartLocal:HH:mm} - {TimeWindowEndLocal:HH:mm}";

        /// <summary>
        /// The local time of completion; null when not completed.
        /// </summary>
        public string DeliveredAtTime => CompletedAtLocal?.ToString("HH:mm");
        /// <summary>
        /// Empty string rather than null when no adjusted ETA exists, so bound labels show nothing.
        /// </summary>
        public string EtaHour => EstimatedTimeAdjustedLocal?.ToString("HH:mm") ?? string.Empty;

        public string OriginalEtaHour => EstimatedTimeLocal?.ToString("HH:mm") ?? string.Empty;

        /// <summary>
        /// A null ScanData or Planned list joins a single empty string and yields ""; planned items
        /// A and B give "A, B".
        /// </summary>
        public string PlannedParcels => string.Join(", ", PickupDelivery.ScanData?.Planned ?? new List<string>() { string.Empty });

        public int PlannedParcelsCount => PickupDelivery.ScanData?.Planned?.Count ?? 0;
        public bool IsStopCompleted
        {
            get
            {
                // Pickups and deliveries share the same three terminal statuses here. Only the
                // drop-off service point uses "completed", and every other stop type or service
                // type is never complete.
                switch (StopType)
                {
                    case "pickupdelivery" when PickupDelivery.ServiceType == "delivery":
                        return Status == "delivered" || Status == "issue" || Status == "notdelivered";
                    case "servicepoint" when ServicePoint.ServiceType == "dropoff":
                        return Status == "completed";
                }

                if (StopType == "pickupdelivery" && PickupDelivery.ServiceType == "pickup")
                {
                    return Status == "delivered" || Status == "issue" || Status == "notdelivered";
                }

                return false;
            }
        }

        public bool IsServiceCompleted
        {
            get
            {
                switch (StopType)
                {
                    case "pickupdelivery" when PickupDelivery.ServiceType == "delivery":
                        return Status == "delivered" || Status == "issue" || Status == "notdelivered";
                    case "servicepoint" when ServicePoint.ServiceType == "dropoff":
                        return Status == "completed";
                }

                if (StopType == "pickupdelivery" && PickupDelivery.ServiceType == "pickup")
                {
                    // Unlike IsStopCompleted, a pickup also counts as done once it is loaded, not
                    // loaded, or loaded with an issue.
                    return Status == "delivered" || Status == "issue" || Status == "notdelivered" || Status == "loaded" || Status == "notloaded" ||
                           Status == "loadedissue";
                }

                return false;
            }
        }

        public bool IsSuccessful
        {
            get
            {
                switch (StopType)
                {
                    case "pickupdelivery" when PickupDelivery.ServiceType == "delivery":
                        return Status == "delivered" || Status == "issue";
                    case "servicepoint" when ServicePoint.ServiceType == "dropoff":
                        return Status == "completed";
                }

                if (StopType == "pickupdelivery" && PickupDelivery.ServiceType == "pickup")
                {
                    // An issue status still counts as success; only the not-loaded and
                    // not-delivered outcomes are excluded.
                    return Status == "loaded" || Status == "loadedissue" || Status == "delivered" || Status == "issue";
                }

                return false;
            }
        }

        public bool IsFailed
        {
            get
            {
                // Keys on the service type alone without checking StopType; an unset ServiceType,
                // as in the default PickupDelivery, gives false.
                switch (PickupDelivery.ServiceType)
                {
                    case "delivery":
                        return Status == "notdelivered";
                    case "pickup":
                        return Status == "notloaded" || Status == "notdelivered";
                }

                return false;
            }
        }


        public bool InProgress => Status == "inprogress";

        public bool IsIssue
        {
            get
            {
                if (StopType == "pickupdelivery")
                {
                    if (PickupDelivery.ServiceType == "delivery")
                    {
                        return Status == "issue";
                    }

                    if (PickupDelivery.ServiceType == "pickup")
                    {
                        return Status == "loadedissue";
                    }
                }

                return false;
            }
        }

        public bool IsPickup => PickupDelivery.ServiceType == "pickup";
        public bool IsDelivery => PickupDelivery.ServiceType == "delivery";

        public bool IsDropOff => StopType == "servicepoint" && ServicePoint.ServiceType == "dropoff";

        /// <summary>
        /// Returns "loading" only for a pickup in progress; every other combination, including a
        /// loaded pickup, maps to "delivering".
        /// </summary>
        public string GetStopAction()
        {
            switch (PickupDelivery.ServiceType)
            {
                case "delivery" when Status == "inprogress":
                    return "delivering";
                case "pickup" when Status == "loaded":
                    return "delivering";
                case "pickup" when Status == "inprogress":
                    return "loading";
            }

            return "delivering";
        }
    }
}
