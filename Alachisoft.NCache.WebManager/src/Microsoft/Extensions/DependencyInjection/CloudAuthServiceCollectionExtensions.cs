/*
 * Registers the cloud sign-in services for whichever cloud provider this installation reports. The
 * switch reads the provider once, while services are being registered, so the choice holds for the
 * container's lifetime. For Azure or AWS it binds the provider's options from a configuration
 * section, adds a tag reader and the concrete auth service as singletons, and exposes that service
 * as ICloudAuthService. Any other provider gets NullCloudAuthService, so resolving
 * ICloudAuthService still works.
 */
using Alachisoft.NCache.WebManager.Cloud;
using Alachisoft.NCache.WebManager.Cloud.AWS.Identity;
using Alachisoft.NCache.WebManager.Cloud.Azure.Identity;
using Alachisoft.NCache.WebManager.Cloud.Identity;
using Microsoft.Extensions.Configuration;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Extension methods for registering cloud authentication services.
/// </summary>
public static class CloudAuthServiceCollectionExtensions
{
    /// <summary>
    /// Registers cloud authentication services based on the configured cloud provider,
    /// e.g. Azure → EntraIdAuthService, AWS → CognitoAuthService.
    /// </summary>
    public static IServiceCollection AddCloudAuthentication(
        this IServiceCollection services, IConfiguration configuration)
    {
        switch (CloudInstallation.Provider)
        {
            case CloudProvider.Azure:
                // Options bind from the "AzureAd" section; keys missing there stay at their
                // defaults.
                services.Configure<EntraIdOptions>(configuration.GetSection("AzureAd"));
                services.AddSingleton<AzureVmTagReader>();
                services.AddSingleton<EntraIdAuthService>();
                // The factory returns the singleton already registered on the line above.
                // Resolving the interface and resolving the concrete type therefore give the same
                // instance, and its state is shared between them.
                services.AddSingleton<ICloudAuthService>(sp => sp.GetRequiredService<EntraIdAuthService>());
                break;
            case CloudProvider.Aws:
                // Options bind from the "Cognito" section of the supplied configuration.
                services.Configure<CognitoOptions>(configuration.GetSection("Cognito"));
                services.AddSingleton<AwsInstanceTagReader>();
                services.AddSingleton<CognitoAuthService>();
                services.AddSingleton<ICloudAuthService>(
                    sp => sp.GetRequiredService<CognitoAuthService>());
                break;
            default:
                // This is the fallback for every provider value other than Azure or Aws.
                services.AddSingleton<ICloudAuthService, NullCloudAuthService>();
                break;
        }

        // The same collection is returned so that registration calls can be chained.
        return services;
    }
}
