/*
 * Lower-case status codes with no spaces or separators, so not-delivered is spelled notdelivered
 * and loaded-with-issue is spelled loadedissue. Callers must match these spellings exactly.
 */
namespace Dorvetec.Driver.App.Constants
{
    public static class StopStatus
    {
        public const string InProgress = "inprogress";
        public const string NotDelivered = "notdelivered";
        public const string Delivered = "delivered";
        public const string Issue = "issue";
        public const string Pending = "pending";
        public const string Loaded = "loaded";
        public const string NotLoaded = "notloaded";
        public const string LoadedWithIssue = "loadedissue";
    }
}
