/*
 * Pins the status rules of Stop and Route as tables. StopStatusRules builds a stop from a service
 * type and a status, then compares its four flags, written as letters, and the action
 * GetStopAction picks. The Route test checks the mapping between the server's status string and
 * RouteStatusEnum in both directions.
 */
using Dorvetec.Driver.App.Models;
using Xunit;

namespace Dorvetec.Driver.App.Tests
{
    public class StopRulesTests
    {
        /// <summary>
        /// flags: C IsStopCompleted, S IsServiceCompleted, O IsSuccessful, F IsFailed.
        /// </summary>
        [Theory]
        [InlineData("delivery", "inprogress", "", "delivering")]
        [InlineData("delivery", "issue", "CSO", "delivering")]
        [InlineData("delivery", "notdelivered", "CSF", "delivering")]
        [InlineData("pickup", "inprogress", "", "loading")]
        [InlineData("pickup", "loaded", "SO", "delivering")]
        [InlineData("pickup", "loadedissue", "SO", "delivering")]
        [InlineData("pickup", "notloaded", "SF", "delivering")]
        [InlineData("pickup", "delivered", "CSO", "delivering")]
        [InlineData("dropoff", "completed", "CSO", "delivering")]
        [InlineData("dropoff", "inprogress", "", "delivering")]
        public void StopStatusRules(string service, string status, string flags, string action)
        {
            // A dropoff is a service-point stop with no pickup-delivery service type; the other
            // rows are pickup-delivery stops.
            var stop = new Stop { StopType = service == "dropoff" ? "servicepoint" : "pickupdelivery", Status = status };
            stop.ServicePoint.ServiceType = service;
            stop.PickupDelivery.ServiceType = service == "dropoff" ? null : service;

            // Flags joined in C, S, O, F order: a notloaded pickup gives SF, its service done and
            // failed but the stop itself not completed.
            var actual = (stop.IsStopCompleted ? "C" : "") + (stop.IsServiceCompleted ? "S" : "") + (stop.IsSuccessful ? "O" : "") + (stop.IsFailed ? "F" : "");

            Assert.Equal(flags, actual);
            // Only a pickup still in progress asks for loading; every other row gives delivering.
            Assert.Equal(action, stop.GetStopAction());
        }

        [Fact]
        public void RouteStatusMapsTheServerStringAndReadsUnknownAsCompleted()
        {
            var route = new Route { InternalStatus = "loading" };
            Assert.Equal(RouteStatusEnum.LOADING, route.Status);

            route.Status = RouteStatusEnum.STARTED;
            Assert.Equal("started", route.InternalStatus);

            // An unknown string such as archived reads as COMPLETED, setting COMPLETED keeps the
            // raw string unchanged, and ASSIGNED writes assigned.
            route.InternalStatus = "archived";
            Assert.Equal(RouteStatusEnum.COMPLETED, route.Status);
            route.Status = RouteStatusEnum.COMPLETED;
            Assert.Equal("archived", route.InternalStatus);
            route.Status = RouteStatusEnum.ASSIGNED;
            Assert.Equal("assigned", route.InternalStatus);
        }
    }
}
