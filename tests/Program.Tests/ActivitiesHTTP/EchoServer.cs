/*
 * Starts one Kestrel server for a test class on two free loopback ports, one plain and one TLS
 * with a certificate made at start, and answers every request with a JSON echo that the tests
 * parse. xUnit calls InitializeAsync before the class's tests and DisposeAsync after them. Http
 * and Https stay empty until InitializeAsync has started the server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.ActivitiesHTTP;

/// <summary>
/// An HTTP and a self-signed HTTPS server on 127.0.0.1 that answer each request with JSON that
/// describes it: Method, Headers, and Body or, for form data, Data (the fields named data) and
/// Files.
/// </summary>
public sealed class EchoServer : IAsyncLifetime
{
    private WebApplication? _app;

    public string Http { get; private set; } = "";

    public string Https { get; private set; } = "";

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            // Port 0 lets the system pick free ports; the ports it picked are read from Urls after
            // start.
            kestrel.Listen(IPAddress.Loopback, 0);
            kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(CreateCertificate()));
        });
        _app = builder.Build();
        _app.Run(EchoAsync);
        await _app.StartAsync();
        Http = _app.Urls.Single(url => url.StartsWith("http:")) + "/";
        Https = _app.Urls.Single(url => url.StartsWith("https:")) + "/";
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();

    private static async Task EchoAsync(HttpContext context)
    {
        var request = context.Request;
        var echo = new JObject
        {
            ["Method"] = request.Method,
            ["Headers"] = new JObject(request.Headers.Select(header => new JProperty(header.Key, header.Value.ToString()))),
        };
        // Form posts echo their data fields and files; any other body is echoed as text.
        if (request.HasFormContentType)
        {
            var form = await request.ReadFormAsync();
            echo["Data"] = new JArray(form["data"].ToArray());
            echo["Files"] = new JArray(form.Files.Select(file =>
                new JObject { ["Name"] = file.FileName, ["Content"] = new StreamReader(file.OpenReadStream()).ReadToEnd() }));
        }
        else
        {
            // Decodes the body with the charset from Content-Type, or with UTF-8 when there is
            // none, so text sent as text/plain; charset=utf-16 comes back unchanged.
            var charset = request.ContentType is null ? null : MediaTypeHeaderValue.Parse(request.ContentType).CharSet;
            echo["Body"] = await new StreamReader(request.Body, charset is null ? Encoding.UTF8 : Encoding.GetEncoding(charset)).ReadToEndAsync();
        }
        // Lets tests check that response headers reach them.
        context.Response.Headers["X-Echo"] = "yes";
        await context.Response.WriteAsync(echo.ToString());
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Valid from a day before now to a day after. No client trusts it, which the SSL
        // validation test relies on.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // Reloaded from PFX bytes, so the returned certificate carries its own private key after
        // the key and the first certificate are disposed.
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}
