/*
 * Checks LicenseInfo's round trips without a store. Plain key text with its header parses back
 * field for field, encrypted text parses back only with the key that made it, and the hex form
 * decodes to the plain text. It also pins the messages for a missing email, single-value lookup
 * and LicenseHelpers host tokens bound to a serial.
 */
using System.Text;
using Westwind.Licensing;
using Xunit;

namespace Westwind.Licensing.Tests;

public class LicenseInfoTests
{
    /// <summary>
    /// Fixed dates rather than the clock, so the dates parsed back can be compared exactly.
    /// </summary>
    private static LicenseInfo NewLicense() => new()
    {
        Name = "Jane Doe",
        Company = "Doe Inc.",
        Email = "jane@example.com",
        ProductSku = "WIDGET",
        ProductName = "Widget",
        RegistrationDate = new DateTime(2026, 3, 4, 5, 6, 0),
        ValidUntil = new DateTime(2030, 1, 2)
    };

    [Fact]
    public void KeyTextWithHeaderParsesBackToTheSameLicense()
    {
        var license = NewLicense();
        var text = license.GetLicenseString();

        Assert.StartsWith("--- BEGIN LICENSE KEY ---", text);
        var parsed = LicenseInfo.Parse(text);
        Assert.Equal(("Jane Doe", "Doe Inc.", "jane@example.com", "WIDGET", "Widget"),
            (parsed.Name, parsed.Company, parsed.Email, parsed.ProductSku, parsed.ProductName));
        Assert.Equal((license.RegistrationDate, license.ValidUntil), (parsed.RegistrationDate, parsed.ValidUntil));
        Assert.Equal(license.SerialNumber, parsed.SerialNumber);
        // Four groups of five characters joined by three dashes give 4 × 5 + 3 = 23, the same
        // shape as the serial in the host-token test.
        Assert.Equal(23, parsed.SerialNumber.Length);
        Assert.Equal(3, parsed.SerialNumber.Count(c => c == '-'));
        // True as the second argument gives hex of the UTF-8 bytes of the same text, so decoding
        // it must give the plain form exactly.
        Assert.Equal(license.GetLicenseString(false),
            Encoding.UTF8.GetString(Convert.FromHexString(license.GetLicenseString(false, true))));
    }

    [Fact]
    public void EncryptedKeyParsesBackOnlyWithItsKey()
    {
        var license = NewLicense();
        var text = license.GetLicenseStringEncrypted("first key", true);

        Assert.DoesNotContain("jane@example.com", text);
        var parsed = LicenseInfo.Parse(text, "first key");
        Assert.Equal(license.SerialNumber, parsed.SerialNumber);
        Assert.Equal(license.GetLicenseHash("first key"), parsed.GetLicenseHash("first key"));
        Assert.NotEqual(license.GetLicenseHash("first key"), license.GetLicenseHash("other key"));

        LicenseInfo other = null;
        // A wrong key may make decryption throw or yield garbage. Record.Exception swallows
        // either, and a throw leaves other null, so the test fails only if the name comes back.
        Record.Exception(() => other = LicenseInfo.Parse(text, "other key"));
        Assert.NotEqual("Jane Doe", other?.Name);
    }

    [Fact]
    public void ValidateNamesWhatIsMissing()
    {
        var license = NewLicense();
        license.Email = "";

        var errors = license.Validate();

        Assert.Equal("An email address is required.", errors.ToString());
        Assert.Equal("INVALID LICENSE", license.GetLicenseString());
        Assert.Equal("Email cannot be empty.", license.ErrorMessage);
    }

    [Fact]
    public void GetLicenseStringValueReadsAKey()
    {
        var license = NewLicense();

        Assert.Equal("Widget", license.GetLicenseStringValue("product name", license.GetLicenseString()));
        Assert.Null(license.GetLicenseStringValue("Version", license.GetLicenseString()));
    }

    [Fact]
    public void HostTokenParsesBackOnlyWithItsSerial()
    {
        var serial = NewLicense().SerialNumber;
        var token = LicenseHelpers.CreateToken(serial, "build-host");

        Assert.Equal("build-host", LicenseHelpers.ParseToken(token, serial).HostName);
        // Parsing with any other serial gives null rather than a token.
        Assert.Null(LicenseHelpers.ParseToken(token, "AAAAA-BBBBB-CCCCC-DDDDD"));
        Assert.Null(LicenseHelpers.CreateToken("no-dashes"));
    }
}
