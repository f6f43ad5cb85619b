// STAND-IN, not the real licence service: a small HTTP server on 127.0.0.1 that answers every
// request the way the Lemon Squeezy licence API answers an unknown licence key (404 with an error),
// so every activation and deactivation against it is refused. It makes and accepts no keys.
// Start: dotnet run --project stubs/LicenseServerStandIn -- 5055
// then point LicensingConfiguration.LemonSqueezyLicenseApi at http://127.0.0.1:5055/v1/licenses.
using System.Net;
using System.Text;

namespace AlbeNor.Stubs;

public sealed class LicenseServerStandIn : IDisposable
{
    private const string Refusal =
        """{"activated":false,"deactivated":false,"valid":false,"error":"license_key not found.","license_key":null,"instance":null,"meta":null}""";

    private readonly HttpListener _listener = new();

    /// <summary>Listens on 127.0.0.1 at the port; the licence API is then at Address.</summary>
    public LicenseServerStandIn(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Address = $"http://127.0.0.1:{port}/v1/licenses";
        _ = Task.Run(ServeAsync);
    }

    public string Address { get; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }

            var body = Encoding.UTF8.GetBytes(Refusal);
            context.Response.StatusCode = (int)HttpStatusCode.NotFound;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    public static void Main(string[] args)
    {
        using var server = new LicenseServerStandIn(args.Length > 0 ? int.Parse(args[0]) : 5055);
        Console.WriteLine("Licence server stand-in (always refuses) at " + server.Address + ". Press Enter to stop.");
        Console.ReadLine();
    }
}
