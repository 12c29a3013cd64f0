/*
 * Sets up the cloud API layer in dependency injection. It binds CloudServiceOptions from the
 * "CloudServices" configuration section and registers four typed HTTP clients that share
 * ConfigureHttpClient. It also adds the auth cache, the authorization and entitlement services,
 * and a memory cache. ConfigureHttpClient runs whenever a typed client is built, so it reads the
 * bound options at that point.
 */
using Dalnono.Host.Cloud.Abstractions;
using Dalnono.Host.Cloud.Configuration;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace Dalnono.Host.Cloud;

public static class CloudServiceCollectionExtensions
{
    public static IServiceCollection AddDalnonoCloudClients(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<CloudServiceOptions>(configuration.GetSection("CloudServices"));

        services.AddHttpClient<ICloudAuthClient, CloudAuthClient>((sp, client) => ConfigureHttpClient(sp, client));
        services.AddHttpClient<IDeviceClient, DeviceClient>((sp, client) => ConfigureHttpClient(sp, client));
        services.AddHttpClient<IMembershipClient, MembershipClient>((sp, client) => ConfigureHttpClient(sp, client));
        services.AddHttpClient<IStrategySyncClient, StrategySyncClient>((sp, client) => ConfigureHttpClient(sp, client));
        services.AddSingleton<IAuthCacheService, AuthCacheService>();
        services.AddScoped<ICloudAuthorizationService, CloudAuthorizationService>();
        services.AddScoped<IDeviceEntitlementService, DeviceEntitlementService>();
        // One MemoryCache instance is created here at registration time and shared by every
        // consumer for the app's lifetime.
        services.AddSingleton<IMemoryCache>(new MemoryCache(new MemoryCacheOptions()));

        return services;
    }

    private static void ConfigureHttpClient(IServiceProvider serviceProvider, HttpClient client)
    {
        var options = serviceProvider.GetRequiredService<IOptions<CloudServiceOptions>>().Value;
        client.BaseAddress = new Uri(options.BaseUrl.TrimEnd('/'));
        // The timeout never falls below 5 seconds: a setting of 2, 0 or a negative value gives 5,
        // while 30 stays 30.
        client.Timeout = TimeSpan.FromSeconds(Math.Max(options.RequestTimeoutSeconds, 5));
    }
}
