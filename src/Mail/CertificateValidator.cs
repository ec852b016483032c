/*
 * Validates mail servers' TLS certificates. It accepts what the system already accepts, and also
 * chains whose only faults are unknown or offline revocation status. Failing those, it rebuilds
 * the chain against certificates read from the certificates folder. The folder is scanned once
 * into a cached collection under a lock, and Reload clears that cache so the next access scans it
 * again. A chain accepted through the folder must end in a self-signed certificate from that
 * folder.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using DalteRix.Core;

namespace DalteRix.Mail;

/// <summary>
/// Проверка TLS-сертификатов серверов приёма/отправки почты сверх встроенного
/// хранилища доверия Windows: сертификат считается доверенным, если его цепочка
/// строится до корня из файлов папки сертификатов.
/// </summary>
public static class CertificateValidator
{
    /// <summary>
    /// Guards the lazy load of extra; a null extra means the folder has not been read since startup
    /// or the last Reload.
    /// </summary>
    static readonly object Sync = new();
    static X509Certificate2Collection? extra;

    public static X509Certificate2Collection ExtraCertificates
    {
        get
        {
            lock(Sync)
            {
                // The collection is assigned before loading, so an empty or partly failed load is
                // still cached until Reload is called.
                if(extra != null) return extra;
                extra = new X509Certificate2Collection();
                try
                {
                    if(Directory.Exists(AppPaths.Certificates))
                        foreach(string f in Directory.GetFiles(AppPaths.Certificates))
                        {
                            string ext = Path.GetExtension(f).ToLowerInvariant();
                            // Files with any other extension are ignored, whatever they contain.
                            if(ext is not (".cer" or ".crt" or ".pem" or ".der")) continue;
                            try
                            {
                                // PEM text may hold several certificates, and each base64 body is
                                // decoded separately; anything else is handed whole to
                                // X509Certificate2. A bad file is logged and skipped without
                                // stopping the other files.
                                byte[] data = File.ReadAllBytes(f);
                                // Формат определяется по содержимому, а не по расширению
                                if(Encoding.ASCII.GetString(data).Contains("-----BEGIN CERTIFICATE-----"))
                                    foreach(Match m in Regex.Matches(Encoding.ASCII.GetString(data), "-----BEGIN CERTIFICATE-----(.*?)-----END CERTIFICATE-----", RegexOptions.Singleline))
                                        extra.Add(new X509Certificate2(Convert.FromBase64String(m.Groups[1].Value)));
                                else
                                    extra.Add(new X509Certificate2(data));
                            }
                            catch(Exception ex)
                            { Log.Error("Сертификат " + f, ex); }
                        }
                }
                catch(Exception ex)
                { Log.Error("Папка сертификатов", ex); }
                return extra;
            }
        }
    }

    /// <summary>Сбросить кэш (например, после добавления файла).</summary>
    public static void Reload()
    {
        // Only drops the reference; a caller still holding the old collection keeps using it.
        lock(Sync) extra = null;
    }

    /// <summary>Callback ServerCertificateValidationCallback.</summary>
    public static bool Validate(object? sender, X509Certificate? certificate,
        X509Chain? chain, SslPolicyErrors errors)
    {
        // Anything the platform's own chain and name checks passed is accepted without consulting
        // the folder.
        if(errors == SslPolicyErrors.None) return true;
        if(certificate == null) return false;
        // Имя, не совпавшее с сервером, и отсутствующий сертификат не подлежат ремонту
        // добавленными корнями — на этом решение окончательное
        if((errors & (SslPolicyErrors.RemoteCertificateNotAvailable
            | SslPolicyErrors.RemoteCertificateNameMismatch)) != 0)
            return false;
        // Цепочка в порядке, кроме недоступной проверки отзыва
        if(chain != null && errors == SslPolicyErrors.RemoteCertificateChainErrors
            && chain.ChainStatus.Length != 0
            && Array.TrueForAll(chain.ChainStatus,
                st => (st.Status & ~(X509ChainStatusFlags.RevocationStatusUnknown
                    | X509ChainStatusFlags.OfflineRevocation)) == 0))
            return true;

        // Reading this property may trigger the first folder scan on the TLS handshake thread.
        var certs = ExtraCertificates;
        // With no folder certificates nothing can rescue the chain, so the failure stands.
        if(certs.Count == 0) return false;
        try
        {
            using var ch = new X509Chain();
            // Самоподписанные корни — доверием, прочие (промежуточные) — только как хранилище
            var trusted = new X509Certificate2Collection();
            // Lets Build succeed with a root unknown to the system store; trust is decided by the
            // thumbprint check on the chain's last element below.
            ch.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            // Revocation is not consulted for chains built on folder roots.
            ch.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            foreach(X509Certificate2 c in certs)
                if(c.SubjectName.RawData.AsSpan().SequenceEqual(c.IssuerName.RawData))
                    { trusted.Add(c); ch.ChainPolicy.ExtraStore.Add(c); }      // самоподписанный корень
                else
                    ch.ChainPolicy.ExtraStore.Add(c);
            // Certificates from the platform-built chain, including intermediates sent by the
            // server, are offered as building material.
            if(chain != null)
                foreach(X509ChainElement el in chain.ChainElements)
                    ch.ChainPolicy.ExtraStore.Add(el.Certificate);
            using var cert = new X509Certificate2(certificate);
            // Example: server certificate, intermediate, then a self-signed root from the folder:
            // Build succeeds, the last element is that root and it is in trusted, so the result is
            // true. A chain ending at a root that is not in the folder returns false.
            return ch.Build(cert) && trusted.Find(X509FindType.FindByThumbprint,
                ch.ChainElements[ch.ChainElements.Count - 1].Certificate.Thumbprint, false).Count > 0;
        }
        catch(Exception ex)
        {
            // Any exception during chain building rejects the certificate.
            Log.Error("Проверка сертификата", ex);
            return false;
        }
    }
}
