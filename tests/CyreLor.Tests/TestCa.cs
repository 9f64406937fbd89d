/*
 * Builds X.509 v3 certificates by hand. Sign writes the TBSCertificate in DER with AsnWriter,
 * signs it with the issuer's RSA key using SHA-256 and PKCS#1 v1.5, and wraps the result. A TestCa
 * without an issuer signs its own certificate. Issue makes a non-CA certificate for any
 * SubjectPublicKeyInfo with optional DNS SANs, and Pem renders a certificate as PEM text.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CyreLor.Tests;

/// <summary>CA thử nghiệm: ký chứng chỉ X.509 (RSA, SHA-256) cho một khóa công khai bất kỳ.</summary>
internal sealed class TestCa
{
    public RSA Key { get; } = new RSACryptoServiceProvider(2048);
    public X509Certificate2 Cert { get; }
    public string Name { get; }

    public TestCa(string cn, TestCa? issuer = null)
    {
        Name = "CN=" + cn;
        // Key is set by its initializer before this runs, so a root passing itself as issuer signs
        // with its own key.
        Cert = Sign(Name, Key.ExportSubjectPublicKeyInfo(), issuer ?? this, ca: true, names: null);
    }

    public X509Certificate2 Issue(string cn, byte[] spki, params string[] names) => Sign("CN=" + cn, spki, this, ca: false, names);

    private static X509Certificate2 Sign(string subject, byte[] spki, TestCa issuer, bool ca, string[]? names)
    {
        var tbs = new AsnWriter(AsnEncodingRules.DER);
        using (tbs.PushSequence())
        {
            // Explicit [0] version, where the value 2 means v3, which extensions require.
            using (tbs.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0))) tbs.WriteInteger(2);
            // BigInteger reads bytes little-endian, so the trailing zero becomes the top byte and
            // keeps the 8-byte random serial positive.
            tbs.WriteInteger(new System.Numerics.BigInteger(RandomNumberGenerator.GetBytes(8).Concat(new byte[] { 0 }).ToArray()));
            using (tbs.PushSequence()) { tbs.WriteObjectIdentifier("1.2.840.113549.1.1.11"); tbs.WriteNull(); }
            tbs.WriteEncodedValue(new X500DistinguishedName(issuer.Name).RawData);
            using (tbs.PushSequence()) { tbs.WriteUtcTime(DateTimeOffset.UtcNow.AddDays(-1)); tbs.WriteUtcTime(DateTimeOffset.UtcNow.AddDays(90)); }
            tbs.WriteEncodedValue(new X500DistinguishedName(subject).RawData);
            tbs.WriteEncodedValue(spki);
            using (tbs.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 3)))
            using (tbs.PushSequence())
            {
                var bc = new AsnWriter(AsnEncodingRules.DER);
                // BasicConstraints holds cA TRUE for a CA and is an empty sequence for a leaf, and
                // the extension is marked critical.
                using (bc.PushSequence()) if (ca) bc.WriteBoolean(true);
                using (tbs.PushSequence()) { tbs.WriteObjectIdentifier("2.5.29.19"); tbs.WriteBoolean(true); tbs.WriteOctetString(bc.Encode()); }
                if (names is { Length: > 0 })
                {
                    var san = new SubjectAlternativeNameBuilder();
                    foreach (var n in names) san.AddDnsName(n);
                    var e = san.Build();
                    // subjectAltName is added only when names are given and is left non-critical.
                    using (tbs.PushSequence()) { tbs.WriteObjectIdentifier("2.5.29.17"); tbs.WriteOctetString(e.RawData); }
                }
            }
        }
        var tbsDer = tbs.Encode();
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        {
            w.WriteEncodedValue(tbsDer);
            using (w.PushSequence()) { w.WriteObjectIdentifier("1.2.840.113549.1.1.11"); w.WriteNull(); }
            // The signature covers exactly the encoded TBS bytes placed in the outer sequence.
            w.WriteBitString(issuer.Key.SignData(tbsDer, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
        return new X509Certificate2(w.Encode());
    }

    public static string Pem(X509Certificate2 c) =>
        "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(c.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n";
}
