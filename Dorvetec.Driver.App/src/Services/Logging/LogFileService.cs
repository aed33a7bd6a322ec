using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.AppCenter.Crashes;
using NLog;
using NLog.Targets;

namespace Dorvetec.Driver.App.Services.Logging
{
    /// <summary>
    /// Hands the log files written by the NLog file targets to crash reports, gzip-compressed.
    /// </summary>
    public class LogFileService
    {
        private readonly LogFactory _logFactory;

        public LogFileService(LogFactory logFactory)
        {
            _logFactory = logFactory;
        }

        /// <summary>
        /// One attachment per existing log file; an empty array when nothing has been logged yet.
        /// </summary>
        public ErrorAttachmentLog[] GetCompressedLogs()
        {
            return _logFactory.Configuration.AllTargets.OfType<FileTarget>()
                .Select(target => target.FileName.Render(LogEventInfo.CreateNullEvent()))
                .Where(File.Exists)
                .Select(path => ErrorAttachmentLog.AttachmentWithBinary(Compress(path), Path.GetFileName(path) + ".gz", "application/gzip"))
                .ToArray();
        }

        private static byte[] Compress(string path)
        {
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
                using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    input.CopyTo(gzip);
                }
                return output.ToArray();
            }
        }
    }
}
