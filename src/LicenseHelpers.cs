/*
 * Builds and reads host-bound tokens for the license service: the serial number and a host id are
 * joined with '|' and encrypted, and the serial number itself serves as the key.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Westwind.Utilities;

namespace Westwind.Licensing
{
    public class LicenseHelpers
    {
        public static string CreateToken(string serialNumber, string hostId = null)
        {
            if (string.IsNullOrEmpty(hostId))
                hostId = Environment.MachineName;

            // A missing serial, or one without exactly three dashes, gives no token (null),
            // because the serial is both the payload and the key.
            if (string.IsNullOrEmpty(serialNumber) ||
                serialNumber.Count(s => s == '-') != 3)
                return null;

            string rawToken = serialNumber + "|" + hostId;

            var serialToken = Encryption.EncryptString(rawToken, serialNumber, false);

            return serialToken;
        }

        /// <summary>
        /// The token must be base64; a string that is not valid base64 throws from
        /// Convert.FromBase64String, and only a failure inside the decryption returns null.
        /// </summary>
        public static TokenData ParseToken(string base64tokenData, string serialNumber)
        {
            var rawToken = Convert.FromBase64String(base64tokenData);
            var key = Encoding.UTF8.GetBytes(serialNumber);
            byte[] data;
            try
            {
                data = Encryption.DecryptBytes(rawToken, key, CipherMode.ECB);
            }
            catch
            {
                return null;
            }
            var tokenDataString = Encoding.UTF8.GetString(data);

            var tokenData = tokenDataString.Split(new char[] {'|'});

            // The first field must match the serial that was used as the key, and only the second
            // field becomes the host. A token from CreateValidateToken such as "S|HOST|url"
            // therefore parses to HostName "HOST", and the url is dropped.
            if (tokenData.Length < 2 || tokenData[0] != serialNumber)
                return null;

            return new TokenData() { SerialNumber = serialNumber, HostName = tokenData[1] };
        }

        public static string CreateValidateToken(string serialNumber, string hostId, string url)
        {
            if (string.IsNullOrEmpty(hostId))
                hostId = Environment.MachineName;

            if (string.IsNullOrEmpty(serialNumber) ||
                serialNumber.Count(s => s == '-') != 3)
                return null;

            // Same scheme as CreateToken with the url as a third '|' field; this method returns
            // the encrypted string directly.
            string rawToken = serialNumber + "|" + hostId + "|" + url;

            return Encryption.EncryptString(rawToken, serialNumber, false);
        }
    }

    [DebuggerDisplay("{SerialNumber} {HostName}")]
    public class TokenData
    {
        public string SerialNumber { get; set; }
        public string HostName { get; set; }

        public override string ToString()
        {
            return SerialNumber + "|" + HostName;
        }
    }
}
