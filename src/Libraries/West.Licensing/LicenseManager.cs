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

}
