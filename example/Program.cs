// Issues a license, keeps it in a local license file (licenses.json in the current folder)
// and validates the encrypted license key that it prints.
using Westwind.Licensing;

if (args.Length < 3)
{
    Console.WriteLine("Usage: dotnet run --project example -- \"Name\" email productSku");
    return 1;
}

var license = new LicenseInfo { Name = args[0], Email = args[1], ProductSku = args[2], ProductName = args[2] };

var manager = new LocalFileLicenseManager("licenses.json");
manager.CreateDataStore(); // false where the file exists already
if (!manager.SaveNewLicense(license, false))
{
    Console.WriteLine("License not saved: " + manager.ErrorMessage);
    return 1;
}

var key = license.GetLicenseStringEncrypted(LicenseConfiguration.Current.EncryptionKey, true);
Console.WriteLine(key);

var validated = manager.ValidateLicense(key);
Console.WriteLine(validated != null
    ? "Validated: " + validated.SerialNumber + " for " + validated.Name
    : "Not validated: " + manager.ErrorMessage);
return validated != null ? 0 : 1;
