// Stand-in for the delivery back-end server: the endpoints of the app's IRouteApi, ITokenApi and IDriverApi.
using System;
using System.Buffers.Text;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Dorvetec.Driver.Backend
{
    public static class BackendApp
    {
        static readonly string[] DoneStatuses = { "delivered", "issue", "notdelivered", "notloaded", "completed" };
        static readonly string[] Statuses = DoneStatuses.Concat(new[] { "pending", "inprogress", "loaded", "loadedissue" }).ToArray();

        /// <summary>
        /// Builds the server with fresh state from the data file (setting "Data", e.g. --data x.json, relative to the
        /// output folder); --urls sets where it listens. The state is the BackendState service.
        /// </summary>
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            var config = builder.Configuration;
            var json = new JsonSerializerOptions();
            ConfigureJson(json);
            var state = JsonSerializer.Deserialize<BackendState>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, config["Data"])), json);
            foreach (var driver in state.Drivers.Where(d => d.Route != null))
            {
                driver.Route.RouteDate = DateTime.Today.ToString("yyyy-MM-dd");
            }
            builder.Services.AddSingleton(state);
            builder.Services.ConfigureHttpJsonOptions(o => ConfigureJson(o.SerializerOptions));
            var app = builder.Build();

            var secret = Encoding.UTF8.GetBytes(config["JwtSecret"]);
            string Sign(string data) => Base64Url.EncodeToString(HMACSHA256.HashData(secret, Encoding.ASCII.GetBytes(data)));

            Driver Authenticate(string header)
            {
                var parts = header.StartsWith("Bearer ") ? header[7..].Split('.') : null;
                if (parts?.Length != 3 || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign(parts[0] + "." + parts[1])), Encoding.ASCII.GetBytes(parts[2])))
                {
                    return null;
                }
                var claims = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1]));
                return (long)claims["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? state.Drivers.Find(d => d.Id == (string)claims["sub"]) : null;
            }

            string Store(HttpContext c, string base64)
            {
                byte[] bytes;
                try
                {
                    bytes = Convert.FromBase64String(base64 ?? "");
                }
                catch (FormatException)
                {
                    return null;
                }
                if (bytes.Length == 0)
                {
                    return null;
                }
                var id = Guid.NewGuid().ToString("N");
                state.Photos[id] = bytes;
                return $"{c.Request.Scheme}://{c.Request.Host}/photos/{id}";
            }

            // One request at a time, so the handlers can change the state freely; /v1 and /v2 need a valid token.
            var gate = new SemaphoreSlim(1);
            app.Use(async (c, next) =>
            {
                await gate.WaitAsync();
                try
                {
                    if (c.Request.Path.StartsWithSegments("/v1") || c.Request.Path.StartsWithSegments("/v2"))
                    {
                        var driver = Authenticate(c.Request.Headers.Authorization.ToString());
                        if (driver == null)
                        {
                            c.Response.StatusCode = StatusCodes.Status401Unauthorized;
                            return;
                        }
                        c.Items["driver"] = driver;
                    }
                    await next(c);
                }
                finally
                {
                    gate.Release();
                }
            });

            app.MapPost("/OAuth/Token", async (HttpContext c) =>
            {
                if (!c.Request.HasFormContentType)
                {
                    return Results.BadRequest();
                }
                var form = await c.Request.ReadFormAsync();
                string refresh = form["refresh_token"];
                var driver = string.IsNullOrEmpty(refresh)
                    ? state.Drivers.Find(d => string.Equals(d.UserName, form["user_name"], StringComparison.OrdinalIgnoreCase) && d.Password == form["password"])
                    : state.Drivers.Find(d => state.RefreshTokens.TryGetValue(refresh, out var id) && id == d.Id);
                if (driver == null)
                {
                    return Results.Unauthorized();
                }
                refresh = Guid.NewGuid().ToString("N");
                state.RefreshTokens[refresh] = driver.Id;
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var claims = new
                {
                    sub = driver.Id,
                    iss = $"{c.Request.Scheme}://{c.Request.Host}",
                    aud = "driver-app",
                    token_use = "id",
                    event_id = Guid.NewGuid().ToString(),
                    cognitousername = driver.UserName,
                    customhaulier_id = driver.HaulierId,
                    name = driver.Name,
                    email = driver.Email,
                    phone_number = driver.PhoneNumber,
                    auth_time = now,
                    iat = now,
                    exp = now + 60 * config.GetValue<int>("TokenMinutes")
                };
                var data = Base64Url.EncodeToString("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8) + "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims));
                return Results.Ok(new { id_token = data + "." + Sign(data), refresh_token = refresh });
            });

            app.MapGet("/v1/routes", (HttpContext c, string routeId) =>
                RouteOf(c, routeId) is { } route ? Results.Ok(route.Stops) : Results.NotFound());

            app.MapGet("/v1/routes/my-route", (HttpContext c) =>
                Me(c).Route is { } route ? Results.Ok(route) : Results.NotFound());

            app.MapGet("/v1/routes/{routeId}/stops/{stopId}", (HttpContext c, string routeId, string stopId) =>
                StopIn(c, routeId, stopId) is { } stop ? Results.Ok(stop) : Results.NotFound());

            // The stop already in progress, else the first pending one by SortOrder (a loaded pickup waits for its drop-off).
            app.MapPut("/v1/routes/{routeId}/get-inprogress-guided", (HttpContext c, string routeId) =>
                RouteOf(c, routeId)?.Stops.Where(s => s.Status is "pending" or "inprogress").OrderBy(s => s.Status != "inprogress").ThenBy(s => s.SortOrder).FirstOrDefault() is { } stop
                    ? SetInProgress(c, stop)
                    : Results.NotFound());

            app.MapPut("/v1/routes/{routeId}/set-inprogress-manual/{stopId}", (HttpContext c, string routeId, string stopId) =>
                StopIn(c, routeId, stopId) is not { } stop ? Results.NotFound() : Done(stop) ? Results.Conflict() : SetInProgress(c, stop));

            app.MapPut("/v1/routes/{routeId}/load", (HttpContext c, string routeId) => Move(c, routeId, "assigned", "loading"));

            app.MapPut("/v1/routes/{routeId}/start", (HttpContext c, string routeId) => Move(c, routeId, "loading", "started"));

            app.MapPut("/v1/stops/{stopId}/update", (HttpContext c, string stopId, StopUpdate update) =>
            {
                var stop = StopOf(c, stopId);
                if (stop == null)
                {
                    return Results.NotFound();
                }
                if (!Statuses.Contains(update.Status))
                {
                    return Results.BadRequest();
                }
                if (stop.PickupDelivery is { } pd)
                {
                    // A pickup in progress is being loaded; anything else is being delivered.
                    (pd.ServiceType == "pickup" && stop.Status == "inprogress" ? pd.ProofOfPickup : pd.ProofOfDelivery).Comment = update.DriverComment;
                    pd.TrackedItems = update.TrackedItems ?? pd.TrackedItems;
                }
                stop.Status = update.Status;
                stop.SubStatus = update.SubStatus;
                stop.CompletedAt = Done(stop) ? DateTimeOffset.Now : null;
                update.StopId = stopId;
                update.ReceivedAt = DateTimeOffset.Now;
                state.Updates.Add(update);
                if (Me(c).Route.Stops.All(Done))
                {
                    Me(c).Route.Status = "completed";
                }
                return Results.NoContent();
            });

            app.MapPost("/v1/stops/{stopId}/scanning", (HttpContext c, string stopId, ScanData scan) =>
            {
                var pd = StopOf(c, stopId)?.PickupDelivery;
                if (pd == null)
                {
                    return Results.NotFound();
                }
                // The plan is the server's; the app may send the scan lists without it.
                scan.Planned = pd.ScanData.Planned;
                pd.ScanData = scan;
                return Results.NoContent();
            });

            app.MapPost("/v1/stops/{stopId}/signature", (HttpContext c, string stopId, MediaContract body) =>
            {
                var proof = Proof(StopOf(c, stopId), body.Service);
                var url = proof == null ? null : Store(c, body.SignatureBase64);
                if (url == null)
                {
                    return proof == null ? Results.NotFound() : Results.BadRequest();
                }
                proof.Signature = new Signature { FullName = body.FullName, SignedAt = DateTimeOffset.Now, Url = url };
                return Results.NoContent();
            });

            app.MapPost("/v1/stops/{stopId}/photo2", (HttpContext c, string stopId, MediaContract body) =>
            {
                var proof = Proof(StopOf(c, stopId), body.Service);
                var url = proof == null ? null : Store(c, body.PhotoBase64);
                if (url == null)
                {
                    return proof == null ? Results.NotFound() : Results.BadRequest();
                }
                proof.PhotoUrls.Add(url);
                return Results.Text(url);
            });

            // The app drops the last URL of its list, so the last photo goes here too.
            app.MapPost("/v1/stops/{stopId}/deletephoto2", (HttpContext c, string stopId, MediaContract body) =>
            {
                var urls = Proof(StopOf(c, stopId), body.Service)?.PhotoUrls;
                if (urls is not { Count: > 0 })
                {
                    return Results.NotFound();
                }
                state.Photos.Remove(urls[^1][(urls[^1].LastIndexOf('/') + 1)..]);
                urls.RemoveAt(urls.Count - 1);
                return Results.NoContent();
            });

            app.MapGet("/photos/{id}", (string id) => state.Photos.TryGetValue(id, out var bytes)
                ? Results.File(bytes, bytes[0] == 0x89 ? "image/png" : bytes[0] == 0xFF ? "image/jpeg" : "application/octet-stream")
                : Results.NotFound());

            app.MapGet("/v1/routes/{routeId}/stops/{stopId}/stopmessages", (HttpContext c, string routeId, string stopId) =>
                StopIn(c, routeId, stopId)?.PickupDelivery is { } pd ? Results.Ok(pd.Messages) : Results.NotFound());

            app.MapPut("/v1/routes/{routeId}/stops/{stopId}/stopmessages/readall", (HttpContext c, string routeId, string stopId) =>
            {
                var pd = StopIn(c, routeId, stopId)?.PickupDelivery;
                pd?.Messages.ForEach(m => m.HasBeenRead = true);
                return pd == null ? Results.NotFound() : Results.NoContent();
            });

            app.MapGet("/v1/routes/{routeId}/GetSummary", (HttpContext c, string routeId) =>
            {
                var done = RouteOf(c, routeId)?.Stops.Where(s => s.CompletedAt != null).ToList();
                if (done == null)
                {
                    return Results.NotFound();
                }
                var stars = state.Ratings.Where(r => done.Any(s => s.Id == r.StopId)).Select(r => r.Stars).ToList();
                return Results.Ok(new
                {
                    AverageInTimePercent = done.Count == 0 ? 0 : Math.Round(100m * done.Count(s => s.CompletedAt >= s.TimeWindowStart && s.CompletedAt <= s.TimeWindowEnd) / done.Count, 1),
                    AverageRating = stars.Count == 0 ? 0 : Math.Round((decimal)stars.Average(), 1),
                    NumberOfRatingsReceived = stars.Count,
                    NumberOfStops = done.Count,
                    NumberOfFiveStars = stars.Count(s => s == 5)
                });
            });

            app.MapGet("/v2/driver/configs", (HttpContext c) =>
                state.Configurations.Where(x => (string)x["HaulierId"] == Me(c).HaulierId));

            app.MapGet("/v2/driver/statusoptions/{customerId}", (string customerId) =>
                state.StatusOptions.Find(x => (string)x["CustomerId"] == customerId) is { } options ? Results.Ok(options) : Results.NotFound());

            app.MapPost("/v2/driver/tracking", (HttpContext c, TrackingPoint point) =>
            {
                point.DriverId = Me(c).Id;
                point.ReceivedAt = DateTimeOffset.Now;
                state.Tracking.Add(point);
                return Results.NoContent();
            });

            return app;
        }

        static void ConfigureJson(JsonSerializerOptions options)
        {
            options.PropertyNamingPolicy = null;
            options.PropertyNameCaseInsensitive = true;
            options.ReadCommentHandling = JsonCommentHandling.Skip;
            options.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
            options.Converters.Add(new TimeOfDayConverter());
        }

        static Driver Me(HttpContext c) => (Driver)c.Items["driver"];

        static Route RouteOf(HttpContext c, string routeId) => Me(c).Route is { } route && route.Id == routeId ? route : null;

        static Stop StopIn(HttpContext c, string routeId, string stopId) => RouteOf(c, routeId)?.Stops.Find(s => s.Id == stopId);

        static Stop StopOf(HttpContext c, string stopId) => Me(c).Route?.Stops.Find(s => s.Id == stopId);

        static bool Done(Stop stop) => DoneStatuses.Contains(stop.Status);

        static ProofOfCompletion Proof(Stop stop, string service) => service switch
        {
            "delivery" => stop?.PickupDelivery?.ProofOfDelivery,
            "pickup" => stop?.PickupDelivery?.ProofOfPickup,
            _ => null
        };

        static IResult SetInProgress(HttpContext c, Stop stop)
        {
            foreach (var other in Me(c).Route.Stops.Where(s => s.Status == "inprogress"))
            {
                other.Status = "pending";
            }
            stop.Status = "inprogress";
            return Results.Ok(stop);
        }

        static IResult Move(HttpContext c, string routeId, string from, string to)
        {
            var route = RouteOf(c, routeId);
            if (route == null)
            {
                return Results.NotFound();
            }
            if (route.Status != from)
            {
                return Results.Conflict();
            }
            route.Status = to;
            return Results.NoContent();
        }
    }
}
