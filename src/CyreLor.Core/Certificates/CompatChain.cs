using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace CyreLor.Core.Certificates;

/// Chuỗi tương thích thiết bị cũ: lá ← gốc 2022 ← ký chéo do "AAA Certificate Services" cấp.
/// Agent tin AAA vào kho gốc, thêm bản ký chéo vào kho trung gian và chặn gốc 2022 tự ký,
/// để chuỗi kết thúc ở AAA. Gỡ: trả lại các kho và cấu hình tự cập nhật gốc như trước.
public static class CompatChain
{
    /// <summary>
    /// State survives restarts in this file. Apply, Rollback and PeriodicAsync all re-read it, so
    /// anything changed in memory is lost unless SaveState is called.
    /// </summary>
    public static string StateFile { get; set; } =
        System.IO.Path.Combine(AppPaths.RootDir, "compat-chain.json");

    public const string AaaCn = "AAA Certificate Services";
    /// <summary>
    /// Compared against X509Certificate2.Thumbprint and store thumbprint lookups, which are SHA-1.
    /// The SHA-256 below is only used to check the embedded DER when it is loaded.
    /// </summary>
    public const string AaaSha1 = "D1EB23A46D17D68FD92564C2F1F1601764D8E349";
    public const string AaaSha256 = "D7A7A0FB5D7E2731D771E9484EBCDEF71D5F0C3E0A2948782BC83EE0EA699EF4";

    /// Hết hạn 31/12/2028 — sau đó Agent TỰ hoàn tác, vì tin AAA không còn hợp lệ.
    public static readonly DateTime CrossExpiry = new(2028, 12, 31, 23, 59, 59, DateTimeKind.Utc);
    /// Cảnh báo từ mốc này (≈3 tháng trước khi hết).
    public static readonly DateTime WarnFrom = new(2028, 10, 1, 0, 0, 0, DateTimeKind.Utc);

    /// Cặp gốc + ký chéo phải cùng bộ (RSA với RSA, ECC với ECC).
    public static readonly CompatSet[] Sets =
    {
        new("SSL.com RSA",
            RootCn: "SSL.com TLS RSA Root CA 2022", RootSha1: "EC2C834072AF269510FF0EF203EE3170F6789DCA",
            RootSha256: "8FAF7D2E2CB4709BB8E0B33666BF75A5DD45B5DE480F8EA8D4BFE6BEBC17F2ED",
            RootDer: "MIIFiTCCA3GgAwIBAgIQb77arXO9CEDii02+1PdbkTANBgkqhkiG9w0BAQsFADBOMQswCQYDVQQGEwJVUzEYMBYGA1UECgwPU1NMIENvcnBvcmF0aW9uMSUwIwYDVQQDDBxTU0wuY29tIFRMUyBSU0EgUm9vdCBDQSAyMDIyMB4XDTIyMDgyNTE2MzQyMloXDTQ2MDgxOTE2MzQyMVowTjELMAkGA1UEBhMCVVMxGDAWBgNVBAoMD1NTTCBDb3Jwb3JhdGlvbjElMCMGA1UEAwwcU1NMLmNvbSBUTFMgUlNBIFJvb3QgQ0EgMjAyMjCCAiIwDQYJKoZIhvcNAQEBBQADggIPADCCAgoCggIBANCkCXJPQIgSYT41I57u9nTPL3tYPc48DRAokC+X94xI2KDYJbFMsBFMF3NQ0CJKY7uB0ylu1bUJPiYYf7ISf5OYt6/wNr/y7hienDtSxUcZXXTzZGbVXcdotL8bHAajvI9AI7YexoS9UcQbOcGV0insS657Lb85/bRi3pZ7QcacoOAGcvvwB5cJOYF0r/c0WRFXCsJbwST0MXMwgsadugL3PnxEX4MN8/HdIGkWCVDi1FW24IBydm5MR7d1VVm0U3TZlMZBrViKMWYPHqIbKUBOL9975hYsLfy/7PO0+r4Y9ptJ1O4Fbtk085zx7AGL0SDGD6C1vBdOSHtRwvzpXGk3R2azaPgVKPC506QVzFpPulJwoxJF3ca6TvvC0PeoUidtbnm1jPx7jMEWTO6Af77wdr5BUxIzrlo4QqvXDz5BjXYHMtWrifZOZ9mxQnUjbvPNQrL8VfVThxc7wDNY8VLS+YCk8OjwO4s4zKTGkH8PnP2L0aPP2oOnaclQNtVcBdIKQXTbYxE3waWglksejBYSd66UNHsef8JmAOSqg+qKkK3ONkRN0VHpvB/zagX9wHQfJRlAUW7qglFA35u5CCoGAtUjHBPW6dvbxrB6y3snm/vg1UYk7RBLY0ulBY+6uB0rpvqR4pJSvezrZ5dtmi2fgTIFZzL7SAg/2SW4BCUvAgMBAAGjYzBhMA8GA1UdEwEB/wQFMAMBAf8wHwYDVR0jBBgwFoAU+y437uOEeicuzRk1sTN8/9REQrkwHQYDVR0OBBYEFPsuN+7jhHonLs0ZNbEzfP/UREK5MA4GA1UdDwEB/wQEAwIBhjANBgkqhkiG9w0BAQsFAAOCAgEAjYlthEUY8U+zoO9opMAdrDC8Z2awms22qyIZZtM7QbUQnRC6cm4pJCAcAZli05bg4vsMQtfhWsSWTVTNj8pDU/0quOr4ZcoBwq1gaAafORpR2eCNJvkLTqVTJXojpBzOCBvfR4iyrT7gJ4eLSYwfqUdYe5byiB0YrrPRpgqU+tvT5TgKa3kSM/tKWTcWQA673vWJDPFs0/dRa1419dvAJuoSc06pkZCmF8NsLzjUo3KUQyxi4U5cMj29TH0ZR6LDSeeWP4+a0zvkEdiLA9z2tmBVGKaBUfPhqBVq6+AL8BQx1rmMRTqoENjwuSfr98t67wVylrXEj5ZzxOhWc5y8aVFjvO9nHEMaX3cZHxj4HCUp+UmZKbaSPaKDN7EgkaibMOlqbLQjk2UEqxHzDh1TJElTHaE/nUiSEeJ9DU/1172iWD54nR4fK/4huxoTtrEoZP2wAgDHbICivRZQIA9ygV/MlP+7mea6kMvq+cYMwq7FGc4zoWtcu358NFcXrfA/rs3qr5nsLFR+jM4uElZI7xc7P0peYNLcdDa8pUNjyw9bowJWCZ4kLOGGgYz+qxcs+sjiMho6/4UIyYOf8kpIEFR3N+2ivEC+5BB09+Rbu7nzifmPQdjH5FCQNYA+HLhNkNPU98OwoX6EyneSMSy4kLGCenROmxMmtNVQZlR4rmA=",
            CrossSha1: "8EF89DF561FD5E2ABF4E4476546941977DC4CDFE",
            CrossSha256: "D6DF0026E5939EF08BEDAC8C5838F1F0A6EFA7CAD5F6B8BB80AEB255DA96EBB3",
            CrossDer: "MIIF7TCCBNWgAwIBAgIRAP+ygvcoMZtiuvS4Tw3+kzkwDQYJKoZIhvcNAQELBQAwezELMAkGA1UEBhMCR0IxGzAZBgNVBAgMEkdyZWF0ZXIgTWFuY2hlc3RlcjEQMA4GA1UEBwwHU2FsZm9yZDEaMBgGA1UECgwRQ29tb2RvIENBIExpbWl0ZWQxITAfBgNVBAMMGEFBQSBDZXJ0aWZpY2F0ZSBTZXJ2aWNlczAeFw0yNTA4MDEwMDAwMDBaFw0yODEyMzEyMzU5NTlaME4xCzAJBgNVBAYTAlVTMRgwFgYDVQQKDA9TU0wgQ29ycG9yYXRpb24xJTAjBgNVBAMMHFNTTC5jb20gVExTIFJTQSBSb290IENBIDIwMjIwggIiMA0GCSqGSIb3DQEBAQUAA4ICDwAwggIKAoICAQDQpAlyT0CIEmE+NSOe7vZ0zy97WD3OPA0QKJAvl/eMSNig2CWxTLARTBdzUNAiSmO7gdMpbtW1CT4mGH+yEn+TmLev8Da/8u4Ynpw7UsVHGV1082Rm1V3HaLS/GxwGo7yPQCO2HsaEvVHEGznBldIp7Euuey2/Of20Yt6We0HGnKDgBnL78AeXCTmBdK/3NFkRVwrCW8Ek9DFzMILGnboC9z58RF+DDfPx3SBpFglQ4tRVtuCAcnZuTEe3dVVZtFN02ZTGQa1YijFmDx6iGylATi/fe+YWLC38v+zztPq+GPabSdTuBW7ZNPOc8ewBi9Egxg+gtbwXTkh7UcL86VxpN0dms2j4FSjwudOkFcxaT7pScKMSRd3Guk77wtD3qFInbW55tYz8e4zBFkzugH++8Ha+QVMSM65aOEKr1w8+QY12BzLVq4n2TmfZsUJ1I27zzUKy/FX1U4cXO8AzWPFS0vmApPDo8DuLOMykxpB/D5z9i9Gjz9qDp2nJUDbVXAXSCkF022MRN8GloJZLHowWEneulDR7Hn/CZgDkqoPqipCtzjZETdFR6bwf82oF/cB0HyUZQFFu6oJRQN+buQgqBgLVIxwT1unb28awest7J5v74NVGJO0QS2NLpQWPurgdK6b6keKSUr3s62eXbZotn4EyBWcy+0gIP9kluAQlLwIDAQABo4IBlzCCAZMwHwYDVR0jBBgwFoAUoBEKIz6W8Qfs4q8p74Klf9AwpLQwHQYDVR0OBBYEFPsuN+7jhHonLs0ZNbEzfP/UREK5MA4GA1UdDwEB/wQEAwIBhjASBgNVHRMBAf8ECDAGAQH/AgECMB0GA1UdJQQWMBQGCCsGAQUFBwMBBggrBgEFBQcDAjCBkgYDVR0gBIGKMIGHMAcGBWeBDAEBMAgGBmeBDAECATAIBgZngQwBAgIwCAYGZ4EMAQIDMA4GDCsGAQQBgqkwAQMBATAOBgwrBgEEAYKpMAEDAQIwDgYMKwYBBAGCqTABAwEDMA4GDCsGAQQBgqkwAQMBBDAOBgwrBgEEAYKpMAEDAQUwDgYMKwYBBAGCqTABAwEGMEMGA1UdHwQ8MDowOKA2oDSGMmh0dHA6Ly9jcmwuY29tb2RvY2EuY29tL0FBQUNlcnRpZmljYXRlU2VydmljZXMuY3JsMDQGCCsGAQUFBwEBBCgwJjAkBggrBgEFBQcwAYYYaHR0cDovL29jc3AuY29tb2RvY2EuY29tMA0GCSqGSIb3DQEBCwUAA4IBAQB6GuqiV0P/BPtHYkhy1lSqbHGhAzwVtRPpcFqPQjYVw9wvwBxex/7dzzsCLHIIH+TGv3JpmTtUSNTKhm1EXRR9Uc9h8l6OALhNK70oVEzwOLRfAdLc0oaczE8/aVWxxGWUF9i4TXrklD7psIlUUX0x/AbcuJGOjTgZWw4iHAMMfLuw20YqGNXZAL8hiQnDXI5WtaIAw8rGkLiaFBOhdwPHl+1CdLGxXVzafaXFI3BSSXKXq2AgdbjVmkM6yj2cihLBlLGBDtkXdZ4bRMYxUMQTX5057SzRk8NxIurm+4W6ZrI4zH+N6ocqOwihhYe05n/JEcim7g6wZjA1KHFv2ajA"),
        new("SSL.com ECC",
            RootCn: "SSL.com TLS ECC Root CA 2022", RootSha1: "9F5FD91A546DF50C71F0EE7ABD1749988473E239",
            RootSha256: "C32FFD9F46F936D16C3673990959434B9AD60AAFBB9E7CF33654F144CC1BA143",
            RootDer: "MIICOjCCAcCgAwIBAgIQFAP1q/s3ixdAW+JDsqXRxDAKBggqhkjOPQQDAzBOMQswCQYDVQQGEwJVUzEYMBYGA1UECgwPU1NMIENvcnBvcmF0aW9uMSUwIwYDVQQDDBxTU0wuY29tIFRMUyBFQ0MgUm9vdCBDQSAyMDIyMB4XDTIyMDgyNTE2MzM0OFoXDTQ2MDgxOTE2MzM0N1owTjELMAkGA1UEBhMCVVMxGDAWBgNVBAoMD1NTTCBDb3Jwb3JhdGlvbjElMCMGA1UEAwwcU1NMLmNvbSBUTFMgRUNDIFJvb3QgQ0EgMjAyMjB2MBAGByqGSM49AgEGBSuBBAAiA2IABEUpNXP6wrgjzhR9qLFNoFs27iosU8NgCTWyJGYmacCzldZdkkAZDsalE3D07xJRKF3nzL35PIXBz5SQySvOkkJYWWf9lCcQZIxPBLFNSeR7T5v15wj4A4j3p8OSSxlUgaNjMGEwDwYDVR0TAQH/BAUwAwEB/zAfBgNVHSMEGDAWgBSJjy+j6CugFFR781a4Jl9nOAuc0DAdBgNVHQ4EFgQUiY8vo+groBRUe/NWuCZfZzgLnNAwDgYDVR0PAQH/BAQDAgGGMAoGCCqGSM49BAMDA2gAMGUCMFXjIlbp15IkWE8elDIPDAI2wv2sdDJO4fscgIijzPvX6yv/N33w7deedWo1dlJF4AIxAMeNb0Igj762TVntd00pxCAgRWSGOlDGxK0tk/UYfXLtqc/ErFc2KAhl3zx5Zn6g6g==",
            CrossSha1: "5C85D201CA68B39FCCD24A8927359EF295AF83DC",
            CrossSha256: "BA06D3D3E348FCE7478CC84B422D0E638E9E221EF1A0B53ADC14CC70E04B8AB8",
            CrossDer: "MIIEPjCCAyagAwIBAgIQFz3KYOqfjhAm2vzXKBDkjjANBgkqhkiG9w0BAQsFADB7MQswCQYDVQQGEwJHQjEbMBkGA1UECAwSR3JlYXRlciBNYW5jaGVzdGVyMRAwDgYDVQQHDAdTYWxmb3JkMRowGAYDVQQKDBFDb21vZG8gQ0EgTGltaXRlZDEhMB8GA1UEAwwYQUFBIENlcnRpZmljYXRlIFNlcnZpY2VzMB4XDTI1MDgwMTAwMDAwMFoXDTI4MTIzMTIzNTk1OVowTjELMAkGA1UEBhMCVVMxGDAWBgNVBAoMD1NTTCBDb3Jwb3JhdGlvbjElMCMGA1UEAwwcU1NMLmNvbSBUTFMgRUNDIFJvb3QgQ0EgMjAyMjB2MBAGByqGSM49AgEGBSuBBAAiA2IABEUpNXP6wrgjzhR9qLFNoFs27iosU8NgCTWyJGYmacCzldZdkkAZDsalE3D07xJRKF3nzL35PIXBz5SQySvOkkJYWWf9lCcQZIxPBLFNSeR7T5v15wj4A4j3p8OSSxlUgaOCAZcwggGTMB8GA1UdIwQYMBaAFKARCiM+lvEH7OKvKe+CpX/QMKS0MB0GA1UdDgQWBBSJjy+j6CugFFR781a4Jl9nOAuc0DAOBgNVHQ8BAf8EBAMCAYYwEgYDVR0TAQH/BAgwBgEB/wIBAjAdBgNVHSUEFjAUBggrBgEFBQcDAQYIKwYBBQUHAwIwgZIGA1UdIASBijCBhzAHBgVngQwBATAIBgZngQwBAgEwCAYGZ4EMAQICMAgGBmeBDAECAzAOBgwrBgEEAYKpMAEDAQEwDgYMKwYBBAGCqTABAwECMA4GDCsGAQQBgqkwAQMBAzAOBgwrBgEEAYKpMAEDAQQwDgYMKwYBBAGCqTABAwEFMA4GDCsGAQQBgqkwAQMBBjBDBgNVHR8EPDA6MDigNqA0hjJodHRwOi8vY3JsLmNvbW9kb2NhLmNvbS9BQUFDZXJ0aWZpY2F0ZVNlcnZpY2VzLmNybDA0BggrBgEFBQcBAQQoMCYwJAYIKwYBBQUHMAGGGGh0dHA6Ly9vY3NwLmNvbW9kb2NhLmNvbTANBgkqhkiG9w0BAQsFAAOCAQEAQ+Vw+0vuJDzwOCiGy95GwysrnGBYAFdba+jQTkXYvkJWGtID1xfyUhKf8tZupwURpkOoVB+9ZvsR15BZ8OSZrRw8Uh32Qz6bYale3PZ80izAhlAwSWR0PD7MQxMUxY9b2GsCvSb8z1XgJxfMoZSRRCTVgWDhua7WB2MBdtN+A88zoXdY/PhVnox0NZbMxXdCSWc2yojUEO3AwcGEcTL9+I1w6A89onNQ0SKfGXs/Xz6UajT8m0gH1BtdUUbur3aB3+n0zJ/U7u35DKiGv5mmNG81ldZrWjBTJ1T9fxVIWmmbTVzZvygNMtUumSs5DelljhlJAidAsTc+5iCBJmqRFg==")
    };

    /// AAA nhúng cứng (không đọc từ máy), kiểm SHA-256 khi nạp.
    private const string AaaDer =
        "MIIEMjCCAxqgAwIBAgIBATANBgkqhkiG9w0BAQUFADB7MQswCQYDVQQGEwJHQjEbMBkGA1UECAwSR3JlYXRlciBNYW5jaGVzdGVyMRAwDgYDVQQHDAdTYWxmb3JkMRowGAYDVQQKDBFDb21vZG8gQ0EgTGltaXRlZDEhMB8GA1UEAwwYQUFBIENlcnRpZmljYXRlIFNlcnZpY2VzMB4XDTA0MDEwMTAwMDAwMFoXDTI4MTIzMTIzNTk1OVowezELMAkGA1UEBhMCR0IxGzAZBgNVBAgMEkdyZWF0ZXIgTWFuY2hlc3RlcjEQMA4GA1UEBwwHU2FsZm9yZDEaMBgGA1UECgwRQ29tb2RvIENBIExpbWl0ZWQxITAfBgNVBAMMGEFBQSBDZXJ0aWZpY2F0ZSBTZXJ2aWNlczCCASIwDQYJKoZIhvcNAQEBBQADggEPADCCAQoCggEBAL5AnfRu4ep2hxxNRUSOvkbIgwadwSr+GB+O5AL686tdUIoWMQuaBtDFcCLNSS1UY8y2bmhGC1Pqy0wkwLxyTurxFa70VJoSCsN6sjNg4tqJVfMiWPPe3M/vg4aijJRPn2jymJBGhCfHdr/jzDUsi14HZGWCwEiwqJH5YZ92IFCokcdmtet4YgNW8IoaE+oxox6gmf049vYnMlhvB/VruPsUK6+3qszWY19zjNoFmag4qMsXeDZRrOme9Hg6jc8P2ULimAyrL58OAd7vn5lJ8S3frHRNG5i1R8XlKdH5kBjHYpy+g8cmez6KJcfA3Z3mNWgQIJ2P2N7Sw4ScDV7oL8kCAwEAAaOBwDCBvTAdBgNVHQ4EFgQUoBEKIz6W8Qfs4q8p74Klf9AwpLQwDgYDVR0PAQH/BAQDAgEGMA8GA1UdEwEB/wQFMAMBAf8wewYDVR0fBHQwcjA4oDagNIYyaHR0cDovL2NybC5jb21vZG9jYS5jb20vQUFBQ2VydGlmaWNhdGVTZXJ2aWNlcy5jcmwwNqA0oDKGMGh0dHA6Ly9jcmwuY29tb2RvLm5ldC9BQUFDZXJ0aWZpY2F0ZVNlcnZpY2VzLmNybDANBgkqhkiG9w0BAQUFAAOCAQEACFb8AvCb6P+k+tZ7xkSAzk/ExfYAWMymtrwUSWgEdujm7l3sAg9g1o1QGE8mTgHj5rCl7r+8dFRBv/38ErjHT1r0iWAFf2C3BUrz9vHCv8S5dIa2LX1rzNLzRt0vxuBqw8M0Ayx9lt1awg6nCpnBBYurDC/zXDrPbDdVCYfeU0BsWO/8tqtlbgT2G9w84FoVxp7Z8VlIMCFlA2zs6SFz7JsDoeA3raAVGI/6ugLOpyypEBMs1OUIJqsil2D4kF501KKaU73yqWjgom7C12yxow+ev+to51byrvLjKzg6CYG1a4XXvi3tPxq3smPi9WIsgtRqAEFQ8TmDn5XpNpaYbg==";

    /// <summary>
    /// Machine-wide policy value under HKLM. This code treats 1 as "root auto update disabled", and
    /// a missing value is kept distinct from 0.
    /// </summary>
    const string PolicyKey = @"SOFTWARE\Policies\Microsoft\SystemCertificates\AuthRoot";
    const string PolicyValue = "DisableRootAutoUpdate";

    /// Nạp cert nhúng và kiểm SHA-256 — sai thì dừng.
    public static X509Certificate2 LoadChecked(string derBase64, string sha256, string label)
    {
        // Decoding throws FormatException on bad base64. The hash is taken over the raw DER before
        // parsing, so an altered constant is rejected before X509Certificate2 ever sees it.
        // ToHexString returns uppercase, hence the case-insensitive compare.
        var raw = Convert.FromBase64String(derBase64);
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(raw)), sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Dữ liệu nhúng {label} sai SHA-256 — dừng.");
        return new X509Certificate2(raw);
    }

    /// <summary>
    /// Each call builds a new instance that the caller owns and must dispose, which is why every
    /// caller uses "using".
    /// </summary>
    public static X509Certificate2 Aaa() => LoadChecked(AaaDer, AaaSha256, AaaCn);
    public static X509Certificate2 Root(CompatSet s) => LoadChecked(s.RootDer, s.RootSha256, s.RootCn);
    public static X509Certificate2 Cross(CompatSet s) => LoadChecked(s.CrossDer, s.CrossSha256, s.RootCn + " ← AAA");

    /// Tự kiểm: cặp cứng vẫn đúng — gốc tự ký SHA-1 đúng, ký chéo do AAA ký và cùng khoá gốc, đúng hạn.
    public static List<string> SelfTest()
    {
        // An empty list means every check passed. Any exception, such as a SHA-256 mismatch on
        // load, adds its message and skips the remaining sets.
        var diag = new List<string>();
        try
        {
            using var aaa = Aaa();
            if (!aaa.Thumbprint.Equals(AaaSha1, StringComparison.OrdinalIgnoreCase))
                diag.Add("AAA sai SHA-1");
            // Subject == Issuer is a name comparison only. The signature check happens further
            // down through chain building.
            if (RootCaManager.Cn(aaa.Subject) != AaaCn || aaa.Subject != aaa.Issuer)
                diag.Add("AAA không phải gốc tự ký AAA");
            foreach (var s in Sets)
            {
                using var root = Root(s);
                using var cross = Cross(s);
                if (!root.Thumbprint.Equals(s.RootSha1, StringComparison.OrdinalIgnoreCase))
                    diag.Add($"{s.Name}: gốc sai SHA-1");
                if (!cross.Thumbprint.Equals(s.CrossSha1, StringComparison.OrdinalIgnoreCase))
                    diag.Add($"{s.Name}: ký chéo sai SHA-1");
                if (RootCaManager.Cn(root.Subject) != s.RootCn || root.Subject != root.Issuer)
                    diag.Add($"{s.Name}: gốc không tự ký đúng tên");
                if (cross.Subject != root.Subject)
                    diag.Add($"{s.Name}: ký chéo khác subject gốc");
                if (cross.Issuer != aaa.Subject)
                    diag.Add($"{s.Name}: ký chéo không do AAA cấp");
                // The cross certificate and the self-signed root must carry the same public key.
                // Otherwise signatures made by the root's key would not verify under the cross
                // certificate.
                if (!cross.GetPublicKey().AsSpan().SequenceEqual(root.GetPublicKey()))
                    diag.Add($"{s.Name}: ký chéo khác khoá công khai gốc");
                // One day of slack over CrossExpiry. Only a later NotAfter is flagged; an earlier
                // one passes this check.
                if (cross.NotAfter.ToUniversalTime() > CrossExpiry.AddDays(1))
                    diag.Add($"{s.Name}: hạn ký chéo khác 31/12/2028");
                // Chữ ký AAA trên bản ký chéo phải xác minh được — dựng chuỗi neo AAA,
                // không kiểm thu hồi, tại một thời điểm cố định trước khi hết hạn.
                var test = new X509Chain();
                try
                {
                    test.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    // CustomRootTrust anchors only on the embedded AAA, so the result does not
                    // depend on the machine's own Root store.
                    test.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                    test.ChainPolicy.CustomTrustStore.Add(aaa);
                    // A fixed time before CrossExpiry keeps the result independent of the current
                    // clock.
                    test.ChainPolicy.VerificationTime = new DateTime(2026, 11, 17);
                    // Build can succeed through another anchor. Requiring the last element to be
                    // AAA proves that the AAA signature is the one that verified.
                    if (!test.Build(cross) || test.ChainElements[test.ChainElements.Count - 1].Certificate.Thumbprint != aaa.Thumbprint)
                        diag.Add($"{s.Name}: chữ ký AAA trên bản ký chéo không hợp lệ ("
                                      + string.Join(", ", test.ChainStatus.Select(x => x.Status)) + ")");
                }
                finally { test.Dispose(); }
            }
        }
        catch (Exception ex) { diag.Add(ex.Message); }
        return diag;
    }

    // ---- trạng thái bền ----
    public static CompatChainState LoadState()
    {
        // Never throws. A missing file, unreadable JSON or a JSON "null" all yield a fresh default
        // state; read errors are only logged.
        try
        {
            if (File.Exists(StateFile))
                return System.Text.Json.JsonSerializer.Deserialize<CompatChainState>(File.ReadAllText(StateFile)) ?? new CompatChainState();
        }
        catch (Exception ex) { AppLog.Warn("Không đọc được compat-chain.json: " + ex.Message, "rootca"); }
        return new CompatChainState();
    }

    public static void SaveState(CompatChainState st)
    {
        var dir = Path.GetDirectoryName(StateFile);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Serialising to a temp file first means a failure while writing leaves the existing state
        // file untouched.
        var tmp = StateFile + ".tmp";
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(st, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        File.Copy(tmp, StateFile, true);
        File.Delete(tmp);
    }

    /// <summary>
    /// TickCount64 counts milliseconds since system start, and local time matches AppliedAt
    /// (DateTime.Now). For example, Now 10:00 with a tick count of 3_600_000 gives a boot time of
    /// 09:00.
    /// </summary>
    public static DateTime LastBoot =>
        DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// Bộ gốc/ký chéo mà chuỗi của lá đi qua: tìm gốc 2022 trong các bước, nếu không có
    /// thì xét bên cấp của bước cuối.
    public static CompatSet? Detect(X509Certificate2 leaf)
    {
        // The first match in Sets order wins. The second pass handles a chain that stops below the
        // 2022 root, by reading the issuer of its last step. No steps means null.
        var rep = RootCaManager.AnalyzeChain(leaf);
        foreach (var s in Sets)
            if (rep.Steps.Any(x => RootCaManager.Cn(x.Subject) == s.RootCn)) return s;
        if (rep.Steps.Count > 0)
            foreach (var s in Sets)
                if (RootCaManager.Cn(rep.Steps[^1].Issuer) == s.RootCn) return s;
        return null;
    }

    /// Chuỗi tin cậy và kết thúc ở AAA.
    public static bool EndsAtAaa(X509Certificate2 leaf)
    {
        // Both conditions are required: the chain is trusted and its top step is exactly the AAA
        // thumbprint, not just a certificate with the same name.
        var rep = RootCaManager.AnalyzeChain(leaf);
        return rep.Trusted && rep.Steps.Count > 0
            && rep.Steps[^1].Thumbprint.Equals(AaaSha1, StringComparison.OrdinalIgnoreCase);
    }

    // ---- áp/gỡ ----
    public static (bool Reboot, bool Applied, string Message) Apply(X509Certificate2 leaf,
        IEnumerable<string>? hosts = null, bool disableAutoUpdate = false)
    {
        // Applied=true is also returned when no compat chain is needed. Callers must not read it
        // as "stores were changed".
        if (DateTime.UtcNow > CrossExpiry)
            return (false, false, "Bản ký chéo AAA đã hết hạn (31/12/2028) — không áp chuỗi tương thích nữa.");
        var set = Detect(leaf);
        if (set is null) return (false, true, "Chuỗi không đi qua SSL.com Root CA 2022 — không cần chuỗi tương thích AAA.");

        var st = LoadState();
        // New hosts are merged without duplicates (ordinal match). The fast path below still saves
        // them.
        if (hosts != null) foreach (var h in hosts) if (!st.Hosts.Contains(h)) st.Hosts.Add(h);
        // The fast path needs the state flag, the live chain and both store entries. If Windows
        // removed any certificate, execution falls through and re-adds it.
        if (st.Applied && EndsAtAaa(leaf)
                       && InStore(StoreName.CertificateAuthority, set.CrossSha1)
                       && InStore(StoreName.Disallowed, set.RootSha1))
        {
            SaveState(st);
            return (false, true, $"Chuỗi tương thích ({set.Name}) đã áp từ trước — chuỗi kết thúc ở {AaaCn}.");
        }

        // Mỗi lần chạy tính LẠI xem mình đã làm gì (không kế thừa cờ cũ).
        var cur = new CompatChainState();
        var changedAutoUpdate = false;
        try
        {
            using var aaa = Aaa();
            using var root = Root(set);
            using var cross = Cross(set);
            if (disableAutoUpdate)
            {
                var prev = ReadAutoUpdate();
                // prev != 1 also covers a missing value (null).
                if (prev != 1)
                {
                   // The original value is captured only once across calls. changedAutoUpdate is
                   // set only by the call that captured it, so only that call restores it on
                   // failure.
                   if (!st.PrevAutoUpdateSaved) { st.PrevAutoUpdate = ReadAutoUpdate(); st.PrevAutoUpdateSaved = true; changedAutoUpdate = true; } // giữ giá trị GỐC, đừng ghi đè
                   WriteAutoUpdate(1);
                   RunGpupdate();
                }
            }
            // Each add is guarded by InStore, so pre-existing certificates are never recorded as
            // added by the Agent and are never removed later.
            if (!InStore(StoreName.Root, AaaSha1)) { AddTo(StoreName.Root, aaa); cur.AddedAaa = true; }
            if (!InStore(StoreName.CertificateAuthority, set.CrossSha1)) { AddTo(StoreName.CertificateAuthority, cross); cur.AddedCross.Add(set.CrossSha1); }
            if (!InStore(StoreName.Disallowed, set.RootSha1)) { AddTo(StoreName.Disallowed, root); cur.AddedDisallowed.Add(set.RootSha1); }
            // Verifies the effect after the stores change. If the chain still does not end at AAA,
            // everything this call added is reverted.
            if (!EndsAtAaa(leaf))
            {
                var rep = RootCaManager.AnalyzeChain(leaf);
                UndoStores(cur); // chuỗi chưa đổi — trả mọi thứ vừa thêm
                if (changedAutoUpdate) RestoreAutoUpdate(st);
                SaveState(st);
                return (false, false, $"Đã thử chuỗi tương thích ({set.Name}) nhưng chuỗi vẫn kết thúc ở \"{rep.RootName}\" — đã tự hoàn tác. {rep.Summary}");
            }
            st.Applied = true; st.AppliedAt = DateTime.Now;
            // These are union merges into the persisted state, so a later rollback covers
            // additions from every successful Apply.
            st.AddedAaa |= cur.AddedAaa;
            foreach (var h in cur.AddedCross) if (!st.AddedCross.Contains(h)) st.AddedCross.Add(h);
            foreach (var h in cur.AddedDisallowed) if (!st.AddedDisallowed.Contains(h)) st.AddedDisallowed.Add(h);
            // A reboot is requested only when something actually changed. The message states that
            // IIS keeps sending the old chain until the machine restarts.
            var needsReboot = changedAutoUpdate || cur.AddedAaa || cur.AddedCross.Count > 0 || cur.AddedDisallowed.Count > 0;
            st.PendingReboot |= needsReboot;
            SaveState(st);
            AppLog.Info($"Chuỗi tương thích {set.Name}: tắt auto root update, AAA {(cur.AddedAaa ? "đã thêm" : "có sẵn")}, ký chéo + chặn gốc 2022 tự ký. Chuỗi kết thúc ở AAA.", "rootca");
            return (needsReboot, true,
                needsReboot
                    ? $"Đã áp chuỗi tương thích thiết bị cũ ({set.Name}): chuỗi nay kết thúc ở {AaaCn}. " +
                      "CẦN KHỞI ĐỘNG LẠI MÁY CHỦ để IIS gửi chuỗi mới (iisreset KHÔNG đủ). Agent sẽ tự kiểm lại sau khi máy khởi động."
                    : $"Chuỗi tương thích ({set.Name}) đã đúng, kết thúc ở {AaaCn}.");
        }
        catch (Exception ex)
        {
            AppLog.Error("Áp chuỗi tương thích thất bại", ex, "rootca");
            // Best-effort undo. Its own errors are swallowed so the original exception message is
            // what gets returned.
            try { UndoStores(cur); if (changedAutoUpdate) RestoreAutoUpdate(st); SaveState(st); } catch { }
            return (false, false, "Áp chuỗi tương thích thất bại, đã hoàn tác: " + ex.Message);
        }
    }

    public static (bool Ok, string Message) Rollback()
    {
        var st = LoadState();
        // Nothing was applied or recorded, so Ok is returned without touching the stores or the
        // registry.
        if (!st.Applied && !st.PrevAutoUpdateSaved && st.AddedCross.Count == 0 && st.AddedDisallowed.Count == 0 && !st.AddedAaa)
            return (true, "Chưa áp chuỗi tương thích — không có gì để hoàn tác.");
        try
        {
            UndoStores(st);
            RestoreAutoUpdate(st);
            // Resetting to a fresh state also clears Hosts and any pending post-reboot check.
            SaveState(new CompatChainState());
            AppLog.Info("Đã hoàn tác chuỗi tương thích AAA.", "rootca");
            return (true, "Đã hoàn tác chuỗi tương thích (gỡ ký chéo, bỏ chặn gốc 2022, trả lại tự cập nhật gốc). " +
                          "CẦN KHỞI ĐỘNG LẠI MÁY CHỦ.");
        }
        catch (Exception ex) { AppLog.Error("Hoàn tác chuỗi tương thích thất bại", ex, "rootca"); return (false, ex.Message); }
    }

    /// Tắt hoặc trả lại tự cập nhật gốc của Windows (chỉ khi chuỗi tương thích đã áp).
    public static string SetDisableAutoUpdate(bool on)
    {
        // An empty string means nothing was changed. Only works after Apply has succeeded.
        var st = LoadState();
        if (!st.Applied) return "";
        if (on)
        {
            // Registry writes and gpupdate only run when the value is not already 1.
            if (ReadAutoUpdate() != 1)
            {
                if (!st.PrevAutoUpdateSaved) { st.PrevAutoUpdate = ReadAutoUpdate(); st.PrevAutoUpdateSaved = true; }
                WriteAutoUpdate(1);
                RunGpupdate();
                SaveState(st);
                return "Đã tắt tự cập nhật gốc của Windows (DisableRootAutoUpdate=1). Khởi động lại máy để chắc chắn áp dụng.";
            }
        }
        else if (st.PrevAutoUpdateSaved)
        {
            RestoreAutoUpdate(st);
            SaveState(st);
            return "Đã trả tự cập nhật gốc của Windows về như trước khi Agent đổi.";
        }
        return "";
    }

    // Thứ tự gỡ ngược lúc thêm: chặn gốc ← ký chéo.
    static void UndoStores(CompatChainState st)
    {
        // Only thumbprints recorded in st are removed, so certificates that were present before
        // the Agent stay in place.
        foreach (var sha in st.AddedDisallowed) RemoveFrom(StoreName.Disallowed, sha);
        foreach (var sha in st.AddedCross) RemoveFrom(StoreName.CertificateAuthority, sha);
        if (st.AddedAaa) RemoveFrom(StoreName.Root, AaaSha1); // chỉ gỡ AAA do Agent thêm — KHÔNG BAO GIỜ gỡ root Windows vốn có
    }

    /// Khôi phục tự cập nhật gốc về y nguyên trước lần áp đầu (giá trị GỐC có thể
    /// là "không có giá trị", khác với 0).
    static void RestoreAutoUpdate(CompatChainState st)
    {
        // A null original means the value did not exist, so it is deleted rather than written as
        // 0. The flags are cleared afterwards so a second restore is a no-op; the caller must save
        // the state.
        if (!st.PrevAutoUpdateSaved) return;
        if (st.PrevAutoUpdate is null) DeleteAutoUpdate();
        else WriteAutoUpdate(st.PrevAutoUpdate.Value);
        RunGpupdate();
        st.PrevAutoUpdateSaved = false; st.PrevAutoUpdate = null;
    }

    /// Vòng định kỳ: Windows tự gỡ cert đã thêm → đặt lại + yêu cầu khởi động lại; sắp hết
    /// hạn ký chéo → cảnh báo; hết hạn → tự hoàn tác.
    public static async Task<List<string>> PeriodicAsync(CancellationToken ct = default)
    {
        // Returns the messages to report. An empty list means there was nothing to report or
        // nothing has been applied.
        var r = new List<string>();
        var st = LoadState();
        if (!st.Applied) return r;
        if (DateTime.UtcNow > CrossExpiry)
        {
            r.Add($"Bản ký chéo AAA đã hết hạn 31/12/2028 — Agent đã tự hoàn tác chuỗi tương thích. {Rollback().Message}");
            return r;
        }
        // The warning repeats at most once every 7 days after WarnFrom.
        if (DateTime.UtcNow >= WarnFrom && (st.LastExpiryWarn is null || DateTime.Now - st.LastExpiryWarn.Value > TimeSpan.FromDays(7)))
        {
            st.LastExpiryWarn = DateTime.Now;
            r.Add("Chuỗi tương thích AAA hết hạn 31/12/2028 — nên tắt \"Chuỗi tương thích thiết bị cũ\" (Agent sẽ tự hoàn tác sau ngày đó).");
        }

        var removed = new List<string>();
        foreach (var s in Sets)
        {
            // Only certificates the Agent itself added are re-added when missing. A failure on one
            // certificate is swallowed and does not stop the others.
            if (st.AddedDisallowed.Contains(s.RootSha1, StringComparer.OrdinalIgnoreCase)
                && !InStore(StoreName.Disallowed, s.RootSha1))
                try { using var c = Root(s); AddTo(StoreName.Disallowed, c); removed.Add(s.RootCn + " (Disallowed)"); } catch { }
            if (st.AddedCross.Contains(s.CrossSha1, StringComparer.OrdinalIgnoreCase)
                && !InStore(StoreName.CertificateAuthority, s.CrossSha1))
                try { using var c = Cross(s); AddTo(StoreName.CertificateAuthority, c); removed.Add(s.RootCn + " ← AAA (Intermediate)"); } catch { }
        }
        if (removed.Count > 0)
        {
            // Resetting AppliedAt makes the post-reboot check wait for a reboot after this re-add.
            st.PendingReboot = true; st.AppliedAt = DateTime.Now;
            r.Add("Windows đã gỡ " + string.Join(", ", removed) + " — Agent đã đặt lại; CẦN KHỞI ĐỘNG LẠI MÁY."
                  + (ReadAutoUpdate() != 1 ? " Nếu lặp lại: bật \"Tắt tự cập nhật gốc của Windows\" trong Cấu hình > IIS & Plesk." : ""));
        }

        // A boot later than AppliedAt means the machine restarted after the last change.
        if (st.PendingReboot && st.AppliedAt is not null && LastBoot > st.AppliedAt.Value)
        {
            // Máy đã khởi động lại sau lần áp → kết nối TLS để kiểm chuỗi máy chủ thực sự gửi.
            st.PendingReboot = false;
            // At most 5 hosts are tested, one after another, on port 443.
            foreach (var host in st.Hosts.Take(5))
            {
                var tr = await TlsTester.TestAsync(host, 443, ct);
                var (ok, msg) = CheckSent(tr);
                st.LastExternalCheck = $"{DateTime.Now:dd/MM/yyyy HH:mm} {host}: {(ok ? "ĐẠT" : "CHƯA ĐẠT")} — {msg}";
                r.Add("Kiểm chuỗi sau khởi động lại: " + st.LastExternalCheck);
            }
        }
        else if (st.PendingReboot && st.AppliedAt is not null)
            r.Add("Chuỗi tương thích đã áp — máy chủ CHƯA khởi động lại; IIS vẫn gửi chuỗi cũ tới khi khởi động lại máy.");

        SaveState(st);
        return r;
    }

    /// Đánh giá chuỗi máy chủ GỬI trong handshake.
    public static (bool Ok, string Message) CheckSent(TlsTestResult r)
    {
        if (!r.Connected)
            return (false, "không kết nối được: " + r.Error);
        // Distinct drops repeated entries. Item1 is used as the subject and Item2 as the issuer.
        var certs = r.SentCerts.Distinct().ToList();
        var sent = string.Join(" ← ", certs.Select(x => RootCaManager.Cn(x.Item1)));
        if (certs.Count == 0) return (false, "không đọc được chuỗi máy chủ gửi");
        var last = certs[^1];
        // Passes only with exactly four sent certificates, where the last one has a set's root CN
        // as subject and AAA as issuer.
        var ok = certs.Count == 4 && RootCaManager.Cn(last.Item2) == AaaCn
                 && Sets.Any(s => RootCaManager.Cn(last.Item1) == s.RootCn);
        return (ok, $"{certs.Count} cấp ({sent}), cấp cuối do {RootCaManager.Cn(last.Item2)} cấp");
    }

    // ---- kho cert (kho MÁY) ----
    static bool InStore(StoreName name, string sha1)
    {
        // All store operations use LocalMachine stores. validOnly=false means expired or untrusted
        // copies still count as present.
        using var st = new X509Store(name, StoreLocation.LocalMachine);
        st.Open(OpenFlags.ReadOnly);
        return st.Certificates.Find(X509FindType.FindByThumbprint, sha1, false).Count > 0;
    }
    static void AddTo(StoreName name, X509Certificate2 c)
    {
        using var st = new X509Store(name, StoreLocation.LocalMachine);
        st.Open(OpenFlags.ReadWrite);
        st.Add(c);
        AppLog.Info($"Đã thêm \"{RootCaManager.Cn(c.Subject)}\" ({c.Thumbprint}) vào kho {name}.", "rootca");
    }
    static void RemoveFrom(StoreName name, string sha1)
    {
        using var st = new X509Store(name, StoreLocation.LocalMachine);
        st.Open(OpenFlags.ReadWrite);
        // Removes every copy with that thumbprint. The log line is written even when nothing
        // matched.
        foreach (var c in st.Certificates.Find(X509FindType.FindByThumbprint, sha1, false)) st.Remove(c);
        AppLog.Info($"Đã gỡ {sha1} khỏi kho {name}.", "rootca");
    }

    // ---- HKLM tự cập nhật gốc ----
    public static int? ReadAutoUpdate()
    {
        using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PolicyKey);
        // Returns null for a missing key, a missing value, or a value that is not a DWORD/int.
        return k?.GetValue(PolicyValue) is int v ? v : null;
    }
    static void WriteAutoUpdate(int v)
    {
        using var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(PolicyKey, true)!;
        k.SetValue(PolicyValue, v, Microsoft.Win32.RegistryValueKind.DWord);
    }
    static void DeleteAutoUpdate()
    {
        using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PolicyKey, true);
        // throwOnMissingValue=false makes deleting an absent value a no-op.
        k?.DeleteValue(PolicyValue, false);
    }

    static void RunGpupdate()
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("gpupdate.exe", "/force /target:computer") { CreateNoWindow = true, UseShellExecute = false };
            using var p = System.Diagnostics.Process.Start(psi);
            // gpupdate is capped at 120 s and killed after that. Start or kill failures are only
            // logged and never thrown.
            if (p is not null && !p.WaitForExit(120_000)) { try { p.Kill(); } catch { } AppLog.Warn("gpupdate quá 120 giây — bỏ qua.", "rootca"); }
        }
        catch (Exception ex) { AppLog.Warn("Không chạy được gpupdate: " + ex.Message, "rootca"); }
    }
}
