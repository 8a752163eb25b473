namespace Ellera.Platform.FieldManagement.OnSite.Common.Constants;

/// <summary>
/// Defines constants for HTTP client names.
/// </summary>
public static class HttpClientNames
{
    #region Fields

    /// <summary>
    /// Used to retrieve a named authenticated HTTP client.
    /// </summary>
    public static readonly string Authenticated = "authenticated";

    /// <summary>
    /// Used to retrieve a named unauthenticated HTTP client.
    /// </summary>
    public static readonly string Unauthenticated = "unauthenticated";

    #endregion
}
