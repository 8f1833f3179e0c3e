/*
 * Keeps license records as an indented JSON array in a single file. Every lookup reads and parses
 * the whole file, and every save rewrites the whole file. CreateStore must run before any other
 * call, because the other methods read the file and expect it to hold a JSON array.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Westwind.Utilities;

namespace Westwind.Licensing
{
    /// <summary>
    /// Keeps licenses as a JSON list of LicenseInfo in a local file.
    /// </summary>
    public class LocalFileLicenseManager : LicenseDataManager
    {
        public string LicenseFile { get; set; }

        public LocalFileLicenseManager(string licenseFile)
        {
            LicenseFile = licenseFile;
        }

        protected override void CreateStore()
        {
            // FileMode.CreateNew throws IOException if the file already exists, so an existing
            // store is never overwritten, and "[]" lets LoadLicenses parse a new store as an empty
            // list.
            using (var writer = new StreamWriter(new FileStream(LicenseFile, FileMode.CreateNew)))
                writer.Write("[]");
        }

        protected override LicenseInfo FindLicense(string serialNumber)
        {
            return LoadLicenses().FirstOrDefault(l => l.SerialNumber == serialNumber);
        }

        protected override bool HasLicense(string email, string productSku)
        {
            return LoadLicenses().Any(l => l.Email == email && l.ProductSku == productSku);
        }

        protected override void StoreLicense(LicenseInfo license, bool isNew)
        {
            var licenses = LoadLicenses();
            // Removing every entry with the same serial before appending makes a save an upsert,
            // so an edited license replaces its old record but moves to the end of the list.
            licenses.RemoveAll(l => l.SerialNumber == license.SerialNumber);
            licenses.Add(license);
            File.WriteAllText(LicenseFile, JsonConvert.SerializeObject(licenses, Formatting.Indented));
        }

        private List<LicenseInfo> LoadLicenses()
        {
            // File.ReadAllText throws if the file is missing, so CreateStore has to run first.
            return JsonConvert.DeserializeObject<List<LicenseInfo>>(File.ReadAllText(LicenseFile));
        }
    }
}
