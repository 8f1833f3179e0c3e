/*
 * Appends LicenseLogEntry records as JSON lines for the license manager. Logging is skipped
 * entirely when no log file is configured.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace Westwind.Licensing
{
    /// <summary>
    /// Writes license activity to LicenseConfiguration.Current.LicenseLogFile,
    /// one JSON entry a line. The file is started afresh once it passes MaxLogFileSizeKb.
    /// </summary>
    public static class LicenseLoggingService
    {
        /// <summary>
        /// One process-wide lock, so concurrent entries are not interleaved and the size check and
        /// the append happen as one step.
        /// </summary>
        private static readonly object _syncLock = new object();

        public static void LogEntry(LicenseLogEntry entry)
        {
            var config = LicenseConfiguration.Current;
            if (string.IsNullOrEmpty(config.LicenseLogFile))
                return;

            lock (_syncLock)
            {
                var file = new FileInfo(config.LicenseLogFile);
                // The size limit is computed as a long, so large settings cannot overflow; the
                // default 2,000,000 KB allows 2,048,000,000 bytes. Once that size is passed, the
                // file is deleted and the append below starts a new one.
                if (file.Exists && file.Length > config.MaxLogFileSizeKb * 1024L)
                    file.Delete();

                File.AppendAllText(file.FullName, JsonConvert.SerializeObject(entry) + Environment.NewLine);
            }
        }
    }

    public class LicenseLogEntry
    {
        public string Status { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        public string Action { get; set; }
        public string SerialNumber { get; set; }
        public string ActivationId { get; set; }
        public string Product { get; set; }
        public string ProductSku { get; set; }
        public string IpAddress { get; set; }
        public string Message { get; set; }
        public string ReferenceId { get; set; }
        public bool IsError { get; set; }
    }
}
