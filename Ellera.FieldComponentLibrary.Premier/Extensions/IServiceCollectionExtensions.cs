/*
 * Registers the Database Connector client stack for dependency injection on Windows. Two named
 * HttpClients share the same primary handler type, headers handler and user agent handler, and
 * only one adds the authentication handler. Singletons cover the API manager, environment
 * information and registry access. AddPremierDatabaseConnectorApiServices calls
 * AddPremierRegistryServices itself, and the registry method can also be used on its own.
 */
using System.Runtime.Versioning;
using Ellera.FieldComponentLibrary.Abstractions.DelegatingHandlers;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.FieldComponentLibrary.Abstractions.Services;
using Ellera.FieldComponentLibrary.Premier.Constants;
using Ellera.FieldComponentLibrary.Premier.Handlers;
using Ellera.FieldComponentLibrary.Premier.Interfaces;
using Ellera.FieldComponentLibrary.Premier.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Ellera.FieldComponentLibrary.Premier.Extensions;

/// <summary>
/// The platform analyzer warns wherever callers may run on other operating systems.
/// </summary>
[SupportedOSPlatform("windows")]
public static class IServiceCollectionExtensions
{
    /// <summary>
    /// Registers services for the Premier Database Connector API
    /// </summary>
    /// <param name="services">Service collection to be retrieved from the program builder or startup</param>
    public static IServiceCollection AddPremierDatabaseConnectorApiServices(
        this IServiceCollection services
    )
    {
        // Registry services are added here, so callers of this method need no separate call.
        services.AddPremierRegistryServices();

        // Delegating handlers wrap in the order added: authentication is outermost, then headers,
        // then user agent, before the primary handler sends the request.
        services
            .AddHttpClient(DatabaseConnectorConstants.AuthenticatedHttpClientName)
            .AddHttpMessageHandler<DatabaseConnectorAuthenticationHandler>()
            .AddHttpMessageHandler<DatabaseConnectorHeadersHandler>()
            .AddHttpMessageHandler<UserAgentHandler>()
            .ConfigurePrimaryHttpMessageHandler<DatabaseConnectorHttpClientHandler>();

        // This is the same pipeline as above, without the authentication handler.
        services
            .AddHttpClient(DatabaseConnectorConstants.UnauthenticatedHttpClientName)
            .AddHttpMessageHandler<DatabaseConnectorHeadersHandler>()
            .AddHttpMessageHandler<UserAgentHandler>()
            .ConfigurePrimaryHttpMessageHandler<DatabaseConnectorHttpClientHandler>();

        // Handlers are transient because each handler chain the client factory builds needs its
        // own instances; a shared instance can have only one inner handler.
        return services
            .AddSingleton<IDatabaseConnectorApiManager, DatabaseConnectorApiManager>()
            .AddTransient<DatabaseConnectorAuthenticationHandler>()
            .AddTransient<DatabaseConnectorHeadersHandler>()
            .AddTransient<DatabaseConnectorHttpClientHandler>()
            .AddSingleton<IEnvironmentInformationRetriever, EnvironmentInformationRetriever>()
            .AddTransient<UserAgentHandler>();
    }

    /// <summary>
    /// Registers connection details services
    /// </summary>
    /// <param name="services">Service collection to be retrieved from the program builder or startup</param>
    public static IServiceCollection AddPremierRegistryServices(this IServiceCollection services)
    {
        // Plain AddSingleton is used, so calling this twice adds duplicate registrations, and the
        // last one wins on resolution.
        return services.AddSingleton<IPremierRegistrySettings, PremierRegistrySettings>()
            .AddSingleton<IRegistryService, RegistryService>();
    }
}
