// Stand-in for the licensing service: the HTTP side. Every request is refused, in the form its caller
// reads:
//   POST /license (form AuthCode, ProductType[, Action=DisActivate])  -> 200, XML <AuthCode>error</AuthCode><ErrorCode>
//   POST /LicenseManagementService/EvaluationRequest (form key, edition) -> 200, JSON {updated:false, error}
//   POST /acs/activate | /acs/deactivate | /acs/evaluate (JSON)      -> 200, JSON {error, errorCode} / {updated:false, error}
//   POST /acs/heartbeat (JSON)                                         -> 200, JSON {action: 2 (deactivate), error}
//   GET  /server/offline/{activate|deactivate}/api/{code}, /acs/offline/... -> 403, text
using System.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LicenseServer
{
    public static class LicenseServerHost
    {
        public const string ActivationRefused = "Activation refused: this licensing service activates no key.";
        public const string DeactivationRefused = "Deactivation refused: this licensing service holds no activation.";
        public const string EvaluationRefused = "Evaluation refused: this licensing service registers no evaluation.";
        public const string HeartbeatRefused = "Heartbeat refused: this licensing service holds no activation.";
        public const string OfflineRefused = "Offline request refused: this licensing service issues no codes.";
        public const string ErrorCode = "refused";

        public static WebApplication Build(string[] args)
        {
            WebApplication app = WebApplication.CreateBuilder(args).Build();

            app.MapPost("/license", async (HttpRequest request) =>
            {
                IFormCollection form = request.HasFormContentType ? await request.ReadFormAsync() : null;
                bool deactivation = form != null && form["Action"] == "DisActivate";
                string error = SecurityElement.Escape(deactivation ? DeactivationRefused : ActivationRefused);
                return Results.Content("<Response><AuthCode>" + error + "</AuthCode><ErrorCode>" + ErrorCode + "</ErrorCode></Response>", "text/xml");
            });

            app.MapPost("/LicenseManagementService/EvaluationRequest", () => Results.Json(new { updated = false, key = (string)null, error = EvaluationRefused }));
            app.MapPost("/acs/activate", () => Results.Json(new { error = ActivationRefused, errorCode = ErrorCode }));
            app.MapPost("/acs/deactivate", () => Results.Json(new { error = DeactivationRefused, errorCode = ErrorCode }));
            app.MapPost("/acs/evaluate", () => Results.Json(new { updated = false, key = (string)null, error = EvaluationRefused }));
            app.MapPost("/acs/heartbeat", () => Results.Json(new { action = 2, error = HeartbeatRefused }));

            foreach (string prefix in new[] { "/server/offline", "/acs/offline" })
            {
                app.MapGet(prefix + "/activate/api/{**code}", (string code) => Results.Text(OfflineRefused, statusCode: 403));
                app.MapGet(prefix + "/deactivate/api/{**code}", (string code) => Results.Text(OfflineRefused, statusCode: 403));
            }
            return app;
        }
    }
}
