/*
 * Connects to a host over TCP, runs a TLS client handshake that accepts any certificate so the
 * chain can still be inspected, and turns what it saw into a TlsTestResult. The validation
 * callback runs inside AuthenticateAsClientAsync and fills local variables (remote, policyErrors,
 * chainNames, rootName, sent, chainProblems), which are read only after the handshake returns.
 * Summary renders a result as a multi-line report. TestManyAsync tests hosts one after another.
 * TestAsync reports every failure, timeouts included, as a result with Error set rather than
 * throwing.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using static CyreLor.Core.Certificates.CertTools;

namespace CyreLor.Core.Certificates;

/// <summary>Kết quả test thực tế — đúng bằng thông tin browser/cpanel hiển thị.</summary>
public class TlsTestResult
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 443;
    public bool Connected { get; set; }
    public string? Error { get; set; }
    public bool CertificateValid { get; set; }
    public bool NameMatches { get; set; }
    public string? Subject { get; set; }
    public string? Issuer { get; set; }
    public string? Thumbprint { get; set; }
    public DateTime? NotBefore { get; set; }
    public DateTime? NotAfter { get; set; }
    /// <summary>
    /// Whole days until NotAfter, rounded down, so it goes negative once the certificate has
    /// expired; Ok requires it to be zero or more.
    /// </summary>
    public int DaysLeft { get; set; }
    public string? Protocol { get; set; }
    public string? Cipher { get; set; }
    public string? RootName { get; set; }
    public List<string> ChainNames { get; set; } = new();
    public List<string> Problems { get; set; } = new();

    /// Các chứng chỉ server GỬI (leaf + các cái nó nhét sẵn vào) — để biết có trùng cert cũ.
    public List<(string Subject, string Issuer)> SentCerts { get; set; } = new();

    /// <summary>Đạt: kết nối được, chuỗi tin cậy, đúng tên miền, còn hạn.</summary>
    public bool Ok => Connected && Error is null && CertificateValid && NameMatches && DaysLeft >= 0;

    /// <summary>Báo cáo nhiều dòng như trình duyệt cho thấy.</summary>
    public string Summary()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{Host}:{Port} — {(Ok ? "ĐẠT" : "CHƯA ĐẠT")}");
        // With no connection or no certificate subject, only the error line follows the heading.
        if (!Connected || Subject is null)
        {
            sb.Append("Không kiểm tra được: ").Append(Error ?? "không kết nối được");
            return sb.ToString().TrimEnd();
        }
        sb.AppendLine($"Chứng chỉ: {RootCaManager.Cn(Subject)} — cấp bởi {RootCaManager.Cn(Issuer ?? "")}");
        sb.AppendLine($"Hiệu lực: {NotBefore:dd/MM/yyyy} → {NotAfter:dd/MM/yyyy} (còn {DaysLeft} ngày)");
        sb.AppendLine($"Vân tay: {Thumbprint}");
        sb.AppendLine($"Tên miền khớp: {(NameMatches ? "có" : "KHÔNG")} · Chuỗi tin cậy: {(CertificateValid ? "có" : "KHÔNG")}");
        if (!string.IsNullOrEmpty(Protocol)) sb.AppendLine($"Giao thức: {Protocol} · {Cipher}");
        if (ChainNames.Count > 0) sb.AppendLine("Chuỗi: " + string.Join(" → ", ChainNames) + (string.IsNullOrEmpty(RootName) ? "" : $" (gốc {RootName})"));
        // Distinct drops repeated problem texts, for example the same chain status reported twice.
        foreach (var p in Problems.Distinct()) sb.AppendLine("• " + p);
        return sb.ToString().TrimEnd();
    }
}

public static class TlsTester
{
    public static async Task<TlsTestResult> TestAsync(string host, int port = 443, CancellationToken ct = default)
    {
        // Normalizes input: null becomes empty and a trailing dot is removed, so "example.com." is
        // tested as "example.com".
        host = (host ?? "").Trim().TrimEnd('.');
        if (host.StartsWith("*.")) host = "www" + host[1..];   // test *.x.com thì thử www.x.com
        // Checked after normalization, so blank input returns an error without any network call.
        if (string.IsNullOrWhiteSpace(host)) return new TlsTestResult { Host = host, Port = port, Error = "Thiếu tên miền" };

        var problems = new List<string>();

        X509Certificate2? remote = null;
        SslPolicyErrors policyErrors = SslPolicyErrors.None;
        var chainNames = new List<string>();
        var chainProblems = new List<string>();
        string rootName = "";
        var sent = new List<(string, string)>();

        try
        {
            using var tcp = new TcpClient();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One 15-second limit covers both connect and handshake, and it also follows the
            // caller's token.
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            await tcp.ConnectAsync(host, port, cts.Token);

            await using var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false,
                // Luôn trả true để đọc được chuỗi chứng chỉ — tự đánh giá policyErrors ở dưới.
                (_, cert, ch, errors) =>
                {
                    // The leaf is rebuilt from its exported bytes into remote, which the finally
                    // block disposes.
                    if (cert is not null)
                        remote = new X509Certificate2(cert.Export(X509ContentType.Cert));
                    if (cert is not null) sent.Add((cert.Subject, cert.Issuer));
                    // ExtraStore entries join the leaf in sent, so extra certificates the server
                    // sent, such as an old duplicate, appear in the result.
                    if (ch is not null)
                        foreach (var extra in ch.ChainPolicy.ExtraStore) sent.Add((extra.Subject, extra.Issuer));
                    // Ghi lại những thứ browser cần: các đoạn trong chuỗi + CA gốc + lỗi chuỗi.
                    if (ch is not null)
                    {
                        foreach (var e in ch.ChainElements) chainNames.Add(RootCaManager.Cn(e.Certificate.Subject));
                        // The last chain element is the top of the chain that was built, recorded
                        // as the root name.
                        if (ch.ChainElements.Count > 0)
                            rootName = RootCaManager.Cn(ch.ChainElements[^1].Certificate.Subject);
                        foreach (var st in ch.ChainStatus)
                            chainProblems.Add(st.StatusInformation.Trim());
                    }
                    // Errors are kept for the checks below, and returning true lets the handshake
                    // finish even when validation failed.
                    policyErrors = errors;
                    return true;
                });

            var opts = new SslClientAuthenticationOptions
            {
                TargetHost = host,
                // Hệ điều hành tự chọn giao thức tốt nhất có thể — không ép nhầm.
                EnabledSslProtocols = SslProtocols.None,
                // Không kiểm tra thu hồi chứng chỉ.
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            };
            await ssl.AuthenticateAsClientAsync(opts, cts.Token);

            // remote stays null if the callback never received a certificate.
            if (remote is null)
                return new TlsTestResult { Host = host, Port = port, Connected = true, Error = "Máy chủ không gửi chứng chỉ." };

            // The name check runs on the certificate's own domains, so NameMatches does not depend
            // on the policy name-mismatch flag.
            bool nameOk = DomainsOf(remote).Any(n => DomainMatches(n, host));

            // Blank chain status messages are skipped.
            problems.AddRange(chainProblems.Where(p => p.Length > 0));
            if (policyErrors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors))
                problems.Add("Windows báo chuỗi chứng chỉ có vấn đề (thiếu trung gian hoặc không tin cậy).");
            if (policyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
                problems.Add("Tên miền không khớp chứng chỉ.");
            if (policyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable))
                problems.Add("Máy chủ không gửi chứng chỉ.");

            // Example: NotAfter 2.5 days ahead gives 2; 0.3 days in the past gives -0.3, which
            // floors to -1 and is reported as expired.
            int days = (int)Math.Floor((remote.NotAfter - DateTime.Now).TotalDays);
            // A remaining life of 0 to 10 days, both ends included, adds a warning instead.
            if (days < 0) problems.Add("Chứng chỉ đã hết hạn.");
            else if (days <= 10) problems.Add($"Chứng chỉ chỉ còn {days} ngày.");

            // CertificateValid is true only when the callback reported no policy error flags at
            // all.
            return new TlsTestResult
            {
                Host = host,
                Port = port,
                Connected = true,
                CertificateValid = policyErrors == SslPolicyErrors.None,
                NameMatches = nameOk,
                Subject = remote.Subject,
                Issuer = remote.Issuer,
                Thumbprint = remote.Thumbprint,
                NotBefore = remote.NotBefore,
                NotAfter = remote.NotAfter,
                DaysLeft = days,
                Protocol = ssl.SslProtocol.ToString(),
                Cipher = ssl.NegotiatedCipherSuite.ToString(),
                RootName = rootName,
                ChainNames = chainNames,
                SentCerts = sent,
                Problems = problems,
            };
        }
        catch (Exception ex)
        {
            // DNS, connect, handshake, timeout and cancellation errors all end here as Connected =
            // false carrying the exception message.
            return new TlsTestResult { Host = host, Port = port, Connected = false, Error = ex.Message, Problems = problems };
        }
        finally { remote?.Dispose(); }
    }

    public static async Task<List<TlsTestResult>> TestManyAsync(IEnumerable<string> hosts, int port = 443, CancellationToken ct = default)
    {
        var results = new List<TlsTestResult>();
        // Hosts differing only in case are tested once, in sequence, all on the same port.
        foreach (var h in hosts.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Unlike TestAsync, which turns cancellation into an Error result, this throws between
            // hosts once cancelled.
            ct.ThrowIfCancellationRequested();
            results.Add(await TestAsync(h, port, ct));
        }
        return results;
    }
}
