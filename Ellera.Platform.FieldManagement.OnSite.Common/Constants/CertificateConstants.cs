namespace Ellera.Platform.FieldManagement.OnSite.Common.Constants;

/// <summary>
/// Provides constants related to certificates.
/// </summary>
public static class CertificateConstants
{
    #region Fields

    /// <summary>
    /// The subject name of the SSL hosting certificate.
    /// </summary>
    public static readonly string SslHostingCertificateSubjectName = "Contoso Field Management - Local Hosting Certificate";

    #endregion
}
