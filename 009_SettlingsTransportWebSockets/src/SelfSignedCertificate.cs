using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Settlings.Transport.WebSockets;

/// <summary>
/// A self-signed certificate for the example server.  This is a sample convenience: a deployment presents a certificate its
/// operator owns (the browser shows a warning for a self-signed one until it is accepted), and a native client names its
/// fingerprint in its <c>TransportOptions</c>.
/// </summary>
public static class SelfSignedCertificate
{
    /// <summary>A new self-signed certificate valid for <c>localhost</c> and the named hosts, for a local run.</summary>
    public static X509Certificate2 Create(params string[] hostNames)
    {
        // The returned certificate carries its own key from the PKCS#12 export, so this key can be
        // disposed here.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Sollarix server", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        // Always present, so a call with no host names still serves a local run.
        names.AddDnsName("localhost");
        foreach (var name in hostNames)
            names.AddDnsName(name);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, critical: true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));   // server authentication
        // Valid from a day back, so a peer whose clock runs behind still accepts it, for one year.
        using var issued = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // Reloading from PKCS#12 gives a key that TLS on Windows can use; the ephemeral key from
        // CreateSelfSigned may be refused there.
        return X509CertificateLoader.LoadPkcs12(issued.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.DefaultKeySet);
    }

    /// <summary>The SHA-256 fingerprint of a certificate, the form a native client names in its <c>TransportOptions</c>.</summary>
    public static string Fingerprint(X509Certificate2 certificate) => Convert.ToHexString(SHA256.HashData(certificate.RawData));
}
