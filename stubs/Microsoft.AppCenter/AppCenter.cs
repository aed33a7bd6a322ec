// Stand-in for the Microsoft.AppCenter, .Analytics and .Crashes packages: events and errors kept in memory and traced.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static string AppSecret { get; private set; }

        public static string UserId { get; private set; }

        public static IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Only keeps the secret and traces the service names, whereas the real SDK also starts
        /// those services, which then send events, errors and crashes to App Center.
        /// </summary>
        public static void Start(string appSecret, params Type[] services)
        {
            AppSecret = appSecret;
            Trace.WriteLine($"AppCenter: started {string.Join(", ", services.Select(s => s.Name))}");
        }

        public static void SetUserId(string userId) => UserId = userId;

        public static void SetCustomProperties(CustomProperties properties)
        {
            foreach (var p in properties.Properties)
            {
                Properties[p.Key] = p.Value;
            }
        }
    }

    public class CustomProperties
    {
        internal Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();

        public CustomProperties Set(string key, string value)
        {
            Properties[key] = value;
            return this;
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static List<(string Name, IDictionary<string, string> Properties)> Events { get; } = new List<(string, IDictionary<string, string>)>();

        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            lock (Events)
            {
                Events.Add((name, properties));
            }
            Trace.WriteLine($"AppCenter event: {name} {string.Join(", ", properties ?? new Dictionary<string, string>())}");
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class ErrorAttachmentLog
    {
        public string FileName { get; set; }

        public string ContentType { get; set; }

        public byte[] Data { get; set; }

        public static ErrorAttachmentLog AttachmentWithBinary(byte[] data, string filename, string contentType) =>
            new ErrorAttachmentLog { Data = data, FileName = filename, ContentType = contentType };
    }

    public class ErrorReport
    {
        public string Id { get; } = Guid.NewGuid().ToString();

        public DateTimeOffset AppErrorTime { get; } = DateTimeOffset.Now;

        public Exception Exception { get; set; }

        public IDictionary<string, string> Properties { get; set; }

        public ErrorAttachmentLog[] Attachments { get; set; }
    }

    public static class Crashes
    {
        /// <summary>
        /// Here it is called only by GenerateTestCrash, whereas the real SDK calls it for each
        /// crash report it is about to send after a crash has ended the app.
        /// </summary>
        public static Func<ErrorReport, IEnumerable<ErrorAttachmentLog>> GetErrorAttachments { get; set; }

        public static List<ErrorReport> Errors { get; } = new List<ErrorReport>();

        public static void TrackError(Exception exception, IDictionary<string, string> properties = null, params ErrorAttachmentLog[] attachments)
        {
            Record(new ErrorReport { Exception = exception, Properties = properties, Attachments = attachments });
        }

        /// <summary>
        /// The crash a test crash stands for is reported here without ending the host, with the
        /// attachments that GetErrorAttachments gives crash reports.
        /// </summary>
        public static void GenerateTestCrash()
        {
            var report = new ErrorReport { Exception = new TestCrashException() };
            report.Attachments = GetErrorAttachments?.Invoke(report)?.ToArray();
            Record(report);
        }

        private static void Record(ErrorReport report)
        {
            lock (Errors)
            {
                Errors.Add(report);
            }
            Trace.WriteLine($"AppCenter error: {report.Exception.GetType().Name}: {report.Exception.Message} ({report.Attachments?.Length ?? 0} attachments)");
        }
    }

    public class TestCrashException : Exception
    {
        public TestCrashException() : base("Test crash")
        {
        }
    }
}
