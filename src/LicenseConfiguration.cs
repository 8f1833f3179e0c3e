using System.Text;

namespace Westwind.Licensing
{
    /// <summary>
    /// Internal configuration object for runtime license behavior
    /// such as license data encryption
    /// </summary>
    public class LicenseConfiguration
    {  
        /// <summary>
        /// Shared instance for the whole process. The static constructor fills it with the default
        /// key, and the setter can replace it.
        /// </summary>
        public static LicenseConfiguration Current { get; set; }
        static LicenseConfiguration()
        {
            Current = new LicenseConfiguration();
        }

        /// <summary>
        /// The MS SQL connection used if you're directly
        /// hitting the SQL server. 
        /// </summary>
        public string ConnectionString { get; set; }

        
        /// <summary>
        /// Data encryption key and serial number seed.
        /// 
        /// Key used to encrypt license data.
        /// </summary>
        public string EncryptionKey { get; set; }
        static readonly byte[] _dek = Encoding.ASCII.GetBytes("ENCRYPTION_KEY_PLACEHOLDER");


        /// <summary>
        /// A fully qualified path to a log file for license
        /// activity.
        /// </summary>
        public string LicenseLogFile { get; set; }


        /// <summary>
        /// The maximum size of the log file in KB
        /// </summary>
        public int MaxLogFileSizeKb { get; set; } = 2_000_000;


        #region Constructors
        /// <summary>
        /// A null or empty key falls back to the built-in key bytes, decoded as ASCII.
        /// </summary>
        public LicenseConfiguration(string encryptionKey = null)
        {
            if (! string.IsNullOrEmpty(encryptionKey))
                EncryptionKey = encryptionKey;
            else
            {
                EncryptionKey = Encoding.ASCII.GetString(_dek);
            }
        }

        /// <summary>
        /// Only null falls back to the built-in key; an empty array gives an empty key. Bytes are
        /// decoded as ASCII, so values above 127 do not round-trip.
        /// </summary>
        public LicenseConfiguration(byte[] encryptionKey)
        {
            EncryptionKey = encryptionKey != null ? Encoding.ASCII.GetString(encryptionKey) : Encoding.ASCII.GetString(_dek);
        }
        #endregion
    }
}
