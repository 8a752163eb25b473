using System;
using System.Collections.Generic;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Dtos;

/// <summary>
/// Represents a token request containing connector and environment information.
/// </summary>
public class TokenRequest
{
    #region Properties

    /// <summary>
    /// Gets or sets the connector token request.
    /// </summary>
    public ConnectorTokenRequest? Connector { get; set; }

    /// <summary>
    /// Gets or sets the environment token request.
    /// </summary>
    public EnvironmentTokenRequest? Environment { get; set; }

    /// <summary>
    /// Gets or sets the device identifiers dictionary.
    /// </summary>
    public Dictionary<string, List<string?>>? Identifiers { get; set; }

    #endregion

    /// <summary>
    /// Represents a connector token request containing cloud connector ID and device secret.
    /// </summary>
    public class ConnectorTokenRequest
    {
        #region Properties

        /// <summary>
        /// Gets or sets the cloud connector ID.
        /// </summary>
        public Guid CloudConnectorId { get; set; }

        /// <summary>
        /// Gets or sets the device secret.
        /// </summary>
        public string? DeviceSecret { get; set; }

        #endregion
    }

    /// <summary>
    /// Represents an environment token request containing user and working directory information.
    /// </summary>
    public class EnvironmentTokenRequest
    {
        #region Properties

        /// <summary>
        /// Gets or sets the current user.
        /// </summary>
        public string? CurrentUser { get; set; }

        /// <summary>
        /// Gets or sets the working directory.
        /// </summary>
        public string? WorkingDirectory { get; set; }

        #endregion
    }
}
