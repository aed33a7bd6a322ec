/*
 * Fixed label strings for user actions and outcomes, kept as constants so that every caller uses
 * one exact spelling. Several come in pairs that differ only by input source, either camera or
 * scanning unit, for parcels, pickups and all deliveries. The values mix title case and sentence
 * case.
 */
namespace Dorvetec.Driver.App.Constants
{
    /// <summary>
    /// Members are const, so their text is copied into each call site when it is compiled, and a
    /// changed value reaches only the code that is recompiled.
    /// </summary>
    public static class AppcenterEvents
    {
        public const string ScanParcelsCamera  = "Scan Parcels Camera"; 
        public const string ScanParcelsScanningUnit  = "Scan Parcels Scanning Unit";
        public const string OpenStop  = "Open Stop";
        public const string RefreshStop  = "Refresh Stop";
        public const string NextStop  = "Next Stop";
        public const string StartAutoNavigation  = "Start Automatic Navigation";
        public const string StartNavigation  = "Start Navigation";
        public const string SaveStop  = "Save Stop";
        public const string SaveStopFailed  = "Save Stop Failed";
        public const string DeliveryAttemptOutsideDestWarning  = "Complete Stop Outside Destination Warning";
        /// <summary>
        /// Unlike its neighbours, this value is a lower-case sentence with a trailing period, and
        /// it is used exactly as written.
        /// </summary>
        public const string DeliveredBeforeTimeWindowOpened  = "Completed before timewindow opened.";
        public const string RouteCompleted  = "Route Completed";
        public const string OpenMessages  = "Open Messages";
        public const string CallConsumer  = "Call Consumer";
        public const string LoggedIn  = "Logged in";
        public const string FailedToLogin  = "Failed to login";
        public const string Logout  = "Logout";
        public const string LoadRoute  = "Load Route";
        public const string StartRoute  = "Start Route";
        public const string TookScreenShot  = "Took screenshot";
        public const string TappedReadAllMessages  = "Tapped Read All Messages";
        public const string RestartBackGroundServices  = "Restart Background Services";
        public const string ShowAppMenu  = "Show App Menu";
        public const string ScanPickupsCamera  = "Scan Pickups Camera";
        public const string ScanPickupsScanningUnit  = "Scan Pickups Scanning Unit";
        public const string ScanAllDeliveriesScanningUnit  = "Scan all deliveries scanning unit";
        public const string ScanAllDeliveriesCamera  = "Scan all deliveries camera";
        public const string StopSelected = "Stop selected manually";
    }
}
