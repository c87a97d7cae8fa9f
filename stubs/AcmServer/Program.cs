// Stand-in for the access-control server's HTTPS XML API, which commands door hardware and is not rebuilt here.
// It serves the three calls that the Worker makes, with basic authentication, from XML files in a data folder
// that it reads at each request: /identities.xml?filter=..., /roles.xml and /identities/-1/tokens.xml.
// Its self-signed certificate for localhost is kept beside its executable, as localhost.pfx and localhost.pem;
// the service trusts it when started with SSL_CERT_FILE naming localhost.pem.
// Usage: dotnet run --project stubs/AcmServer -- [--port 8443] [--user api] [--password ApiPass1] [--data folder]
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace AcmServerStandIn
{
    public static class AcmServer
    {
        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        public static WebApplication Create(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            IConfiguration settings = builder.Configuration;
            string data = settings["data"] ?? typeof(AcmServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "DataFolder").Value!;
            string credentials = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes($"{settings["user"] ?? "api"}:{settings["password"] ?? "ApiPass1"}"));
            X509Certificate2 certificate = Certificate();
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, int.Parse(settings["port"] ?? "8443"), listen => listen.UseHttps(certificate)));

            WebApplication app = builder.Build();
            app.Use(async (context, next) =>
            {
                if (context.Request.Headers.Authorization != credentials)
                {
                    context.Response.StatusCode = 401;
                    context.Response.Headers.WWWAuthenticate = "Basic realm=\"ACM\"";
                    return;
                }
                await next();
            });
            app.MapGet("/identities.xml", (string? filter) => Xml(Path.Combine(data, "identities.xml"), filter));
            app.MapGet("/roles.xml", () => Xml(Path.Combine(data, "roles.xml"), null));
            app.MapGet("/identities/-1/tokens.xml", () => Xml(Path.Combine(data, "tokens.xml"), null));
            return app;
        }

        // The file's records, kept by a filter such as (modifyTimestamp>=20240101000000Z) or plasecLname=*
        private static IResult Xml(string file, string? filter)
        {
            XDocument document = XDocument.Load(file);
            Match condition = Regex.Match(filter ?? "", @"^\(?(\w+)(>=|=)([^)]*)\)?$");
            if (condition.Success)
            {
                string attribute = condition.Groups[1].Value, value = condition.Groups[3].Value;
                foreach (XElement record in document.Root!.Elements().ToList())
                {
                    string actual = record.Element(attribute)?.Value ?? "";
                    bool keep = condition.Groups[2].Value == ">=" ? string.CompareOrdinal(actual, value) >= 0
                        : value == "*" ? actual.Length > 0 : actual == value;
                    if (!keep)
                        record.Remove();
                }
            }
            return Results.Text(document.ToString(), "application/xml");
        }

        // A self-signed certificate for localhost, made once and kept beside the executable
        private static X509Certificate2 Certificate()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "localhost.pfx");
            if (!File.Exists(path))
            {
                using RSA key = RSA.Create(2048);
                var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
                File.WriteAllBytes(path, created.Export(X509ContentType.Pfx));
                File.WriteAllText(Path.ChangeExtension(path, "pem"), created.ExportCertificatePem());
            }
            Console.WriteLine($"The service trusts this stand-in when started with SSL_CERT_FILE={Path.ChangeExtension(path, "pem")}");
            return X509CertificateLoader.LoadPkcs12FromFile(path, null);
        }
    }
}
