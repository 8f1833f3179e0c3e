/*
 * Runs LicenseServiceClient and LicenseAdminServiceClient against the refusing service and checks
 * that each refusal comes back as false or null with an ErrorMessage instead of an exception.
 * xUnit makes a new instance per test, so each test starts its own service on a free loopback port
 * and Dispose stops it. The asserted messages carry the method, path and x-serial header that the
 * service echoes.
 */
using System.Net;
using System.Net.Sockets;
using LicenseService;
using Westwind.Licensing;
using Xunit;

namespace Westwind.Licensing.Tests;

/// <summary>
/// The clients against the refusing stand-in of the license service, started on a free loopback port.
/// </summary>
public class LicenseServiceClientTests : IDisposable
{
    private const string Serial = "AAAAA-BBBBB-CCCCC-DDDDD";
    /// <summary>
    /// There is no trailing slash here; HttpListener prefixes must end in one, so the constructor
    /// adds it.
    /// </summary>
    private readonly string _url = "http://127.0.0.1:" + FreePort();
    private readonly HttpListener _service;

    public LicenseServiceClientTests() => _service = RefusingLicenseService.Start(_url + "/");

    public void Dispose() => _service.Stop();

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is read back and released;
        // UnreachableServiceIsReportedNotThrown relies on nothing listening there.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public void ValidateAndActivateAreRefused()
    {
        var client = new LicenseServiceClient(_url);
        Assert.False(client.Validate(Serial, "build-host"));
        Assert.Contains("refuses GET /api/license/validate/ for serial " + Serial, client.ErrorMessage);

        client = new LicenseServiceClient(_url);
        Assert.Null(client.Activate(Serial, "jane@example.com"));
        Assert.Contains("for serial " + Serial, client.ErrorMessage);
    }

    [Fact]
    public void ValidateWithoutSerialAsksForIt()
    {
        var client = new LicenseServiceClient(_url);

        Assert.False(client.Validate(""));
        Assert.Equal("Missing serial number.", client.ErrorMessage);
    }

    [Fact]
    public void AdminCallsAreRefused()
    {
        var client = new LicenseAdminServiceClient(_url);
        Assert.Null(client.Authenticate("admin", "secret"));
        Assert.True(string.IsNullOrEmpty(client.Token));
        Assert.Contains("refuses POST /api/authenticate", client.ErrorMessage);

        client = new LicenseAdminServiceClient(_url);
        Assert.Null(client.CreateLicense(new LicenseInfo { Name = "Jane Doe", Email = "jane@example.com", ProductSku = "WIDGET" }));
        // The message ends with a period straight after the path, so this request carried no
        // x-serial header.
        Assert.Contains("refuses POST /api/admin/license.", client.ErrorMessage);
    }

    [Fact]
    public void UnreachableServiceIsReportedNotThrown()
    {
        var client = new LicenseServiceClient("http://127.0.0.1:" + FreePort());

        Assert.False(client.Validate(Serial));
        Assert.StartsWith("License validation failed: ", client.ErrorMessage);
    }
}
