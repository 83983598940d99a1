// Stand-in for the certificate-signing service: the HTTP side. POST /services/enabletls.php takes
// {"email", "csr_pem", "ncache_version"} and answers {"success", "leaf_cert_pem", "intermediate_crt",
// "not_after", "message"}, or HTTP 400 with {"success": false, "error"} when it refuses.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace SigningService
{
    public static class SigningHost
    {
        public sealed class SignRequest
        {
            [JsonPropertyName("email")] public string Email { get; set; }
            [JsonPropertyName("csr_pem")] public string Csr { get; set; }
        }

        /// <summary>
        /// Builds the service. Settings (command line or environment): urls, ca-dir, roots-dir
        /// (root.crt is written there so nodes trust the leaves it signs) and validity-days (90 by default).
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            IConfiguration settings = builder.Configuration;

            CertificateAuthority ca = CertificateAuthority.LoadOrCreate(settings["ca-dir"]);
            TimeSpan validity = TimeSpan.FromDays(double.TryParse(settings["validity-days"], out double days) ? days : 90);

            string rootsDir = settings["roots-dir"];
            if (!string.IsNullOrWhiteSpace(rootsDir))
            {
                Directory.CreateDirectory(rootsDir);
                File.WriteAllText(Path.Combine(rootsDir, "root.crt"), ca.RootPem);
            }

            WebApplication app = builder.Build();
            app.MapPost("/services/enabletls.php", (SignRequest request) =>
            {
                if (request == null || string.IsNullOrWhiteSpace(request.Email) || request.Email.IndexOf('@') <= 0)
                    return Results.Json(new { success = false, error = "A registered email address is required." }, statusCode: 400);
                if (string.IsNullOrWhiteSpace(request.Csr))
                    return Results.Json(new { success = false, error = "The certificate request is missing." }, statusCode: 400);

                try
                {
                    using X509Certificate2 leaf = ca.Sign(request.Csr, validity);
                    return Results.Json(new
                    {
                        success = true,
                        leaf_cert_pem = leaf.ExportCertificatePem(),
                        intermediate_crt = ca.IntermediatePem,
                        not_after = leaf.NotAfter.ToUniversalTime(),
                        message = "Certificate issued for " + request.Email.Trim() + "."
                    });
                }
                catch (Exception e) when (e is CryptographicException || e is ArgumentException)
                {
                    return Results.Json(new { success = false, error = "The certificate request could not be verified: " + e.Message }, statusCode: 400);
                }
            });
            return app;
        }
    }
}
