/*
 * Defines the license store contract and an abstract base class that keeps the licensing rules out
 * of the storage code. Public calls funnel their storage work through Run, which clears
 * ErrorMessage first and turns exceptions into a null or false result with the exception's
 * message. License text is parsed, and decrypted when needed, using the key in
 * LicenseConfiguration.Current. ValidateLicense then checks that text against the stored license
 * and writes a log entry for every attempt.
 */
using System;
using Westwind.Utilities;

namespace Westwind.Licensing
{
    public interface ILicenseDataManager
    {
        LicenseInfo GetLicenseBySerialNumber(string serialNumber);
        LicenseInfo GetLicense(string licenseText);
        LicenseInfo ValidateLicense(string licenseText, string version = null);
        bool SaveNewLicense(LicenseInfo license, bool allowMultiple);

        /// <summary>
        /// Updates a license
        /// </summary>
        /// <param name="license">The license to update</param>
        /// <param name="allowNew">Whether a new license may be created</param>
        bool UpdateLicense(LicenseInfo license, bool allowNew);

        bool CreateDataStore();

        string ErrorMessage { get; set; }

    }

    /// <summary>
    /// The rules every license store follows: parsing the license text, validating
    /// it against the stored license, logging, and the checks before saving.
    /// Each store only reads and writes its licenses; storage errors end in ErrorMessage.
    /// </summary>
    public abstract class LicenseDataManager : ILicenseDataManager
    {
        public string ErrorMessage { get; set; }

        protected abstract void CreateStore();
        protected abstract LicenseInfo FindLicense(string serialNumber);
        protected abstract bool HasLicense(string email, string productSku);
        protected abstract void StoreLicense(LicenseInfo license, bool isNew);

        public LicenseInfo GetLicenseBySerialNumber(string serialNumber)
        {
            var license = Run(() => FindLicense(serialNumber));
            // A null result with no error means the lookup ran but found nothing; a storage
            // exception keeps its own message instead.
            if (license == null && ErrorMessage == null)
                ErrorMessage = "No license found for serial number " + serialNumber + ".";
            return license;
        }

        public LicenseInfo GetLicense(string licenseText)
        {
            // Only the serial number from the text is used here; the rest of the parsed text is
            // not compared.
            return GetLicenseBySerialNumber(ParseLicenseText(licenseText).SerialNumber);
        }

        public LicenseInfo ValidateLicense(string licenseText, string version = null)
        {
            var text = ParseLicenseText(licenseText);
            var license = GetLicenseBySerialNumber(text.SerialNumber);
            if (license != null)
            {
                // The checks run in this order and only the first failing one sets a message:
                // revoked, then expired (only when ValidUntil was set), then an email or SKU
                // mismatch, then version. The version check applies only when both the caller and
                // the license give one.
                if (license.IsRevoked)
                    ErrorMessage = "The license has been revoked.";
                else if (license.ValidUntil > TimeUtils.MIN_DATE_VALUE && license.ValidUntil < DateTime.UtcNow)
                    ErrorMessage = "The license expired on " + license.ValidUntil.ToString("yyyy-MM-dd") + ".";
                else if (text.Email != license.Email || text.ProductSku != license.ProductSku)
                    ErrorMessage = "The license text does not match the licensed email and product.";
                else if (!string.IsNullOrEmpty(version) && !string.IsNullOrEmpty(license.Version) && version != license.Version)
                    ErrorMessage = "The license is not valid for version " + version + ".";

                // After a successful lookup ErrorMessage is null, because Run cleared it, so any
                // message here comes only from the checks above.
                if (!string.IsNullOrEmpty(ErrorMessage))
                    license = null;
            }

            // Logged whether the license was missing, refused or validated; the entry uses the
            // values from the parsed text, not from the stored license.
            LicenseLoggingService.LogEntry(new LicenseLogEntry
            {
                Action = "Validate",
                Status = license == null ? "Refused" : "Validated",
                SerialNumber = text.SerialNumber,
                Product = text.ProductName,
                ProductSku = text.ProductSku,
                Message = ErrorMessage,
                IsError = license == null
            });

            return license;
        }

        public bool SaveNewLicense(LicenseInfo license, bool allowMultiple)
        {
            // Requires name or company, email and SKU, and a serial of 23 characters with three
            // dashes. When no serial is set, one is generated from the license data, so the check
            // after this sees a real value.
            var errors = license.Validate();
            if (errors.Count > 0)
            {
                ErrorMessage = errors.ToString();
                return false;
            }

            // The not-found message this lookup leaves behind is cleared again when Run starts
            // below.
            if (GetLicenseBySerialNumber(license.SerialNumber) != null)
            {
                ErrorMessage = "A license with serial number " + license.SerialNumber + " exists already.";
                return false;
            }

            return Run(() =>
            {
                // allowMultiple true skips the check that limits each email and SKU pair to one
                // license.
                if (!allowMultiple && HasLicense(license.Email, license.ProductSku))
                {
                    ErrorMessage = "A license for " + license.Email + " and " + license.ProductSku + " exists already.";
                    return false;
                }

                StoreLicense(license, true);
                return true;
            });
        }

        public bool UpdateLicense(LicenseInfo license, bool allowNew)
        {
            // When the serial is unknown, the update becomes a save only if allowNew is set, and
            // that save always allows multiple licenses; otherwise the result is false and the
            // not-found message stays in place.
            if (GetLicenseBySerialNumber(license.SerialNumber) == null)
                return allowNew && SaveNewLicense(license, true);

            return Run(() =>
            {
                StoreLicense(license, false);
                return true;
            });
        }

        public bool CreateDataStore()
        {
            return Run(() =>
            {
                CreateStore();
                return true;
            });
        }

        private static LicenseInfo ParseLicenseText(string licenseText)
        {
            // LicenseInfo.Parse decrypts only when this key is non-empty and the text has no ": ",
            // so text that is already plain is read as it stands.
            return LicenseInfo.Parse(licenseText, LicenseConfiguration.Current.EncryptionKey);
        }

        private T Run<T>(Func<T> action)
        {
            // Cleared first so that ErrorMessage reflects only this operation. Exceptions become
            // default(T), which is null for licenses and false for bool.
            ErrorMessage = null;
            try
            {
                return action();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return default(T);
            }
        }
    }

}
