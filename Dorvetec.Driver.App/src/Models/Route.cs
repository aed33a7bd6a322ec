/*
 * Represents a driver's route with its stops and a lifecycle status. The status travels through
 * JSON as the lowercase string InternalStatus. The Status property converts it to and from
 * RouteStatusEnum, and DisplayText and NextCommandText derive translated labels from that status.
 */
using PropertyChanged;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace Dorvetec.Driver.App.Models
{
    [AddINotifyPropertyChangedInterface]
    public class Route : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string Id { get; set; }
        public string RouteNumber { get; set; }
        public string RouteDate { get; set; }

        [JsonProperty("Status")]
        public string InternalStatus { get; set; }

        public List<Stop> Stops { get; set; }

        [JsonIgnore]
        public RouteStatusEnum Status
        {
            get
            {
                // Any string other than the three listed, including null or "completed", reads as
                // COMPLETED.
                return InternalStatus switch
                {
                    "assigned" => RouteStatusEnum.ASSIGNED,
                    "loading" => RouteStatusEnum.LOADING,
                    "started" => RouteStatusEnum.STARTED,
                    _ => RouteStatusEnum.COMPLETED,
                };
            }
            set
            {
                // Skips the write when the status already matches. An unknown stored string
                // already reads as COMPLETED, so setting COMPLETED leaves that string unchanged.
                if (Status == value)
                    return;

                InternalStatus = value switch
                {
                    RouteStatusEnum.ASSIGNED => "assigned",
                    RouteStatusEnum.LOADING => "loading",
                    RouteStatusEnum.STARTED => "started",
                    RouteStatusEnum.COMPLETED => "completed",
                    _ => throw new InvalidOperationException(),
                };
            }
        }

        [JsonIgnore]
        public string DisplayText
        {
            get
            {

                // For example, a LOADING route numbered 12 shows the start translation, a space,
                // then 12; started and completed routes show just the number.
                return Status switch
                {
                    RouteStatusEnum.ASSIGNED => Resx.AppTranslations.RouteView_Load + " " + RouteNumber,
                    RouteStatusEnum.LOADING => Resx.AppTranslations.RouteView_Start + " " + RouteNumber,
                    _ => RouteNumber
                };
            }
        }

        [JsonIgnore]
        public string NextCommandText
        {
            get
            {
                return Status switch
                {
                    RouteStatusEnum.ASSIGNED => Resx.AppTranslations.RouteView_Load,
                    RouteStatusEnum.LOADING => Resx.AppTranslations.RouteView_Start_Driving,
                    _ => ""
                };
            }
        }
    }
}
