// Stand-in for the delivery back-end server: its in-memory state and the wire shapes of the app's models.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Dorvetec.Driver.Backend
{
    /// <summary>Loaded from the data file; the get-only lists are what the server recorded since.</summary>
    public class BackendState
    {
        public List<Driver> Drivers { get; set; } = new();
        public List<JsonObject> Configurations { get; set; } = new();
        public List<JsonObject> StatusOptions { get; set; } = new();
        public List<Rating> Ratings { get; set; } = new();

        public List<StopUpdate> Updates { get; } = new();
        public List<TrackingPoint> Tracking { get; } = new();
        public Dictionary<string, byte[]> Photos { get; } = new();
        public Dictionary<string, string> RefreshTokens { get; } = new();
    }

    public class Driver
    {
        public string Id { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string HaulierId { get; set; }
        public Route Route { get; set; }
    }

    public class Route
    {
        public string Id { get; set; }
        public string RouteNumber { get; set; }
        public string RouteDate { get; set; }
        public string Status { get; set; }
        public List<Stop> Stops { get; set; } = new();
    }

    public class Stop
    {
        public string Id { get; set; }
        public string StopType { get; set; }
        public string Status { get; set; }
        public string SubStatus { get; set; }
        public int SortOrder { get; set; }
        public DateTimeOffset TimeWindowStart { get; set; }
        public DateTimeOffset TimeWindowEnd { get; set; }
        public DateTimeOffset? EstimatedTime { get; set; }
        public DateTimeOffset? EstimatedTimeAdjusted { get; set; }
        public DateTimeOffset? CompletedAt { get; set; }
        public PickupDelivery PickupDelivery { get; set; }

        /// <summary>ServicePoint and anything else the server only passes on.</summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Other { get; set; }
    }

    public class PickupDelivery
    {
        public string ServiceType { get; set; }
        public ScanData ScanData { get; set; } = new();
        public ProofOfCompletion ProofOfPickup { get; set; } = new();
        public ProofOfCompletion ProofOfDelivery { get; set; } = new();
        public List<TrackedItem> TrackedItems { get; set; } = new();
        public List<StopMessage> Messages { get; set; } = new();

        /// <summary>Addresses, consumer and customer details, references: passed on as read.</summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Details { get; set; }
    }

    public class ScanData
    {
        public List<string> Planned { get; set; } = new();
        public List<string> Loaded { get; set; } = new();
        public List<string> Scanned { get; set; } = new();
        public bool Override { get; set; }
        public string OverrideReason { get; set; }
    }

    public class ProofOfCompletion
    {
        public string Comment { get; set; }
        public List<string> PhotoUrls { get; set; } = new();
        public Signature Signature { get; set; }
    }

    public class Signature
    {
        public string FullName { get; set; }
        public DateTimeOffset? SignedAt { get; set; }
        public string Url { get; set; }
    }

    public class TrackedItem
    {
        public string Type { get; set; }
        public int? IncomingCount { get; set; }
        public int? OutgoingCount { get; set; }
    }

    public class StopMessage
    {
        public string Id { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public string Sender { get; set; }
        public string SenderType { get; set; }
        public bool HasBeenRead { get; set; }
        public string Message { get; set; }
    }

    public class Rating
    {
        public string StopId { get; set; }
        public int Stars { get; set; }
    }

    /// <summary>Body of PUT stops/{id}/update, kept with the stop id and arrival time.</summary>
    public class StopUpdate
    {
        public string StopId { get; set; }
        public DateTimeOffset ReceivedAt { get; set; }
        public string DriverComment { get; set; }
        public List<TrackedItem> TrackedItems { get; set; }
        public string Status { get; set; }
        public string SubStatus { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? Accuracy { get; set; }
    }

    /// <summary>Body of POST /v2/driver/tracking, kept with the driver and arrival time.</summary>
    public class TrackingPoint
    {
        public string DriverId { get; set; }
        public DateTimeOffset ReceivedAt { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? Accuracy { get; set; }
        public int? Bearing { get; set; }
        public int MetersMoved { get; set; }
        public int SecondsSinceLastUpdate { get; set; }
        public int? Speed { get; set; }
    }

    /// <summary>Body of the signature, photo2 and deletephoto2 calls.</summary>
    public class MediaContract
    {
        public string FullName { get; set; }
        public string SignatureBase64 { get; set; }
        public string PhotoBase64 { get; set; }
        public string Service { get; set; }
    }

    /// <summary>Reads "HH:mm" (as in the data file) as that time today, local; anything else as ISO 8601.</summary>
    public class TimeOfDayConverter : JsonConverter<DateTimeOffset>
    {
        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var text = reader.GetString();
            return TimeSpan.TryParseExact(text, @"hh\:mm", CultureInfo.InvariantCulture, out var time)
                ? new DateTimeOffset(DateTime.Today + time)
                : DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
        }

        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value);
        }
    }
}
