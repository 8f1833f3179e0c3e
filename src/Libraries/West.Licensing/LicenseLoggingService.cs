using System;

namespace Westwind.Licensing
{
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
