using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Alachisoft.NCache.Hosting.Service
{
    /// <summary>
    /// Starts the daemon as a generic host running NCacheService; a first argument "bridge" or
    /// "loader" runs NCacheBridgeService or NCacheExecutionService instead.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            HostApplicationBuilder builder = Host.CreateApplicationBuilder();
            switch (args.Length > 0 ? args[0].ToLowerInvariant() : string.Empty)
            {
                case "bridge": builder.Services.AddHostedService<NCacheBridgeService>(); break;
                case "loader": builder.Services.AddHostedService<NCacheExecutionService>(); break;
                default: builder.Services.AddHostedService<NCacheService>(); break;
            }
            builder.Build().Run();
        }
    }
}
