using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Westwind.Utilities;

namespace Westwind.Licensing
{
    /// <summary>
    /// Product license
    /// </summary>
    [DebuggerDisplay("{SerialNumber} {ProductName} {Name}")]
    public class LicenseInfo
    {
        /// <summary>
        /// Not written by GetLicenseString, so a parsed license always has the default of 1 here.
        /// </summary>
        public int LicensedUsers { get; set; } = 1;

        /// <summary>
        /// Written as "Count" in the license text and read back by Parse, so this one round-trips.
        /// </summary>
        public int MaxActivations { get; set; } = 5;
        
        public List<string> ActivationIdList { get; set; } = new List<string>();

        /// <summary>
        ///  Serial number of the license. If not explicitly set it is
        ///  generated from the license data.
        /// </summary>
        public string SerialNumber
        {
            // Generated lazily and cached in _serialNumber on first read once ProductSku is set.
            // Changing Email, ProductSku or RegistrationDate after that leaves the serial as it
            // was. Validate and GetLicenseString both read it, so either one fixes it.
            get
            {
                if (string.IsNullOrEmpty(_serialNumber) &&
                    !string.IsNullOrEmpty(ProductSku))
                {
                    _serialNumber = GenerateSerialNumber(this);
                }

                return _serialNumber;
            }

            set => _serialNumber = value;
        }

        public string Name { get; set; }
        public string Company { get; set; }
        public string Email { get; set; }

        /// <summary>
        /// The name of the product that is being licensed
        /// </summary>
        public string ProductName { get; set; }

        /// <summary>
        /// An SKU or product ID used when embedding multiple products
        /// into a single application.
        /// </summary>
        public string ProductSku { get; set; }

        public string Version { get; set; }

        public DateTime RegistrationDate { get; set; } = DateTime.UtcNow;

        public DateTime ValidUntil { get; set; } = TimeUtils.MIN_DATE_VALUE;

        /// <summary>
        /// Comma-joined form of ActivationIdList. Every id gets a trailing comma, so ["a","b"]
        /// gives "a,b,". The setter drops empty entries, so that trailing comma reads back as
        /// ["a","b"]. An empty list gives null, and null or "" sets an empty list.
        /// </summary>
        public string ActivationIds
        {
            get
            {
                if (ActivationIdList == null || ActivationIdList.Count < 1)
                    return null;

                StringBuilder sb = new StringBuilder();
                foreach (var id in ActivationIdList)
                {
                    sb.Append(id + ",");
                }

                return sb.ToString();
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    ActivationIdList = new List<string>();
                    return;
                }

                var ids = value.Split(new char[] {','}, StringSplitOptions.RemoveEmptyEntries);
                ActivationIdList = new List<string>(ids);
            }
        }


        /// <summary>
        /// A user maintained field that can be used to indicate a reference to an external
        /// system - typically a sales order id or invoice id. Can be tied to a PayPal transaction
        /// id, sales_order id or a credit card transaction id.
        /// </summary>
        public string ReferenceId { get; set; }


        /// <summary>
        /// Generic string that can be used to identify a versions of a product the license applies to.
        /// 
        /// Format is defined by service authors.
        /// </summary>
        public string ReferenceId2 { get; set; }


        public bool IsRevoked { get; set; }

        /// <summary>
        /// Not part of the JSON form; it only carries the last failure from GetLicenseString.
        /// </summary>
        [JsonIgnore]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Reading SerialNumber here generates and caches it. With no ProductSku the serial stays
        /// null, so the serial error is added as well.
        /// </summary>
        public ValidationErrorCollection Validate()
        {
            ValidationErrorCollection errors = new ValidationErrorCollection();

            if (string.IsNullOrEmpty(Name) && string.IsNullOrEmpty(Company))
            {
                errors.Add("Please make sure either a name or company is provided.", "");
            }

            if (string.IsNullOrEmpty(Email))
            {
                errors.Add("An email address is required.", "");
            }

            if (string.IsNullOrEmpty(ProductSku))
            {
                errors.Add("A product name is required.", "");
            }

            if (!IsSerialNumberValid(SerialNumber))
            {
                errors.Add("The serial number is invalid.", "");
            }            

            return errors;
        }

        /// <summary>
        /// Checks shape only: 23 characters with exactly three dashes. Neither the characters nor
        /// the dash positions are checked.
        /// </summary>
        public static bool IsSerialNumberValid(string serial)
        {
            if (string.IsNullOrEmpty(serial) ||
                serial.Length != 23 ||
                serial.Count(s => s == '-') != 3
            )
                return false;

            return true;
        }


        /// <summary>
        /// Email, ProductSku and the minute-precision date are each followed by a line break, and
        /// the whole text is lowercased. The casing of email or SKU therefore never changes the
        /// serial. The date string is also the HMAC key. The same email and SKU registered within
        /// the same minute give the same serial.
        /// </summary>
        public static string GenerateSerialNumber(LicenseInfo license)
        {
            var source = new StringBuilder();

            source.AppendLine(license.Email);
            source.AppendLine(license.ProductSku);

            // Registration date is a temporal value for 'hardening' the key
            var date = license.RegistrationDate.ToString("yyyyMMddHHmm");
            source.AppendLine(date);

            // calculate an HMACSHA256 hash of license data
            string hash = Encryption.ComputeHash(source.ToString().ToLowerInvariant(),
                "HMACSHA256", date, true).Substring(0, 20);

            // add dashes
            var sb = new List<char>();
            for (var i = 0; i < hash.Length; i++)
            {
                // A dash before characters 5, 10 and 15 of the 20 hex characters gives
                // "XXXXX-XXXXX-XXXXX-XXXXX": 20 + 3 = 23 characters, the shape IsSerialNumberValid
                // accepts.
                if (i != 0 && i % 5 == 0)
                    sb.Add('-');
                sb.Add(hash[i]);
            }

            return new string(sb.ToArray());
        }


        /// <summary>
        /// Returns the string license that can be stored to file.
        /// This string is a multiline string that is keyed much like an INI file.
        /// </summary>
        public string GetLicenseString(bool addLicenseHeader  = true, bool returnAsBinHex = false)
        {            
            if (string.IsNullOrEmpty(Name) && string.IsNullOrEmpty(Company))
            {
                ErrorMessage = "Either name or company has to be provided.";
                return INVALID_LICENSE;
            }

            if (string.IsNullOrEmpty(Email))
            {
                ErrorMessage = "Email cannot be empty.";
                return INVALID_LICENSE;
            }

            // Only null is refused here, unlike Name, Company and Email. An empty SKU still gets a
            // "Product Sku:" line.
            if (ProductSku == null)
            {
                ErrorMessage = "Product Sku has to be provided.";
                return INVALID_LICENSE;
            }
            // An empty name passes this check but is left out at the ProductName line below.
            if (ProductName == null)
            {
                ErrorMessage = "Product name has to be provided.";
                return INVALID_LICENSE;
            }
            
            // Build the license file
            var output = new StringBuilder();
            // "Product Name:" is exactly 13 characters, so that line has no space after its colon.
            // Parse splits on the first colon, so it still reads back.
            int labelWidth = 13;
            

            if (!string.IsNullOrEmpty(Name))
                output.AppendLine("Name:".PadRight(labelWidth) + Name);

            if (!string.IsNullOrEmpty(Company))
                output.AppendLine("Company:".PadRight(labelWidth) + Company);

            if (!string.IsNullOrEmpty(Email))
                output.AppendLine("Email:".PadRight(labelWidth) + Email);

            output.AppendLine("Product Sku:".PadRight(labelWidth) + ProductSku);
            if (!string.IsNullOrEmpty(ProductName))
                output.AppendLine("Product Name:".PadRight(labelWidth) + ProductName);
            output.AppendLine("Count:".PadRight(labelWidth) + MaxActivations);
            
            // Written to the minute. Seconds are lost, so a parsed RegistrationDate equals the
            // original only when seconds are zero.
            output.AppendLine("Created:".PadRight(labelWidth) + RegistrationDate.ToString("yyyy-MM-dd HH:mm"));
            // The MIN_DATE_VALUE default means no expiry, so the line is left out. "Valid until: "
            // is already 13 characters, so it lines up without PadRight. Only the date is written.
            if (ValidUntil > TimeUtils.MIN_DATE_VALUE)
                output.AppendLine("Valid until: " + ValidUntil.ToString("yyyy-MM-dd"));
            // Reading SerialNumber here generates it if it is still unset.
            output.AppendLine("Serial:".PadRight(labelWidth) + SerialNumber);
            
            var licenseText = output.ToString();
            // Only the body is hex-encoded; the header and footer stay plain.
            if (returnAsBinHex)
                licenseText = StringUtils.BinaryToBinHex(Encoding.UTF8.GetBytes(licenseText));

            if (addLicenseHeader)
            {
                // The header ends in "\n" while the body uses Environment.NewLine; Parse
                // normalizes both. The footer has no line break after it.
                return "--- BEGIN LICENSE KEY ---\n" +
                       licenseText +
                       "--- END LICENSE KEY ---";

            }

            return licenseText;

        }

        /// <summary>
        /// Returns the license string encrypted with the provided key
        /// </summary>
        /// <param name="encryptionKey">Key used to encrypt the license string</param>
        public string GetLicenseStringEncrypted(string encryptionKey, bool addLicenseHeader = false)
        {
            if (encryptionKey == null)
                throw new InvalidOperationException("Encryption key cannot be empty");

            // No header, so once decrypted the text parses directly. An invalid license is
            // encrypted as the INVALID_LICENSE text.
            var text = GetLicenseString(false);

            text = Encryption.EncryptString(text, encryptionKey, true);

            if (addLicenseHeader)
            {
                // Cut into 40-character lines; Parse joins them again before decrypting.
                return "--- BEGIN LICENSE KEY ---\n" +
                       SplitToLines(text,40) +
                       "--- END LICENSE KEY ---";
            }

            return text;
        }

        /// <summary>
        /// Returns a hashcode for the license that can be used to validate the licens was unchanged.
        /// </summary>
        public string GetLicenseHash(string encryptionKey = null)
        {
            // The default null key throws, because GetLicenseStringEncrypted rejects null. Any
            // field written to the license text changes this hash.
            return Encryption.ComputeHash(GetLicenseStringEncrypted(encryptionKey, false), "MD5", Encoding.UTF8.GetBytes("LICENSE_HASH_SALT_PLACEHOLDER"), true);
        }
        /// <summary>
        /// Parses out a license from a multiline license string. The text
        /// is decrypted first if an encryption key is provided.
        /// </summary>
        public static LicenseInfo Parse(string licenseText, string encryptionKey = null)
        {
            // *** Cleanup the key text from possible multiline text file
            // *** Required if a license key has been stored via Key/Value and
            //     an application is trying to retrieve the license

            LicenseInfo license = new LicenseInfo();

            // Decryption is tried only with a key and when the text has no ": ". A plain license
            // is therefore read as is even when a key is given.
            if (!string.IsNullOrEmpty(encryptionKey) && !licenseText.Contains(": "))
            {
                if (licenseText.StartsWith("---"))
                {
                    // remove header/footer
                    var sb = new StringBuilder();
                    // Header, footer and empty lines are dropped, and the remaining lines are
                    // joined with nothing between them.
                    foreach (var line in StringUtils.GetLines(licenseText))
                    {
                        if (!line.StartsWith("--- ") && !string.IsNullOrEmpty(line))
                            sb.Append(line);
                    }
                    licenseText = sb.ToString();
                }

                if (!licenseText.Contains(": "))
                {
                    // Removes the line breaks left by SplitToLines. Exceptions from DecryptString
                    // are not caught here.
                    licenseText = licenseText.Replace("\r", "").Replace("\n", "");
                    licenseText = Encryption.DecryptString(licenseText, encryptionKey, true);
                }
            }

            licenseText = StringUtils.NormalizeLineFeeds(licenseText);

            var lines = licenseText.Split('\n');
            foreach (var line in lines)
            {
                // Find the first colon
                var pos = line.IndexOf(':');
                // Lines without a colon, such as the header and footer, are skipped.
                if (pos==-1)
                    continue;

                // The first colon only, so "Created: 2026-03-04 05:06" keeps its time. Keys match
                // exactly and are case-sensitive. Unknown keys are ignored, and missing keys keep
                // the defaults: Count 5, Created is the time of parsing.
                var key = line.Substring(0, pos).Trim();
                var value = line.Substring(pos+1).Trim();

                if (key=="Name")
                    license.Name = value;
                if (key=="Company")
                    license.Company = value;

                if (key == "Email")
                    license.Email = value;
                else if (key == "Product" || key == "Product Name")
                    license.ProductName = value;
                else if (key == "ProductSku" || key == "Product Sku")
                    license.ProductSku = value;
                else if (key == "Version")
                    license.Version = value;
                else if (key=="Count")
                    license.MaxActivations = int.Parse(value);
                else if (key == "Serial")
                    license.SerialNumber = value;
                else if (key == "Created")
                    license.RegistrationDate = (DateTime) ReflectionUtils.StringToTypedValue(value, typeof(DateTime));
                else if (key == "Valid until")
                    license.ValidUntil = (DateTime)ReflectionUtils.StringToTypedValue(value, typeof(DateTime));
                
            }

            return license;
        }

        public string GetLicenseStringValue(string key, string licenseText)
        {
            // Case-insensitive and matched anywhere in the text, not only at line start. With the
            // Name line left out, "Name" finds "Product Name:". Gives null when the key is absent
            // or no "\n" follows it.
            return StringUtils.ExtractString(licenseText, key + ":", "\n", caseSensitive: false)?.Trim();
        }


        /// <summary>
        /// Splits text into lines of the given size.
        /// </summary>
        private static string SplitToLines(string text, int lineSize = 40)
        {
            // Every line ends with a line break, the last one included, so the footer starts on
            // its own line. Text of exactly lineSize gives one line.
            var sb = new StringBuilder();
            while (true)
            {
                if (text.Length <= lineSize)
                    break;

                sb.AppendLine(text.Substring(0, lineSize));
                text = text.Substring(lineSize);
            }
            sb.AppendLine(text);
            return sb.ToString();
        }

        /// <summary>
        /// checks if the license is verifyably empty
        /// </summary>
        public bool IsEmpty()
        {
            
            // Reads the field, not the property, so this check never generates a serial.
            if ( string.IsNullOrEmpty(_serialNumber) && 
                 string.IsNullOrEmpty(ProductSku) )
                return true;

            return false;
        }


        public override string ToString()
        {
            // No header. An invalid license gives INVALID_LICENSE and sets ErrorMessage.
            return GetLicenseString(false);
        }

        public const string INVALID_LICENSE = "INVALID LICENSE";
        private string _serialNumber;
    }
}
