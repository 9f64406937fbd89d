// Lớp tương thích net48 (chạy dưới .NET Framework và Mono): các API .NET 5+ mà mã dùng,
// mỗi cái làm đúng việc của bản thật. Đặt ở namespace CyreLor để mọi namespace con thấy được
// mà không cần using; CertificateRequest/SubjectAlternativeNameBuilder ở đây che bản của
// System.Core vì Mono không có chúng trong assembly đó (TypeLoadException khi chạy).
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Formats.Asn1;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CyreLor
{

public enum X509ChainTrustMode { System = 0, CustomRootTrust = 1 }
public enum CertificateRequestLoadOptions { Default = 0, SkipSignatureValidation = 1, UnsafeLoadCertificateExtensions = 2 }
public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

/// <summary>StringSplitOptions kèm TrimEntries (net48 không có cờ này: string.Split gốc từ chối giá trị 2).</summary>
public readonly struct TachTuyChon(StringSplitOptions goc, bool trim)
{
    /// <summary>
    /// Holds the flags that pass through to the framework's string.Split; the trimming step is
    /// applied separately by the Split extension below.
    /// </summary>
    public StringSplitOptions Goc { get; } = goc;
    public bool Trim { get; } = trim;
    /// <summary>
    /// Lets `StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries` compile: the
    /// right side is a TachTuyChon, so its flags are ORed into Goc and Trim is kept. That example
    /// gives Goc = RemoveEmptyEntries and Trim = true.
    /// </summary>
    public static TachTuyChon operator |(StringSplitOptions a, TachTuyChon b) => new(a | b.Goc, b.Trim);
    /// <summary>
    /// Mirror of the previous operator, for when the TachTuyChon value is on the left.
    /// </summary>
    public static TachTuyChon operator |(TachTuyChon a, StringSplitOptions b) => new(a.Goc | b, a.Trim);
}

/// <summary>
/// Carries only the four settings that SslStream.AuthenticateAsClientAsync below reads; it forwards
/// them to the net48 overload.
/// </summary>
public sealed class SslClientAuthenticationOptions
{
    public string? TargetHost { get; set; }
    public SslProtocols EnabledSslProtocols { get; set; }
    public X509RevocationMode CertificateRevocationCheckMode { get; set; }
    public X509CertificateCollection? ClientCertificates { get; set; }
}

public static class NetCompat
{
    /// <summary>
    /// The standard rsaEncryption algorithm OID, used to check and write RSA keys in PKCS#8 and
    /// SubjectPublicKeyInfo.
    /// </summary>
    private const string OidRsa = "1.2.840.113549.1.1.1";
    /// <summary>
    /// The standard id-ecPublicKey algorithm OID; in EC keys the curve OID follows it as the
    /// parameter.
    /// </summary>
    private const string OidEc = "1.2.840.10045.2.1";

    // ---- Thư viện chuẩn ----
    extension(Math)
    {
        // No check that min <= max: if min exceeds max, a v below min returns min and any other v
        // returns max.
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static long Clamp(long v, long min, long max) => v < min ? min : v > max ? max : v;
        // A NaN v fails both comparisons and is returned unchanged.
        public static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    }

    extension(Convert)
    {
        // Writes two uppercase hex digits per byte, so {0x0A, 0xFF} gives "0AFF" and an empty
        // array gives "".
        public static string ToHexString(byte[] data)
        {
            var sb = new StringBuilder(data.Length * 2);
            foreach (var b in data) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        // Odd length throws before parsing. Each two-character pair is parsed as hex, so both
        // letter cases work, and a non-hex pair makes byte.Parse throw FormatException.
        public static byte[] FromHexString(string s)
        {
            if (s.Length % 2 != 0) throw new FormatException("Chuỗi hex có độ dài lẻ.");
            var kq = new byte[s.Length / 2];
            for (int i = 0; i < kq.Length; i++) kq[i] = byte.Parse(s.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
            return kq;
        }
    }

    extension(SHA256)
    {
        // Creates and disposes a SHA256 instance on each call.
        public static byte[] HashData(byte[] data) { using var h = SHA256.Create(); return h.ComputeHash(data); }
    }

    extension(RandomNumberGenerator)
    {
        // Fills a new array from a fresh RandomNumberGenerator that is disposed afterwards; a
        // negative count fails when the array is allocated.
        public static byte[] GetBytes(int count)
        {
            var b = new byte[count];
            using var r = RandomNumberGenerator.Create();
            r.GetBytes(b);
            return b;
        }
    }

    extension(Environment)
    {
        // Converts Stopwatch ticks to milliseconds through a double. The zero point is the
        // Stopwatch timestamp origin, so only differences between two readings carry meaning.
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency * 1000);
        // Uses the entry assembly's file when there is an entry assembly, and falls back to the
        // main module of the current process when there is none.
        public static string? ProcessPath => System.Reflection.Assembly.GetEntryAssembly()?.Location ?? Process.GetCurrentProcess().MainModule?.FileName;
    }

    extension(HttpStatusCode)
    {
        public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
    }

    extension(StringSplitOptions)
    {
        // Carries no flags of its own. It takes effect only when passed to the TachTuyChon Split
        // overloads in this class.
        public static TachTuyChon TrimEntries => new(StringSplitOptions.None, true);
    }

    /// <summary>
    /// net48 has no Split(char, options); this wraps the char in an array for the array overload.
    /// </summary>
    public static string[] Split(this string s, char c, StringSplitOptions o) => s.Split(new[] { c }, o);
    /// <summary>
    /// Wraps the char into an array and hands off to the char[] overload, which does the trimming.
    /// </summary>
    public static string[] Split(this string s, char c, TachTuyChon o) => s.Split(new[] { c }, o);

    /// <summary>
    /// Always splits with None first, then trims, then drops empty entries, and that order matters.
    /// "a, ,b" split on ',' with RemoveEmptyEntries|TrimEntries gives "a", "", "b" after trimming
    /// and "a", "b" after the filter. Removing empties before trimming would keep the " " entry.
    /// </summary>
    public static string[] Split(this string s, char[] c, TachTuyChon o)
    {
        var parts = s.Split(c, StringSplitOptions.None).Select(p => o.Trim ? p.Trim() : p);
        if ((o.Goc & StringSplitOptions.RemoveEmptyEntries) != 0) parts = parts.Where(p => p.Length > 0);
        return parts.ToArray();
    }

    /// <summary>
    /// Same array-wrapping adapter for the overload that caps the number of parts.
    /// </summary>
    public static string[] Split(this string s, char c, int count, StringSplitOptions o) => s.Split(new[] { c }, count, o);

    extension(string)
    {
        // Turns the char into a one-character string and calls the string-separator Join.
        public static string Join(char separator, IEnumerable<string> values) => string.Join(separator.ToString(), values);
    }

    /// <summary>
    /// Returns false for an empty string instead of indexing past the end.
    /// </summary>
    public static bool StartsWith(this string s, char c) => s.Length > 0 && s[0] == c;

    /// <summary>
    /// Lets `foreach (var (key, value) in dictionary)` compile on net48.
    /// </summary>
    public static void Deconstruct<TK, TV>(this KeyValuePair<TK, TV> kv, out TK key, out TV value) { key = kv.Key; value = kv.Value; }

    /// <summary>
    /// On net48, MatchCollection is only non-generic IEnumerable, so Cast&lt;Match&gt; is needed
    /// before LINQ.
    /// </summary>
    public static IEnumerable<TR> Select<TR>(this MatchCollection m, Func<Match, TR> f) => m.Cast<Match>().Select(f);
    public static IEnumerable<TR> SelectMany<TR>(this MatchCollection m, Func<Match, IEnumerable<TR>> f) => m.Cast<Match>().SelectMany(f);

    /// <summary>
    /// With entireProcessTree on Windows, runs taskkill /T /F for the PID and waits up to 10
    /// seconds for it. It returns without calling p.Kill and without checking taskkill's exit code.
    /// In every other case only the process itself is killed, whatever the flag.
    /// </summary>
    public static void Kill(this Process p, bool entireProcessTree)
    {
        if (entireProcessTree && Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            using var k = Process.Start(new ProcessStartInfo("taskkill", $"/PID {p.Id} /T /F") { CreateNoWindow = true, UseShellExecute = false });
            k?.WaitForExit(10000);
            return;
        }
        p.Kill();
    }

    // ---- Mạng ----
    public static async Task<string> ReadAsStringAsync(this HttpContent c, CancellationToken ct)
    {
        // Cancelling disposes the content so the pending read stops. The read's own exception is
        // what propagates; it is not turned into OperationCanceledException here.
        using (ct.Register(c.Dispose)) return await c.ReadAsStringAsync().ConfigureAwait(false);
    }

    public static async Task<byte[]> ReadAsByteArrayAsync(this HttpContent c, CancellationToken ct)
    {
        using (ct.Register(c.Dispose)) return await c.ReadAsByteArrayAsync().ConfigureAwait(false);
    }

    public static async Task<string> GetStringAsync(this HttpClient h, string url, CancellationToken ct)
    {
        // Cancellation reaches only the GetAsync call. A non-success status throws from
        // EnsureSuccessStatusCode before the body is read.
        using var resp = await h.GetAsync(url, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    public static async Task ConnectAsync(this TcpClient tcp, string host, int port, CancellationToken ct)
    {
        // An already-cancelled token throws before any connect is started.
        ct.ThrowIfCancellationRequested();
        // Closing the client on cancellation aborts the pending connect. The failure that follows
        // is rethrown as OperationCanceledException only if the token is cancelled; other connect
        // errors pass through. After a cancel, the TcpClient is closed and cannot be reused.
        using (ct.Register(tcp.Close))
        {
            try { await tcp.ConnectAsync(host, port).ConfigureAwait(false); }
            catch (Exception) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
        }
    }

    extension(X509ChainPolicy p)
    {
        /// <summary>CustomRootTrust: chấp nhận gốc lạ (net48 không neo được chuỗi vào CustomTrustStore khi Build) —
        /// người gọi phải đối chiếu phần tử cuối của chuỗi với CustomTrustStore.</summary>
        public X509ChainTrustMode TrustMode
        {
            // The mode is stored only as the AllowUnknownCertificateAuthority flag, so the getter
            // reports CustomRootTrust whenever that flag is set, even if it was set directly on
            // VerificationFlags.
            get => (p.VerificationFlags & X509VerificationFlags.AllowUnknownCertificateAuthority) != 0 ? X509ChainTrustMode.CustomRootTrust : X509ChainTrustMode.System;
            set
            {
                // Clearing uses AND-NOT, so every other verification flag is left as it was.
                if (value == X509ChainTrustMode.CustomRootTrust) p.VerificationFlags |= X509VerificationFlags.AllowUnknownCertificateAuthority;
                else p.VerificationFlags &= ~X509VerificationFlags.AllowUnknownCertificateAuthority;
            }
        }

        // This is the same collection object as ExtraStore: certificates added here become extra
        // chain-building material, not trust anchors.
        public System.Security.Cryptography.X509Certificates.X509Certificate2Collection CustomTrustStore => p.ExtraStore;
    }

    public static async Task<string?> ReadLineAsync(this StreamReader r, CancellationToken ct)
    {
        // An already-cancelled token throws before a read is started.
        ct.ThrowIfCancellationRequested();
        using var cho = CancellationTokenSource.CreateLinkedTokenSource(ct);   // bỏ đăng ký khỏi ct khi đọc xong
        var doc = r.ReadLineAsync();
        // Races the read against a delay that ends only when the token is cancelled. On
        // cancellation this throws, but the read already started keeps running on the reader.
        if (await Task.WhenAny(doc, Task.Delay(Timeout.Infinite, cho.Token)).ConfigureAwait(false) != doc) throw new OperationCanceledException(ct);
        return await doc.ConfigureAwait(false);
    }

    /// <summary>
    /// Always writes the whole buffer, starting at offset 0.
    /// </summary>
    public static Task WriteAsync(this Stream s, byte[] buffer, CancellationToken ct) => s.WriteAsync(buffer, 0, buffer.Length, ct);

    // ---- Giao diện ----
    extension(Application)
    {
        // Returns false off Windows, and also when the native call throws, for example when user32
        // lacks the entry point.
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            // Maps each mode to its DPI awareness context handle value: SystemAware -2, PerMonitor
            // -3, PerMonitorV2 -4, DpiUnawareGdiScaled -5. DpiUnaware and any other value fall to
            // -1.
            try { return SetProcessDpiAwarenessContext(mode == HighDpiMode.PerMonitorV2 ? -4 : mode == HighDpiMode.PerMonitor ? -3 : mode == HighDpiMode.SystemAware ? -2 : mode == HighDpiMode.DpiUnawareGdiScaled ? -5 : -1); }
            catch { return false; }
        }
    }

    [DllImport("user32.dll")] private static extern bool SetProcessDpiAwarenessContext(nint value);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint SendMessage(nint hWnd, int msg, nint wParam, string lParam);

    /// <summary>
    /// Keyed weakly by the TextBox, so a stored hint lives no longer than its control and the table
    /// keeps no control alive.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBox, string> GoiY = new();

    extension(TextBox t)
    {
        /// <summary>Chữ mờ gợi ý khi ô trống (EM_SETCUEBANNER).</summary>
        public string PlaceholderText
        {
            get => GoiY.TryGetValue(t, out var v) ? v : "";
            set
            {
                // Remove comes first because ConditionalWeakTable.Add throws when the key already
                // exists.
                GoiY.Remove(t);
                GoiY.Add(t, value ?? "");
                // The hint is stored before this platform check, so the getter returns it on every
                // platform even where no cue banner is sent.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
                // wParam 1 asks Windows to keep showing the cue while the box has focus. Native
                // errors are swallowed.
                void Dat() { try { SendMessage(t.Handle, 0x1501, 1, value ?? ""); } catch { } }
                // Before a handle exists, the send is deferred to HandleCreated. Each such set
                // adds another handler that also runs when the handle is recreated; the handlers
                // run in the order they were added, so the last value set wins.
                if (t.IsHandleCreated) Dat(); else t.HandleCreated += (_, _) => Dat();
            }
        }
    }

    // ---- Khóa và chứng chỉ ----
    internal static byte[] PemDer(ReadOnlySpan<char> pem, params string[] labels)
    {
        // Labels are tried in the given order and the first matching block wins; only the first
        // block for a label is read. The body may contain only base64 characters and whitespace,
        // and the whitespace is removed before decoding. No match throws CryptographicException.
        var s = pem.ToString();
        foreach (var label in labels)
        {
            var m = Regex.Match(s, "-----BEGIN " + label + "-----(?<b>[A-Za-z0-9+/=\\s]+)-----END " + label + "-----");
            if (m.Success) return Convert.FromBase64String(Regex.Replace(m.Groups["b"].Value, "\\s+", ""));
        }
        throw new CryptographicException("Không tìm thấy khối PEM " + string.Join("/", labels) + ".");
    }

    /// <summary>
    /// Strips leading zero bytes, which ASN.1 adds as a sign byte, but always keeps at least one
    /// byte. {0x00, 0x80, 0x01} becomes {0x80, 0x01}, and {0x00} stays {0x00}.
    /// </summary>
    private static byte[] U(ReadOnlyMemory<byte> v) { var s = v.Span; int i = 0; while (i < s.Length - 1 && s[i] == 0) i++; return s.Slice(i).ToArray(); }
    /// <summary>
    /// Left-pads with zeros to len: {1, 2} with len 4 becomes {0, 0, 1, 2}. An input already len
    /// bytes or longer is returned as the same array.
    /// </summary>
    private static byte[] Pad(byte[] v, int len) { if (v.Length >= len) return v; var r = new byte[len]; Buffer.BlockCopy(v, 0, r, len - v.Length, v.Length); return r; }

    /// <summary>
    /// Writes SubjectPublicKeyInfo as SEQUENCE { SEQUENCE { oid, parameters }, BIT STRING key }.
    /// paramDer must already be a complete DER element; null writes a DER NULL.
    /// </summary>
    internal static byte[] AlgSpki(string oid, byte[]? paramDer, byte[] key)
    {
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        {
            using (w.PushSequence())
            {
                w.WriteObjectIdentifier(oid);
                if (paramDer is null) w.WriteNull(); else w.WriteEncodedValue(paramDer);
            }
            w.WriteBitString(key);
        }
        return w.Encode();
    }

    extension(X509Certificate2)
    {
        // Uses only the first CERTIFICATE block in the text.
        public static X509Certificate2 CreateFromPem(ReadOnlySpan<char> certPem) => new(PemDer(certPem, "CERTIFICATE"));

        // The key is always loaded into RSACryptoServiceProvider, so a key PEM that is not RSA
        // throws from ImportFromPem. The loaded certificate is disposed once CopyWithPrivateKey
        // has made the returned object.
        public static X509Certificate2 CreateFromPem(ReadOnlySpan<char> certPem, ReadOnlySpan<char> keyPem)
        {
            using var cert = new X509Certificate2(PemDer(certPem, "CERTIFICATE"));
            var rsa = new RSACryptoServiceProvider();
            rsa.ImportFromPem(keyPem);
            return cert.CopyWithPrivateKey(rsa);
        }
    }

    extension(RSA rsa)
    {
        // Picks the format by substring, checked in order: PKCS#1 "RSA PRIVATE KEY", then PKCS#8
        // "PRIVATE KEY", then "PUBLIC KEY". Any other PEM, including an encrypted PKCS#8 key,
        // reaches the final throw.
        public void ImportFromPem(ReadOnlySpan<char> pem)
        {
            var s = pem.ToString();
            if (s.Contains("BEGIN RSA PRIVATE KEY")) { rsa.ImportParameters(Pkcs1Private(PemDer(pem, "RSA PRIVATE KEY"))); return; }
            if (s.Contains("BEGIN PRIVATE KEY"))
            {
                var r = new AsnReader(PemDer(pem, "PRIVATE KEY"), AsnEncodingRules.BER).ReadSequence();
                // Skips the PKCS#8 version integer.
                r.ReadInteger();
                var alg = r.ReadSequence();
                if (alg.ReadObjectIdentifier() != OidRsa) throw new CryptographicException("Khóa PKCS#8 không phải RSA.");
                // The PKCS#8 privateKey octet string holds a PKCS#1 RSAPrivateKey, so the same
                // parser is reused. The algorithm parameters are left unread.
                rsa.ImportParameters(Pkcs1Private(r.ReadOctetString()));
                return;
            }
            if (s.Contains("BEGIN PUBLIC KEY"))
            {
                var r = new AsnReader(PemDer(pem, "PUBLIC KEY"), AsnEncodingRules.BER).ReadSequence();
                var alg = r.ReadSequence();
                if (alg.ReadObjectIdentifier() != OidRsa) throw new CryptographicException("Khóa công khai không phải RSA.");
                // The BIT STRING content is the PKCS#1 RSAPublicKey SEQUENCE { modulus,
                // publicExponent }.
                var k = new AsnReader(r.ReadBitString(out _), AsnEncodingRules.BER).ReadSequence();
                rsa.ImportParameters(new RSAParameters { Modulus = U(k.ReadIntegerBytes()), Exponent = U(k.ReadIntegerBytes()) });
                return;
            }
            throw new CryptographicException("Không có khóa RSA trong PEM.");
        }

        public byte[] ExportSubjectPublicKeyInfo()
        {
            var p = rsa.ExportParameters(false);
            var w = new AsnWriter(AsnEncodingRules.DER);
            // U removes any leading zeros first; WriteIntegerUnsigned then adds a single zero only
            // when the top bit is set, which keeps the integers minimal.
            using (w.PushSequence()) { w.WriteIntegerUnsigned(U(p.Modulus)); w.WriteIntegerUnsigned(U(p.Exponent)); }
            return AlgSpki(OidRsa, null, w.Encode());
        }

        // Produces an unencrypted PKCS#8 key: version 0, rsaEncryption with NULL parameters, and
        // an octet string holding PKCS#1 RSAPrivateKey version 0 with its eight integers in PKCS#1
        // order. The private key is in clear in the returned bytes.
        public byte[] ExportPkcs8PrivateKey()
        {
            var p = rsa.ExportParameters(true);
            var k = new AsnWriter(AsnEncodingRules.DER);
            using (k.PushSequence())
            {
                k.WriteInteger(0);
                foreach (var v in new[] { p.Modulus, p.Exponent, p.D, p.P, p.Q, p.DP, p.DQ, p.InverseQ }) k.WriteIntegerUnsigned(U(v));
            }
            var w = new AsnWriter(AsnEncodingRules.DER);
            using (w.PushSequence())
            {
                w.WriteInteger(0);
                using (w.PushSequence()) { w.WriteObjectIdentifier(OidRsa); w.WriteNull(); }
                w.WriteOctetString(k.Encode());
            }
            return w.Encode();
        }
    }

    private static RSAParameters Pkcs1Private(byte[] der)
    {
        // Reads the PKCS#1 fields in order: version, which is skipped, then n, e, d, p, q, dp, dq
        // and qinv.
        var r = new AsnReader(der, AsnEncodingRules.BER).ReadSequence();
        r.ReadInteger();
        var n = U(r.ReadIntegerBytes());
        var e = U(r.ReadIntegerBytes());
        // RSAParameters needs D the same length as the modulus and the CRT values half that
        // length, rounded up. For a 2048-bit key, n is 256 bytes, D pads to 256 and the others to
        // 128. A P whose top byte is zero comes out of U as 127 bytes and Pad restores it to 128.
        int half = (n.Length + 1) / 2;
        return new RSAParameters
        {
            Modulus = n, Exponent = e, D = Pad(U(r.ReadIntegerBytes()), n.Length),
            P = Pad(U(r.ReadIntegerBytes()), half), Q = Pad(U(r.ReadIntegerBytes()), half),
            DP = Pad(U(r.ReadIntegerBytes()), half), DQ = Pad(U(r.ReadIntegerBytes()), half), InverseQ = Pad(U(r.ReadIntegerBytes()), half),
        };
    }

    extension(ECDsa ec)
    {
        public void ImportFromPem(ReadOnlySpan<char> pem)
        {
            // The input is either SEC1 "EC PRIVATE KEY", or PKCS#8 "PRIVATE KEY" whose algorithm
            // parameter supplies the curve OID. Any other PEM makes PemDer throw.
            byte[] sec1; string? curve = null;
            if (pem.ToString().Contains("BEGIN EC PRIVATE KEY")) sec1 = PemDer(pem, "EC PRIVATE KEY");
            else
            {
                var r = new AsnReader(PemDer(pem, "PRIVATE KEY"), AsnEncodingRules.BER).ReadSequence();
                r.ReadInteger();
                var alg = r.ReadSequence();
                if (alg.ReadObjectIdentifier() != OidEc) throw new CryptographicException("Khóa PKCS#8 không phải EC.");
                curve = alg.ReadObjectIdentifier();
                sec1 = r.ReadOctetString();
            }
            // SEC1 ECPrivateKey has version, a privateKey octet string, optional [0] curve
            // parameters and optional [1] public key.
            var s = new AsnReader(sec1, AsnEncodingRules.BER).ReadSequence();
            s.ReadInteger();
            var d = s.ReadOctetString();
            byte[]? pub = null;
            while (s.HasData)
            {
                var tag = s.PeekTag();
                // Reads the explicit context wrapper. Tag [0] replaces any curve taken from
                // PKCS#8, tag [1] gives the public point, and other tags are read and ignored.
                var ctx = s.ReadSequence(tag);
                if (tag.TagValue == 0) curve = ctx.ReadObjectIdentifier();
                else if (tag.TagValue == 1) pub = ctx.ReadBitString(out _);
            }
            // The public point is required because Q is always filled in, and the curve comes from
            // either [0] or the PKCS#8 parameter.
            if (curve is null || pub is null) throw new CryptographicException("Khóa EC thiếu đường cong hoặc khóa công khai.");
            // Expects an uncompressed point 0x04 || X || Y: a 65-byte P-256 point gives len (65 -
            // 1) / 2 = 32. D is padded to that length if its leading zero bytes were dropped.
            int len = (pub.Length - 1) / 2;
            ec.ImportParameters(new ECParameters
            {
                Curve = ECCurve.CreateFromValue(curve), D = Pad(d, len),
                Q = new ECPoint { X = pub.Skip(1).Take(len).ToArray(), Y = pub.Skip(1 + len).ToArray() },
            });
        }

        public byte[] ExportSubjectPublicKeyInfo()
        {
            // Writes the named curve OID as the parameter and the uncompressed point 0x04 || X ||
            // Y as the key.
            var p = ec.ExportParameters(false);
            var oid = new AsnWriter(AsnEncodingRules.DER);
            oid.WriteObjectIdentifier(p.Curve.Oid.Value!);
            return AlgSpki(OidEc, oid.Encode(), new byte[] { 4 }.Concat(p.Q.X).Concat(p.Q.Y).ToArray());
        }
    }

    extension(PublicKey k)
    {
        // Rebuilds the SPKI from the stored OID, encoded parameters and key bytes. For a PublicKey
        // from DocSpki with no parameters, these are the DER NULL bytes {5, 0}.
        public byte[] ExportSubjectPublicKeyInfo() => AlgSpki(k.Oid.Value!, k.EncodedParameters.RawData, k.EncodedKeyValue.RawData);
    }
}

/// <summary>SslStream có DisposeAsync (await using), tùy chọn xác thực gộp và tên bộ mã hóa như .NET 5+.</summary>
public class SslStream : System.Net.Security.SslStream, IAsyncDisposable
{
    public SslStream(Stream innerStream, bool leaveInnerStreamOpen, RemoteCertificateValidationCallback? userCertificateValidationCallback)
        : base(innerStream, leaveInnerStreamOpen, userCertificateValidationCallback) { }

    /// <summary>
    /// Cancelling disposes the stream, which ends the handshake; the handshake's own exception
    /// propagates. Any revocation mode other than NoCheck, Online or Offline alike, turns on
    /// revocation checking as a single bool.
    /// </summary>
    public async Task AuthenticateAsClientAsync(SslClientAuthenticationOptions o, CancellationToken ct)
    {
        using (ct.Register(Dispose))
            await AuthenticateAsClientAsync(o.TargetHost ?? "", o.ClientCertificates, o.EnabledSslProtocols,
                o.CertificateRevocationCheckMode != X509RevocationMode.NoCheck).ConfigureAwait(false);
    }

    /// <summary>Tên bộ mã hóa đã thỏa thuận (net48 chỉ cho biết từng thành phần).</summary>
    public string NegotiatedCipherSuite => $"{KeyExchangeAlgorithm}_{CipherAlgorithm}_{CipherStrength}_{HashAlgorithm}";

    /// <summary>
    /// Completes synchronously after the ordinary Dispose.
    /// </summary>
    public ValueTask DisposeAsync() { Dispose(); return default; }
}

/// <summary>
/// Tập chứng chỉ xuất được PFX đủ khóa riêng: X509Certificate2Collection.Export(Pfx) của Mono chỉ ghi
/// chứng chỉ cuối, không kèm khóa; dưới Mono ghép PKCS#12 bằng Mono.Security như bản .NET.
/// </summary>
public class X509Certificate2Collection : System.Security.Cryptography.X509Certificates.X509Certificate2Collection
{
    /// <summary>
    /// Only a PFX export under Mono, detected by the presence of the Mono.Runtime type, takes the
    /// reflection path; everything else uses the base export. If the Mono.Security assembly cannot
    /// be loaded, Assembly.Load throws.
    /// </summary>
    public new byte[]? Export(X509ContentType contentType, string? password)
    {
        if (contentType != X509ContentType.Pfx || Type.GetType("Mono.Runtime") is null) return base.Export(contentType, password);
        var asm = System.Reflection.Assembly.Load("Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
        var p12Type = asm.GetType("Mono.Security.X509.PKCS12", true)!;
        var certType = asm.GetType("Mono.Security.X509.X509Certificate", true)!;
        var p12 = Activator.CreateInstance(p12Type)!;
        p12Type.GetProperty("Password")!.SetValue(p12, password);
        foreach (var c in this)
        {
            // Adds each entry's key bag, if it has a private key, before its certificate bag, in
            // collection order. The password may be null.
            if (c.HasPrivateKey) p12Type.GetMethod("AdlPhud3GojsjdpqTiaAka", new[] { typeof(AsymmetricAlgorithm) })!.Invoke(p12, new object[] { c.PrivateKey });
            p12Type.GetMethod("AddCertificate", new[] { certType })!.Invoke(p12, new[] { Activator.CreateInstance(certType, c.RawData) });
        }
        return (byte[])p12Type.GetMethod("GetBytes", Type.EmptyTypes)!.Invoke(p12, null)!;
    }
}

/// <summary>
/// Kho chứng chỉ giữ cả khóa riêng: X509Store.Add của Mono chỉ ghi chứng chỉ, bỏ mất khóa; dưới Mono khóa được
/// ghi vào kho khóa (máy hoặc người dùng) theo tên chứa = vân tay, nơi Mono tìm khóa khi đọc lại kho.
/// </summary>
public sealed class X509Store : IDisposable
{
    private readonly System.Security.Cryptography.X509Certificates.X509Store _s;

    public X509Store(StoreName storeName, StoreLocation storeLocation) { _s = new(storeName, storeLocation); }
    public X509Store(string storeName, StoreLocation storeLocation) { _s = new(storeName, storeLocation); }

    public string? Name => _s.Name;
    public StoreLocation Location => _s.Location;
    /// <summary>
    /// This returns the framework collection type, so calling Export on it uses the base method,
    /// not the Mono-aware Export in this namespace.
    /// </summary>
    public System.Security.Cryptography.X509Certificates.X509Certificate2Collection Certificates => _s.Certificates;
    public void Open(OpenFlags flags) => _s.Open(flags);
    public void Close() => _s.Close();
    public void Remove(X509Certificate2 certificate) => _s.Remove(certificate);
    public void Dispose() => _s.Dispose();

    /// <summary>
    /// The certificate always goes into the underlying store. On Mono, only an RSA private key is
    /// also persisted; a certificate with another key type, such as EC, keeps its certificate only.
    /// </summary>
    public void Add(X509Certificate2 certificate)
    {
        _s.Add(certificate);
        if (Type.GetType("Mono.Runtime") is null || !certificate.HasPrivateKey || certificate.GetRSAPrivateKey() is not RSA rsa) return;
        // The container name is the uppercase hex of GetCertHash, the SHA-1 hash, so it is 40
        // characters long.
        var p = new CspParameters { KeyContainerName = Convert.ToHexString(certificate.GetCertHash()) };
        // LocalMachine stores use the machine key store; every other location uses the user key
        // store.
        if (Location == StoreLocation.LocalMachine) p.Flags = CspProviderFlags.UseMachineKeyStore;
        using var csp = new RSACryptoServiceProvider(p);
        csp.ImportParameters(rsa.ExportParameters(true));
        csp.PersistKeyInCsp = true;   // Mono ghi khóa vào kho khi bật cờ này

    }
}

/// <summary>StreamReader với các tham số tùy chọn như .NET 5+ (leaveOpen: true mà không cần kể đủ tham số).</summary>
public class StreamReader(Stream stream, Encoding encoding, bool detectEncodingFromByteOrderMarks = true, int bufferSize = -1, bool leaveOpen = false)
    : System.IO.StreamReader(stream, encoding, detectEncodingFromByteOrderMarks, bufferSize > 0 ? bufferSize : 1024, leaveOpen);

/// <summary>Tạo named pipe có ACL (.NET 5+ tách ra gói System.IO.Pipes.AccessControl).</summary>
public static class NamedPipeServerStreamAcl
{
    /// <summary>
    /// Apart from dropping the ACL off Windows, every argument passes unchanged to the
    /// NamedPipeServerStream constructor.
    /// </summary>
    public static System.IO.Pipes.NamedPipeServerStream Create(string pipeName, System.IO.Pipes.PipeDirection direction, int maxNumberOfServerInstances,
        System.IO.Pipes.PipeTransmissionMode transmissionMode, System.IO.Pipes.PipeOptions options, int inBufferSize, int outBufferSize,
        System.IO.Pipes.PipeSecurity? pipeSecurity)
        // Ngoài Windows không áp được ACL (Mono mở socket rồi mới từ chối); quyền ghi chỉ-chủ của tệp socket giới hạn thay.
        => new(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize,
            Environment.OSVersion.Platform == PlatformID.Win32NT ? pipeSecurity : null);
}

/// <summary>Bộ dựng tên phân biệt (X.500) theo thứ tự thêm vào.</summary>
public sealed class X500DistinguishedNameBuilder
{
    /// <summary>
    /// Each entry becomes its own single-attribute RDN, written in the order the Add calls were
    /// made.
    /// </summary>
    private readonly List<(string Oid, string Value, UniversalTagNumber Tag)> _rdn = new();

    /// <summary>
    /// Country is written as PrintableString, which X.520 requires for this attribute; the other
    /// attributes use UTF8String.
    /// </summary>
    public void AddCountryOrRegion(string v) => _rdn.Add(("2.5.4.6", v, UniversalTagNumber.PrintableString));
    public void AddStateOrProvinceName(string v) => _rdn.Add(("2.5.4.8", v, UniversalTagNumber.UTF8String));
    public void AddLocalityName(string v) => _rdn.Add(("2.5.4.7", v, UniversalTagNumber.UTF8String));
    public void AddOrganizationName(string v) => _rdn.Add(("2.5.4.10", v, UniversalTagNumber.UTF8String));
    public void AddOrganizationalUnitName(string v) => _rdn.Add(("2.5.4.11", v, UniversalTagNumber.UTF8String));
    public void AddCommonName(string v) => _rdn.Add(("2.5.4.3", v, UniversalTagNumber.UTF8String));

    /// <summary>
    /// With nothing added, this encodes an empty SEQUENCE, giving an empty name.
    /// </summary>
    public X500DistinguishedName Build()
    {
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
            foreach (var (oid, value, tag) in _rdn)
                using (w.PushSetOf())
                using (w.PushSequence())
                {
                    w.WriteObjectIdentifier(oid);
                    w.WriteCharacterString(tag, value);
                }
        return new X500DistinguishedName(w.Encode());
    }
}

/// <summary>Phần mở rộng subjectAltName (2.5.29.17).</summary>
public sealed class SubjectAlternativeNameBuilder
{
    /// <summary>
    /// The tags are the GeneralName choice numbers: 1 for an email address and 2 for a DNS name.
    /// </summary>
    private readonly List<(int Tag, string Value)> _names = new();

    public void AddDnsName(string dnsName) => _names.Add((2, dnsName));
    public void AddEmailAddress(string email) => _names.Add((1, email));

    /// <summary>
    /// Entries are written in the order added, duplicates included, each as an IA5String under an
    /// implicit context tag. A value with non-ASCII characters, such as an unconverted
    /// internationalized domain name, makes the writer throw.
    /// </summary>
    public X509Extension Build(bool critical = false)
    {
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
            foreach (var (tag, v) in _names)
                w.WriteCharacterString(UniversalTagNumber.IA5String, v, new Asn1Tag(TagClass.ContextSpecific, tag));
        return new X509Extension("2.5.29.17", w.Encode(), critical);
    }
}

/// <summary>Yêu cầu ký chứng chỉ PKCS#10 (tạo và đọc CSR) với khóa RSA.</summary>
public sealed class CertificateRequest
{
    /// <summary>
    /// The PKCS#9 extensionRequest attribute OID, under which the CSR carries the requested
    /// extensions.
    /// </summary>
    private const string OidExtReq = "1.2.840.113549.1.9.14";
    /// <summary>
    /// Null for requests made by LoadSigningRequest, so CreateSigningRequest throws for those.
    /// </summary>
    private readonly RSA? _key;
    private readonly RSASignaturePadding? _padding;

    public X500DistinguishedName SubjectName { get; }
    public PublicKey PublicKey { get; }
    public HashAlgorithmName HashAlgorithm { get; }
    public Collection<X509Extension> CertificateExtensions { get; } = new();

    public CertificateRequest(X500DistinguishedName subjectName, RSA key, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        SubjectName = subjectName; _key = key; HashAlgorithm = hashAlgorithm; _padding = padding;
        // The public key is encoded to SPKI and parsed back, so PublicKey has the same shape as
        // for a loaded CSR.
        PublicKey = DocSpki(key.ExportSubjectPublicKeyInfo());
    }

    private CertificateRequest(X500DistinguishedName subject, PublicKey pk, HashAlgorithmName hash)
    {
        SubjectName = subject; PublicKey = pk; HashAlgorithm = hash;
    }

    /// <summary>
    /// When the algorithm parameters are absent, the DER NULL bytes {5, 0} are used. The BIT STRING
    /// content becomes the raw key value.
    /// </summary>
    private static PublicKey DocSpki(byte[] spki)
    {
        var r = new AsnReader(spki, AsnEncodingRules.DER).ReadSequence();
        var alg = r.ReadSequence();
        var oid = alg.ReadObjectIdentifier();
        var par = alg.HasData ? alg.ReadEncodedValue().ToArray() : new byte[] { 5, 0 };
        var key = r.ReadBitString(out _);
        return new PublicKey(new Oid(oid), new AsnEncodedData(par), new AsnEncodedData(key));
    }

    public byte[] CreateSigningRequest()
    {
        // A repeated extension OID is rejected before any encoding starts.
        if (_key is null) throw new InvalidOperationException("Yêu cầu này không có khóa để ký.");
        var oids = new HashSet<string>();
        foreach (var e in CertificateExtensions)
            if (!oids.Add(e.Oid!.Value!)) throw new InvalidOperationException($"An X509Extension with OID '{e.Oid.Value}' has already been specified.");

        var info = new AsnWriter(AsnEncodingRules.DER);
        using (info.PushSequence())
        {
            // PKCS#10 version 0, the only version it defines.
            info.WriteInteger(0);
            info.WriteEncodedValue(SubjectName.RawData);
            info.WriteEncodedValue(PublicKey.ExportSubjectPublicKeyInfo());
            // The [0] attributes set is always written, and is empty when there are no extensions,
            // because PKCS#10 requires the field.
            using (info.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 0)))
                if (CertificateExtensions.Count > 0)
                    using (info.PushSequence())
                    {
                        info.WriteObjectIdentifier(OidExtReq);
                        using (info.PushSetOf())
                        using (info.PushSequence())
                            foreach (var e in CertificateExtensions)
                                using (info.PushSequence())
                                {
                                    info.WriteObjectIdentifier(e.Oid!.Value!);
                                    // Critical is written only when true, since DER omits a
                                    // BOOLEAN that equals its default of FALSE.
                                    if (e.Critical) info.WriteBoolean(true);
                                    info.WriteOctetString(e.RawData);
                                }
                    }
        }
        var tbs = info.Encode();
        // Signs the exact DER bytes that are embedded next, with PKCS#1 v1.5 padding when none was
        // given.
        var sig = _key.SignData(tbs, HashAlgorithm, _padding ?? RSASignaturePadding.Pkcs1);
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        {
            w.WriteEncodedValue(tbs);
            // The algorithm identifier depends only on the hash name and always carries NULL
            // parameters.
            using (w.PushSequence()) { w.WriteObjectIdentifier(SigOid(HashAlgorithm)); w.WriteNull(); }
            w.WriteBitString(sig);
        }
        return w.Encode();
    }

    /// <summary>
    /// SHA256 and any name not listed map to sha256WithRSAEncryption.
    /// </summary>
    private static string SigOid(HashAlgorithmName h) => h.Name switch
    {
        "SHA384" => "1.2.840.113549.1.1.12",
        "SHA512" => "1.2.840.113549.1.1.13",
        "SHA1" => "1.2.840.113549.1.1.5",
        _ => "1.2.840.113549.1.1.11",
    };

    /// <summary>
    /// The hash used for checking the signature is the caller's signerHashAlgorithm; the CSR's own
    /// signature algorithm is read and ignored. Attributes are not parsed, so the returned
    /// request's CertificateExtensions is empty.
    /// </summary>
    public static CertificateRequest LoadSigningRequest(byte[] pkcs10, HashAlgorithmName signerHashAlgorithm,
        CertificateRequestLoadOptions options = CertificateRequestLoadOptions.Default, RSASignaturePadding? signerSignaturePadding = null)
    {
        var outer = new AsnReader(pkcs10, AsnEncodingRules.DER).ReadSequence();
        // Keeps the exact encoded request info, because the signature covers those bytes.
        var tbs = outer.ReadEncodedValue().ToArray();
        outer.ReadSequence();
        var sig = outer.ReadBitString(out _);
        var r = new AsnReader(tbs, AsnEncodingRules.DER).ReadSequence();
        // Skips the version integer.
        r.ReadInteger();
        var subject = new X500DistinguishedName(r.ReadEncodedValue().ToArray());
        var spki = r.ReadEncodedValue().ToArray();
        var req = new CertificateRequest(subject, DocSpki(spki), signerHashAlgorithm);
        // The signature is checked only with RSA. A CSR whose key is not RSA makes ImportFromPem
        // throw, unless SkipSignatureValidation is set.
        if ((options & CertificateRequestLoadOptions.SkipSignatureValidation) == 0)
        {
            using var rsa = new RSACryptoServiceProvider();
            // The SPKI bytes are put through CsrFactory.Pem with the PUBLIC KEY label, then read
            // back by the PUBLIC KEY branch of ImportFromPem.
            rsa.ImportFromPem(Core.Certificates.CsrFactory.Pem("PUBLIC KEY", spki).AsSpan());
            if (!rsa.VerifyData(tbs, sig, signerHashAlgorithm, signerSignaturePadding ?? RSASignaturePadding.Pkcs1))
                throw new CryptographicException("Chữ ký của CSR không hợp lệ.");
        }
        return req;
    }
}

}

namespace System.Runtime.CompilerServices
{
    /// <summary>Cắt mảng theo khoảng (arr[a..b]) mà trình biên dịch cần; net48 không có.</summary>
    internal static class RuntimeHelpers
    {
        /// <summary>
        /// Always returns a new array copy. A range outside the array throws from
        /// GetOffsetAndLength: for a length-5 array, 1..^1 gives offset 1 and length 3.
        /// </summary>
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var kq = new T[length];
            Array.Copy(array, offset, kq, 0, length);
            return kq;
        }
    }
}
