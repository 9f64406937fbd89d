/*
 * Holds root certificates embedded as base64 DER, each paired with a declared SHA-256 fingerprint,
 * and turns them into X509Certificate2 objects on demand. Load walks the table in order, then
 * decodes and hashes each entry, keeping only those whose hash matches. Mismatches and decode
 * failures are logged under the "rootca" tag and dropped rather than thrown. FindBySubject runs a
 * fresh Load on every call and picks a certificate by subject, so nothing is cached between calls
 * and each call creates new certificate objects.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CyreLor.Core.Certificates;

/// <param name="Name">Tên thường hiển thị (khớp "Subject CN" của root).</param>
/// <param name="Sha256">Dấu vân tay SHA-256 dạng hex, không dấu cách.</param>
/// <param name="Url">Nguồn phát hành chính thức — chỉ để đối chiếu.</param>
/// <param name="DerBase64">Certificate DER base64, nhúng sẵn.</param>
public sealed record BundledRoot(string Name, string Sha256, string Url, string DerBase64);

/// <summary>
/// Các root certificate nhúng thẳng trong agent. Load() chỉ trả về những entry có SHA-256 của
/// dữ liệu DER khớp với dấu vân tay khai báo; entry sai hoặc không đọc được sẽ bị bỏ qua và ghi log.
/// </summary>
public static class BundledRoots
{
    /// <summary>
    /// Entries are read in array order. Name is used only in log messages, and this class never
    /// reads Url. A new entry needs its Sha256 computed over exactly the DER bytes its base64
    /// decodes to, or Load will skip it.
    /// </summary>
    public static readonly BundledRoot[] All =
    [
        new("GlobalSign Root CA (R1)",
            "EBD41040E4BB3EC742C9E381D31EF2A41A48B6685C96E7CEF3C1DF6CD4331C99",
            "https://secure.globalsign.com/cacert/root-r1.crt",
            "MIIDdTCCAl2gAwIBAgILBAAAAAABFUtaw5QwDQYJKoZIhvcNAQEFBQAwVzELMAkGA1UEBhMCQkUxGTAXBgNVBAoTEEdsb2JhbFNpZ24gbnYtc2ExEDAOBgNVBAsTB1Jvb3QgQ0ExGzAZBgNVBAMTEkdsb2JhbFNpZ24gUm9vdCBDQTAeFw05ODA5MDExMjAwMDBaFw0yODAxMjgxMjAwMDBaMFcxCzAJBgNVBAYTAkJFMRkwFwYDVQQKExBHbG9iYWxTaWduIG52LXNhMRAwDgYDVQQLEwdSb290IENBMRswGQYDVQQDExJHbG9iYWxTaWduIFJvb3QgQ0EwggEiMA0GCSqGSIb3DQEBAQUAA4IBDwAwggEKAoIBAQDaDuaZjc6j40+Kfvvxi4Mla+pIH/EqsLmVEQS98GPR4mdmzxzdzxtIK+6NiY6arymAZavpxy0Sy6scTHAHoT0KMM0VjU/43dSMUBUc71DuxC73/OlS8pF94G3VNTCOXkNz8kHp1Wrjsok6Vjk4bwY8iGlbKk3Fp1S4bInMm/k8yuX9ifUSPJJ4ltbcdG6TRGHRjcdGsnUOhugZitVtbNV4FpWi6cgKOOvyJBNPc1STE4U6G7weNLWLBYy5d4ux2x8gkasJU26Qzns3dLlwR5EiUWMWea6xrkEmCMgZK9FGqkjWZCrXgzT/LCrBbBlDSgeF59N89iFo7+ryUp9/k5DPAgMBAAGjQjBAMA4GA1UdDwEB/wQEAwIBBjAPBgNVHRMBAf8EBTADAQH/MB0GA1UdDgQWBBRge2YaRQ2XyolQL30EzTSo//z9SzANBgkqhkiG9w0BAQUFAAOCAQEA1nPnfE920I2/7LqivjTFKDK1fPxsnCwrvQmeU79rXqoRSLblCKOzyj1hTdNGCbM+w6DjY1Ub8rrvrTnhQ7k4o+YviiY776BQVvnGCv04zcQLcFGUl5gE38NflNUVyRRBnMRddWQVDf9VMOyGj/8N7yy5Y0b2qvzfvGn9LhJIZJrglfCm7ymPAbEVtQwdpf5pLGkkeB6zpxxxYu7KyJesF12KwvhHhm4qxFYxldBniYUr+WymXUadDKqC5JlR3XC321Y9YeRq4VzW9v493kHMB65jUr9TU/Qr6cf9tveCX4XSQRjbgbMEHMUfpIBvFSDJ3gyICh3WZlXi/EjJKSZp4A=="),
        new("GlobalSign Root CA - R3",
            "CBB522D7B7F127AD6A0113865BDF1CD4102E7D0759AF635A7CF4720DC963C53B",
            "https://secure.globalsign.com/cacert/root-r3.crt",
            "MIIDXzCCAkegAwIBAgILBAAAAAABIVhTCKIwDQYJKoZIhvcNAQELBQAwTDEgMB4GA1UECxMXR2xvYmFsU2lnbiBSb290IENBIC0gUjMxEzARBgNVBAoTCkdsb2JhbFNpZ24xEzARBgNVBAMTCkdsb2JhbFNpZ24wHhcNMDkwMzE4MTAwMDAwWhcNMjkwMzE4MTAwMDAwWjBMMSAwHgYDVQQLExdHbG9iYWxTaWduIFJvb3QgQ0EgLSBSMzETMBEGA1UEChMKR2xvYmFsU2lnbjETMBEGA1UEAxMKR2xvYmFsU2lnbjCCASIwDQYJKoZIhvcNAQEBBQADggEPADCCAQoCggEBAMwldpB5BngiFvXAg7aEyiie/QV2EcWtiHL8RgJDx7KKnQRfJMsuS+FggkbhUqsMgUdwbN1k0ev1LKMPgj0MK66X17YUhhB5uzsTgHeMCOFJ0mpiLx9e+pZo34knlTifBtc+ycsmWQ1z3rDI6SYOgxXG71uL0gRgykmmKPZpO/bLyCiR5Z2KYVc3rHQU3HTgOu5yLy6c+9C7v/U9AOEGM+iCK65TpjoWc4zdQQ4gOsC0p6Hpsk+QLjJg6VfLuQSSaGjlOCZgdbKfd/+RFO+uIEn8rUAVSNECMWEZXriX7613t2Saer9fwRPvm2L7DWzgVGkWqQPabumDk3F2xmmFghcCAwEAAaNCMEAwDgYDVR0PAQH/BAQDAgEGMA8GA1UdEwEB/wQFMAMBAf8wHQYDVR0OBBYEFI/wS3+oLkUkrk1Q+mOai97i3Ru8MA0GCSqGSIb3DQEBCwUAA4IBAQBLQNvAUKr+yAzv95ZURUm7lgAJQayzE4aGKAczymvmdLm6AC2upArT9fHxD4q/c2dKg8dEe3jgr25sbwMpjjM5RcOO5LlXbKr8EpbsU8Yt5CRsuZRj+9xTaGdWPoO4zzUhw8lo/s7awlOqzJCK6fBdRoyV3XpYKBovHd7NADdBj+1EbddTKJd+82cEHhXXipa0095MJ6RMG3NzdvQXmcIfeg7jLQitChws/zyrVQ4PkX4268NXSb7hLi18YIvDQVETI53O9zJrlAGomecsMx86OyXShkDOOyyGeMlhLxS67ttVb9+E7gUJTb0o2HLO02JQZR7rkpeDMdmztcpHWD9f"),
        new("GlobalSign Root R46",
            "4FA3126D8D3A11D1C4855A4F807CBAD6CF919D3A5A88B03BEA2C6372D93C40C9",
            "https://secure.globalsign.com/cacert/rootr46.crt",
            "MIIFWjCCA0KgAwIBAgISEdK7udcjGJ5AXwqdLdDfJWfRMA0GCSqGSIb3DQEBDAUAMEYxCzAJBgNVBAYTAkJFMRkwFwYDVQQKExBHbG9iYWxTaWduIG52LXNhMRwwGgYDVQQDExNHbG9iYWxTaWduIFJvb3QgUjQ2MB4XDTE5MDMyMDAwMDAwMFoXDTQ2MDMyMDAwMDAwMFowRjELMAkGA1UEBhMCQkUxGTAXBgNVBAoTEEdsb2JhbFNpZ24gbnYtc2ExHDAaBgNVBAMTE0dsb2JhbFNpZ24gUm9vdCBSNDYwggIiMA0GCSqGSIb3DQEBAQUAA4ICDwAwggIKAoICAQCsrHQy6LNl5brtQyYdpokNRbopiLKkHWPd08EsCVeJOaFV6Wc0dwxu5FUdUiXSE2te4R2pt32JMl8Nnp8semNgQB+msLZ4j5lUlghYruQGvGIFAha/r6gjA7aUD7xubMLL1aa7DOn2wQL7Id5m3RerdELv8HQvJfTqa1VbkNud316HCkD7rRlr+/fKYIje2sGP1q7Vf9Q8g+7XFkyDRTNrJ9CG0Bwta/OrffGFqfUo0q3v84RLHIf8E6M6cqJaESvWJ3En7YEtbWaBkoe0G1h6zD8K+kZPTXhc+CtI4wSEy132tGqzZfxCnlEmIyDLPRT5ge1lFgBPGmSXZgjPjHvjK8Cd+RTyG/FWaha/LIWFzXg4mutCagI0GIMXTpRW+LaCtfOW3T3zvn8gdz57GSNrLNRyc0NXfeD412lPFzYE+cCQYDdF3uYM2HSNrpyibXRdQr4G9dlkbgIQrImwTDsHTUB+JMWKmIJ5jqSngiCNI/onccnfxkF0oE32kRbcRoxfKWMxWXEM2G/CtjJ9++ZdU6Z+Ffy7dXxd7Pj2Fxzsx2sZy/N78CsHpdlseVR2bJ0cpm4O6XkMqCNqo98bMDGfsVR7/mrLZqrcZdCinkqaByFrgY/bxFn63iLABJzjqls2k+g9vXqhnQt2sQvHnf3PmKgGwvgqo6GDoLclcqUC4wIDAQABo0IwQDAOBgNVHQ8BAf8EBAMCAYYwDwYDVR0TAQH/BAUwAwEB/zAdBgNVHQ4EFgQUA1yrc4GHqMywptWU4jaWSf8FmSwwDQYJKoZIhvcNAQEMBQADggIBAHx47PYCLLtbfpIrXTncvtgdokIzTfnvpCo7RGkerNlFo048p9gkUbJUHJNOxO97k4VgJuoJSOD1u8fpaNK7ajFxzHmuEajwmf3lH7wvqMxX63bEIaZHU1VNaL8FpO7XJqti2kM3S+LGteWygxk6x9PbTZ4IevPuzz5i+6zoYMzRx6Fcg0XERczzF2sUyQQCPtIkpnnpHs6i58FZFZ8d4kuaPp92CC1r2LpXFNqD6v6MVenQTqnMdzGxRBF6XLE+0xRFFRhiJBPSy03OXIPBNvIQtQ6IbbjhVp+J3pZmOUdkLG5NrmJ7v2B0GbhWrJKsFjLtrWhV/pi60zTe9Mlhww6G9kuEYO4Ne7UyWHmRVSyBQ7N0H3qqJZ4d16GLuc1CLgSkZoNNiTW2bKg2SnkheCLQQrzRQDGQob4Ez8pn7fXwgNNgyYMqIgXQBztSvwyeqiv5u+YfjyW6hY0XHgL+XVAEV8/+LbzvXMAaq7afJMbfc2hIkCwU9D9SGuTSyxTDYWnP4vkYxboznxSjBF25cfe1lNj2M8FawTSLfJvdkzrnE6JwYZ+vj+vYxXX4M2bUdGc6N3ec592kD3ZDZopD8p/7DEJ4Y9HiD2971KE9dJeFt0g5QdYg/NA6s/rob8SKunE3vouXsXgxT7PntgMTzlSdriVZzH81Xwj3QEUxeCp6"),
    ];

    /// <summary>
    /// Returns a new list on each call, possibly empty, with certificates in the same relative
    /// order as All. Every returned X509Certificate2 is a fresh instance owned by the caller.
    /// </summary>
    public static List<(BundledRoot Root, X509Certificate2 Cert)> Load()
    {
        var loaded = new List<(BundledRoot, X509Certificate2)>();
        foreach (var root in All)
        {
            try
            {
                var der = Convert.FromBase64String(root.DerBase64);
                // SHA256.HashData yields 32 bytes, which Convert.ToHexString renders as 64
                // uppercase hex characters. The case-insensitive compare lets a lowercase declared
                // fingerprint match too, but any spaces or colons in Sha256 make the strings
                // differ and the entry is rejected.
                if (!string.Equals(Convert.ToHexString(SHA256.HashData(der)), root.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    AppLog.Warn($"Root nhúng sẵn {root.Name} sai SHA-256 — bỏ qua.", "rootca");
                    // A mismatched entry is skipped before any certificate object is created for
                    // it.
                    continue;
                }
                // The certificate is built from the same bytes that were hashed, so each returned
                // certificate is exactly the data that passed the fingerprint check.
                loaded.Add((root, new X509Certificate2(der)));
            }
            catch (Exception ex)
            {
                // Catches a malformed base64 string from FromBase64String or DER that the
                // certificate constructor cannot parse. The loop then moves on to the next entry,
                // so one bad entry never stops the others from loading.
                AppLog.Warn($"Không nạp được root nhúng sẵn {root.Name}: {ex.Message}", "rootca");
            }
        }
        return loaded;
    }

    /// <summary>Trả về certificate nhúng sẵn có Subject khớp (so sánh không phân biệt hoa thường),
    /// hoặc null. Caller chịu trách nhiệm Dispose kết quả.</summary>
    public static X509Certificate2? FindBySubject(string subject)
    {
        // Each call rebuilds and re-verifies the full list through Load, so repeated lookups redo
        // the decoding and hashing every time.
        foreach (var (root, cert) in Load())
        {
            // Compares the full distinguished-name string from cert.Subject, not BundledRoot.Name,
            // so the caller must pass the whole subject as X509Certificate2 formats it. Only
            // letter case is ignored, not spacing or the order of components, and the first match
            // in All order is returned.
            if (string.Equals(cert.Subject, subject, StringComparison.OrdinalIgnoreCase))
                return cert;
        }
        // Also reached when every entry failed verification and Load returned an empty list.
        return null;
    }
}
