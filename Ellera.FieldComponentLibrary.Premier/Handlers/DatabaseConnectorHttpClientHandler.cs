using System.Net;
using System.Security.Cryptography.X509Certificates;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using SmartAssembly.Attributes;

namespace Ellera.FieldComponentLibrary.Premier.Handlers;

[ObfuscateTo("DatabaseConnectorHttpClientHandler")]
internal sealed class DatabaseConnectorHttpClientHandler : HttpClientHandler
{
    private readonly ILogger<DatabaseConnectorHttpClientHandler> _logger;

    public DatabaseConnectorHttpClientHandler(
        ILogger<DatabaseConnectorHttpClientHandler> logger
    )
    {
        ClientCertificateOptions = ClientCertificateOption.Manual;
        Credentials = CredentialCache.DefaultCredentials;
        DefaultProxyCredentials = CredentialCache.DefaultCredentials;
        _logger = logger.MustNotBeNull();
        Proxy = WebRequest.DefaultWebProxy;
        ServerCertificateCustomValidationCallback += AcceptSelfSignedDatabaseConnectorCertificate;
    }

    /// <summary>
    /// A chain failure on this connection is expected when the Database Connector presents its own
    /// self-signed certificate, rather than one issued by a publicly trusted CA.
    ///
    /// A fully trusted certificate is accepted. Otherwise the peer must have presented a certificate
    /// for the requested host name, and that certificate must be self-signed (i.e. its own issuer) -
    /// the service always generates one on first start. Anything else is rejected.
    /// </summary>
    private bool AcceptSelfSignedDatabaseConnectorCertificate(
        HttpRequestMessage httpRequestMessage,
        X509Certificate2? certificate,
        X509Chain? chain,
        System.Net.Security.SslPolicyErrors sslPolicyErrors
    )
    {
        if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
        {
            return true;
        }

        if (
            sslPolicyErrors.HasFlag(System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable)
            || certificate is null
        )
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug(
                    "Rejected Corvane Database Connector TLS certificate: no certificate was presented ({sslPolicyErrors}).",
                    sslPolicyErrors
                );
            }

            return false;
        }

        using var remoteCertificate = new X509Certificate2(certificate);

        var isSelfSigned = sslPolicyErrors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors
            && remoteCertificate.SubjectName.RawData.SequenceEqual(remoteCertificate.IssuerName.RawData);

        if (!isSelfSigned)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug(
                    "Rejected Corvane Database Connector TLS certificate: certificate is not a self-signed certificate for this host (subject \"{subject}\" issued by \"{issuer}\", {sslPolicyErrors}). Only a self-signed Database Connector certificate (or a fully trusted one) is accepted.",
                    remoteCertificate.Subject,
                    remoteCertificate.Issuer,
                    sslPolicyErrors
                );
            }
        }

        return isSelfSigned;
    }
}
