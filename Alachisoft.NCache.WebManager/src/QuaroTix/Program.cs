using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.WebManager.DependencyInjection;
using Alachisoft.NCache.WebManager.Logging;
using Alachisoft.NCache.WebManager.Pages.Auth;
using Alachisoft.NCache.WebManager.State;
using QuaroTix.DataSource.Models;

// The web manager's start: Razor Pages over the session-based state ID, the SQLite state store and the
// cloud sign-in services the installation calls for (none outside a cloud install).
var builder = WebApplication.CreateBuilder(args);

// The back end reaches the nodes at the management port of this machine's service settings.
ServiceConfiguration.Load();
ManagementConfiguration.NCacheTcpPort = ServiceConfiguration.ManagementPort;

// The web manager logs into log-files/WebManager, the folder its log viewer lists.
var ncacheLogger = new NCacheLogger();
ncacheLogger.Initialize(new System.Collections.Hashtable { ["log-path"] = Path.Combine(Alachisoft.NCache.Common.AppUtil.InstallDir, "log-files", "WebManager"), ["trace-notices"] = true }, null, LoggerNames.ManagementLogs.ToString(), false, false);
builder.Logging.AddProvider(new NCacheLoggerProvider(ncacheLogger));

// The page handlers return Newtonsoft objects (JObject, JArray) in their JSON results.
builder.Services.AddRazorPages().AddNewtonsoftJson();
builder.Services.AddControllers();
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession();
builder.Services.AddCloudAuthentication(builder.Configuration);
builder.Services.AddSingleton<IStateIdProvider, SessionBasedStateIdProvider>();
builder.Services.AddSingleton<IPersistentStateStore, PersistentStateSqliteStore>();
builder.Services.AddSingleton<IDependencyInverter, DependencyInverter>();

// The state store reads its cache types from the database: a new database gets them.
using (var db = new DataContext())
{
    if (db.Database.EnsureCreated())
    {
        foreach (var type in new[] { "bridge", "localcache", "clientcache", "clusteredcache" })
            db.CacheType.Add(new CacheType { CacheType1 = type });
        db.SaveChanges();
    }
}

var app = builder.Build();
// An error no page catches shows on the error page with its message.
app.UseExceptionHandler(errors => errors.Run(context =>
{
    context.Response.Redirect("/ErrorModel?errorMessage=" + Uri.EscapeDataString(context.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerFeature>().Error.Message));
    return Task.CompletedTask;
}));
app.UseStaticFiles();
app.UseSession();
app.Useauth();
app.MapRazorPages();
app.MapControllers();
app.Run();
