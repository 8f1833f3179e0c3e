// Stand-in for West Wind's license service, which can't be had here. It listens on the loopback URL
// given on its command line and refuses every request: an error status and a ServiceResult with
// HasError true. It approves nothing and issues no token, whatever the setting, date or caller.
using System.Net;
using System.Text.Json;

namespace LicenseService;

public static class RefusingLicenseService
{
    public static void Main(string[] args)
    {
        using var listener = Start(args[0]);
        Console.WriteLine("Refusing license requests on " + args[0]);
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Starts listening on the URL prefix (e.g. http://127.0.0.1:5080/); Stop() ends it.
    /// </summary>
    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Task.Run(() =>
        {
            while (listener.IsListening)
            {
                try { Refuse(listener.GetContext()); }
                catch (Exception) { } // a dropped request, or the listener stopped
            }
        });
        return listener;
    }

    private static void Refuse(HttpListenerContext context)
    {
        var request = context.Request;
        var serial = request.Headers["x-serial"];
        var message = "The license service refuses " + request.HttpMethod + " " + request.Url.AbsolutePath +
                      (string.IsNullOrEmpty(serial) ? "." : " for serial " + serial + ".");

        context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(new { HasError = true, ErrorMessage = message }));
        context.Response.Close();
    }
}
