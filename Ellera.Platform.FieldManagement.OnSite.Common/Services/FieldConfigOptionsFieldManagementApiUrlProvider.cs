/*
 * Supplies the Field Management API base URL, the Field Gateway API base URL and the Field Gateway
 * endpoint from the Options of a field configuration that a lazy provider delivers. The
 * constructor registers a callback that stores the loaded configuration, and each property getter
 * reads from that stored copy. Until the callback has run, every getter throws
 * InvalidOperationException; after it, a getter throws the same exception when its value is null
 * or empty and otherwise logs and returns it.
 */
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

/// <summary>
///     Provides the FieldManagementApi base url from the field config.
/// </summary>
[ObfuscateTo("FieldConfigOptionsFieldManagementApiUrlProvider")]
public class FieldConfigOptionsFieldManagementApiUrlProvider : IFieldManagementApiUrlProvider
{
    private readonly ILogger<FieldConfigOptionsFieldManagementApiUrlProvider> _logger;

    private readonly ISettingsManager _settingsManager;

    /// <summary>
    /// Set only by the load callback; until then it is null and the getters throw.
    /// </summary>
    private FieldConfiguration? _fieldConfiguration;

    public FieldConfigOptionsFieldManagementApiUrlProvider(
        ILogger<FieldConfigOptionsFieldManagementApiUrlProvider> logger,
        ILazyConfigurationProvider<FieldConfiguration> lazyFieldConfigurationProvider,
        ISettingsManager settingsManager
    )
    {
        _logger = logger.MustNotBeNull(nameof(logger));
        _settingsManager = settingsManager.MustNotBeNull(nameof(settingsManager));

        // The returned task is not awaited, so the constructor does not wait for loading and the
        // field is filled whenever the load completes.
        lazyFieldConfigurationProvider.WhenLoadCompletedAsync(
            fieldConfiguration =>
            {
                _fieldConfiguration = fieldConfiguration;
                return Task.CompletedTask;
            }
        );
    }

    /// <inheritdoc />
    public string FieldManagementApiBaseUrl
    {
        get
        {
            // After this check the configuration is known to be non-null, which the reads below
            // rely on.
            CheckFieldConfig(_fieldConfiguration);

            // An empty string is rejected just like a missing one.
            if (_fieldConfiguration.Options.FieldManagementApiBaseUrl.IsNullOrEmpty())
            {
                throw new InvalidOperationException(
                    "FieldManagementApiBaseUrl is missing from the field configuration file."
                );
            }

            _logger.LogTrace(
                "The Field Management Api base url is: {FieldManagementApiBaseUrl}",
                _fieldConfiguration.Options.FieldManagementApiBaseUrl
            );

            return _fieldConfiguration.Options.FieldManagementApiBaseUrl;
        }
    }

    /// <inheritdoc />
    public string FieldGatewayApiBaseUrl
    {
        get
        {
            CheckFieldConfig(_fieldConfiguration);

            if (_fieldConfiguration.Options.FieldGatewayApiBaseUrl.IsNullOrEmpty())
            {
                throw new InvalidOperationException("FieldGatewayApiBaseUrl is missing from the field configuration file.");
            }

            _logger.LogTrace("The Field Gateway Api base url is: {FieldGatewayApiBaseUrl}", _fieldConfiguration.Options.FieldGatewayApiBaseUrl);

            return _fieldConfiguration.Options.FieldGatewayApiBaseUrl;
        }
    }

    /// <inheritdoc />
    public string FieldGatewayEndpoint
    {
        get
        {
            CheckFieldConfig(_fieldConfiguration);

            if (_fieldConfiguration.Options.FieldGatewayEndpoint.IsNullOrEmpty())
            {
                throw new InvalidOperationException(
                    "FieldGatewayEndpoint is missing from the field configuration file."
                );
            }

            _logger.LogTrace(
                "The Field Gateway endpoint is: {FieldGatewayEndpoint}",
                _fieldConfiguration.Options.FieldGatewayEndpoint
            );

            return _fieldConfiguration.Options.FieldGatewayEndpoint;
        }
    }

    /// <summary>
    /// Throws when no configuration has been loaded and returns normally otherwise.
    /// </summary>
    private void CheckFieldConfig(FieldConfiguration? fieldConfig)
    {
        if (_fieldConfiguration == null)
        {
            throw new InvalidOperationException("No field configuration has been loaded.");
        }
    }
}
