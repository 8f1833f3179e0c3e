/*
 * Runs one save, validate and revoke sequence, in LicenseStore, against both the JSON file store
 * and the SQL Server store, then tests each store's own refusals. The file tests use a new temp
 * file per test and the SQL tests a TdsServer made per test; Dispose removes either. Validation
 * also writes to the log set in LicenseConfiguration.Current, one object shared by all tests. That
 * is why both classes sit in one xUnit collection and the log test puts its settings back in
 * finally.
 */
using SqlServer;
using Westwind.Licensing;
using Westwind.Utilities;
using Xunit;

namespace Westwind.Licensing.Tests;

/// <summary>
/// The job both license stores share: create the store, save a license, validate its
/// encrypted key text, revoke it and see validation refuse it.
/// </summary>
public static class LicenseStore
{
    /// <summary>
    /// minutesAgo moves RegistrationDate back, so NewLicense(10) is registered ten minutes before
    /// now. Version is fixed at 2, which ValidateLicense(key, "2") accepts and "3" refuses.
    /// </summary>
    public static LicenseInfo NewLicense(int minutesAgo = 0) => new()
    {
        Name = "Jane Doe",
        Email = "jane@example.com",
        ProductSku = "WIDGET",
        ProductName = "Widget",
        Version = "2",
        RegistrationDate = DateTime.UtcNow.AddMinutes(-minutesAgo)
    };

    public static string Key(LicenseInfo license) =>
        license.GetLicenseStringEncrypted(LicenseConfiguration.Current.EncryptionKey, true);

    /// <summary>
    /// The store must be created before saving. The same instance is then revoked through
    /// UpdateLicense and returned, so a caller can read the stored record back.
    /// </summary>
    public static LicenseInfo SaveValidateRevoke(ILicenseDataManager manager)
    {
        var license = NewLicense();
        Assert.True(manager.CreateDataStore(), manager.ErrorMessage);
        Assert.True(manager.SaveNewLicense(license, false), manager.ErrorMessage);

        Assert.Equal("Jane Doe", manager.ValidateLicense(Key(license), "2")?.Name);
        Assert.Equal(license.SerialNumber, manager.GetLicense(Key(license))?.SerialNumber);

        license.IsRevoked = true;
        Assert.True(manager.UpdateLicense(license, false), manager.ErrorMessage);
        Assert.Null(manager.ValidateLicense(Key(license)));
        Assert.Equal("The license has been revoked.", manager.ErrorMessage);
        return license;
    }
}

// Both store classes validate, and so log: they share the logging configuration and don't run side by side.
[Collection("License stores")]
public class LocalFileLicenseManagerTests : IDisposable
{
    private readonly string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
    private readonly LocalFileLicenseManager _manager;

    public LocalFileLicenseManagerTests()
    {
        _manager = new LocalFileLicenseManager(_file);
    }

    public void Dispose() => File.Delete(_file);

    [Fact]
    public void KeepsValidatesAndRevokesLicenses() => LicenseStore.SaveValidateRevoke(_manager);

    [Fact]
    public void ValidationRefusesExpiredOtherVersionAndMismatchedText()
    {
        _manager.CreateDataStore();
        var expired = LicenseStore.NewLicense(10);
        expired.ValidUntil = DateTime.UtcNow.AddDays(-1);
        var license = LicenseStore.NewLicense();
        // Both licenses share email and SKU, so the second save needs true, which lets a further
        // license for them in.
        Assert.True(_manager.SaveNewLicense(expired, true) && _manager.SaveNewLicense(license, true), _manager.ErrorMessage);

        Assert.Null(_manager.ValidateLicense(LicenseStore.Key(expired)));
        Assert.StartsWith("The license expired on ", _manager.ErrorMessage);

        Assert.Null(_manager.ValidateLicense(LicenseStore.Key(license), "3"));
        Assert.Equal("The license is not valid for version 3.", _manager.ErrorMessage);

        // Decrypting, changing the email and writing plain text keeps the serial, so the store
        // finds the record and rejects the changed email.
        var otherEmail = LicenseInfo.Parse(LicenseStore.Key(license), LicenseConfiguration.Current.EncryptionKey);
        otherEmail.Email = "john@example.com";
        Assert.Null(_manager.ValidateLicense(otherEmail.GetLicenseString()));
        Assert.Equal("The license text does not match the licensed email and product.", _manager.ErrorMessage);
    }

    [Fact]
    public void SaveNewLicenseRefusesInvalidRepeatedAndSecondLicenses()
    {
        _manager.CreateDataStore();
        var license = LicenseStore.NewLicense();
        Assert.True(_manager.SaveNewLicense(license, false), _manager.ErrorMessage);

        // Saving the same license again is refused even with true; only a different license for
        // the same email and SKU gets in with it.
        Assert.False(_manager.SaveNewLicense(license, true));
        Assert.Contains("exists already", _manager.ErrorMessage);

        Assert.False(_manager.SaveNewLicense(LicenseStore.NewLicense(5), false));
        Assert.Equal("A license for jane@example.com and WIDGET exists already.", _manager.ErrorMessage);
        Assert.True(_manager.SaveNewLicense(LicenseStore.NewLicense(5), true), _manager.ErrorMessage);

        var invalid = LicenseStore.NewLicense(10);
        invalid.Name = null;
        Assert.False(_manager.SaveNewLicense(invalid, true));
        Assert.Equal("Please make sure either a name or company is provided.", _manager.ErrorMessage);
    }

    [Fact]
    public void UpdateLicenseOfUnknownSerialSavesItOnlyWhenAllowed()
    {
        _manager.CreateDataStore();
        var license = LicenseStore.NewLicense();

        // With false an unknown serial is an error; with true it is saved as new.
        Assert.False(_manager.UpdateLicense(license, false));
        Assert.Equal("No license found for serial number " + license.SerialNumber + ".", _manager.ErrorMessage);
        Assert.True(_manager.UpdateLicense(license, true), _manager.ErrorMessage);
        Assert.Equal("Jane Doe", _manager.GetLicenseBySerialNumber(license.SerialNumber)?.Name);
    }

    [Fact]
    public void ValidationWritesItsOutcomeToTheLogStartedAfreshWhenFull()
    {
        var config = LicenseConfiguration.Current;
        var license = LicenseStore.NewLicense();
        var maxLogFileSizeKb = config.MaxLogFileSizeKb;
        config.LicenseLogFile = _file + ".log";
        config.MaxLogFileSizeKb = 1;
        // 2048 characters is over the 1 KB limit, so a single line afterwards shows the log was
        // started afresh rather than appended to.
        File.WriteAllLines(config.LicenseLogFile, new[] { new string('x', 2048) });
        try
        {
            _manager.CreateDataStore();
            // The license was never saved, so validation fails and the entry is marked as an
            // error.
            _manager.ValidateLicense(LicenseStore.Key(license));
            var entry = File.ReadAllLines(config.LicenseLogFile).Single();
            Assert.Contains("\"Action\":\"Validate\",\"SerialNumber\":\"" + license.SerialNumber, entry);
            Assert.Contains("\"IsError\":true", entry);
        }
        finally
        {
            File.Delete(config.LicenseLogFile);
            config.LicenseLogFile = null;
            config.MaxLogFileSizeKb = maxLogFileSizeKb;
        }
    }
}

[Collection("License stores")]
public class MsSqlLicenseManagerTests : IDisposable
{
    private readonly TdsServer _server = new(0);
    private readonly MsSqlLicenseManager _manager;

    public MsSqlLicenseManagerTests()
    {
        _manager = new MsSqlLicenseManager($"Server=127.0.0.1,{_server.Port};User Id=sa;Password=any;Encrypt=false");
    }

    public void Dispose() => _server.Dispose();

    [Fact]
    public void KeepsValidatesAndRevokesLicenses()
    {
        var license = LicenseStore.SaveValidateRevoke(_manager);

        var stored = _manager.GetLicenseBySerialNumber(license.SerialNumber);
        Assert.True(stored.IsRevoked);
        // This allows a few milliseconds of slack for the date precision the store keeps.
        Assert.Equal(license.RegistrationDate, stored.RegistrationDate, TimeSpan.FromMilliseconds(4));
        Assert.Equal(TimeUtils.MIN_DATE_VALUE, stored.ValidUntil);
        // NewLicense sets neither MaxActivations nor Company, so 5 and null are what the store
        // gives back for those unset values.
        Assert.Equal((5, "2", null), (stored.MaxActivations, stored.Version, stored.Company));
    }

    [Fact]
    public void CreateDataStoreTwiceReportsTheSqlError()
    {
        Assert.True(_manager.CreateDataStore(), _manager.ErrorMessage);

        Assert.False(_manager.CreateDataStore());
        // The second attempt fails on the existing table, and the SQL error text is passed through
        // in ErrorMessage.
        Assert.Contains("table Licenses already exists", _manager.ErrorMessage);
    }
}
