/*
 * Stands in for a Jira server: builds and starts the web application with its in-memory state, its
 * credentials (Basic user + API token, optionally a bearer personal access token) and, for https
 * addresses, a self-signed certificate whose thumbprint it prints.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace JiraServer;

public class JiraServerOptions
{
    public List<string> Projects { get; set; } = ["PRJ"];
    public string User { get; set; } = "admin";
    public string Token { get; set; } = "admin-token";
    public string? Pat { get; set; }
    public X509Certificate2? Certificate { get; set; }
}

public static class JiraServerApp
{
    /// <summary>
    /// Starts the stand-in on the given address (port 0 picks a free one) and returns the running
    /// application; its actual address is <see cref="GetAddress"/>.
    /// </summary>
    public static WebApplication Start(string url, JiraServerOptions? options = null)
    {
        var app = Build(["--urls", url], options, quiet: true);
        app.Start();
        return app;
    }

    public static string GetAddress(WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    public static JiraState GetState(WebApplication app) => app.Services.GetRequiredService<JiraState>();

    public static WebApplication Build(string[] args, JiraServerOptions? options = null, bool quiet = false)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Configuration.AddEnvironmentVariables("JIRA_").AddCommandLine(args);
        if (quiet)
            builder.Logging.ClearProviders();
        else
            builder.Logging.SetMinimumLevel(LogLevel.Warning);

        var config = builder.Configuration;
        options ??= new JiraServerOptions
        {
            Projects = config["projects"]?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList() ?? ["PRJ"],
            User = config["user"] ?? "admin",
            Token = config["token"] ?? "admin-token",
            Pat = config["pat"]
        };
        var urls = config["urls"] ?? "";
        if (urls.Contains("https:", StringComparison.OrdinalIgnoreCase))
        {
            options.Certificate ??= CreateSelfSignedCertificate();
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = options.Certificate));
        }

        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton(new JiraState(options.Projects));
        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            if (!IsAuthenticated(context.Request, options))
            {
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"Jira\"";
                await Results.Json(JiraRestEndpoints.Error("You are not authenticated. Authentication required to perform this operation."),
                    statusCode: (int)HttpStatusCode.Unauthorized).ExecuteAsync(context);
                return;
            }
            await next();
        });
        JiraRestEndpoints.Map(app);

        if (!quiet)
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                Console.WriteLine($"Jira stand-in listening on {string.Join(", ", app.Urls)}; projects: {string.Join(", ", options.Projects)}; user: {options.User}, API token: {options.Token}");
                if (options.Certificate != null)
                    Console.WriteLine($"HTTPS certificate thumbprint: {options.Certificate.Thumbprint}");
            });
        return app;
    }

    private static bool IsAuthenticated(HttpRequest request, JiraServerOptions options)
    {
        if (!AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var header) || header.Parameter == null)
            return false;
        if (header.Scheme.Equals("Bearer", StringComparison.OrdinalIgnoreCase))
            return options.Pat != null && header.Parameter == options.Pat;
        if (!header.Scheme.Equals("Basic", StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)) == options.User + ":" + options.Token;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static X509Certificate2 CreateSelfSignedCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}
