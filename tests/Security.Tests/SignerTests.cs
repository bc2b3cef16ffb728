/*
 * Runs the host against a real certificate store. The CertificateHome fixture builds one temporary
 * HOME with make-certs.sh, and each signer test sends initialize, list and then get or sign,
 * reading the answer of its last request by index. The last test calls DigitalSignatureUtilCapi
 * directly to check how domains and distinguished names match.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using HermesNativeHost;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// A temporary HOME whose Mono store "My" holds the certificates that make-certs.sh makes.
    /// </summary>
    public class CertificateHome : IDisposable
    {
        /// <summary>
        /// The GUID keeps the folders of separate runs apart.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid());

        public CertificateHome()
        {
            Directory.CreateDirectory(Folder);
            ProcessStartInfo info = new ProcessStartInfo("sh", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "make-certs.sh") + "\" \"" + Folder + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            // With HOME set and XDG_CONFIG_HOME removed, the script's store lands under Folder,
            // the same place Host.Start points the host to.
            info.EnvironmentVariables["HOME"] = Folder;
            info.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A failing script fails the fixture, with its output and error text as the
                // message.
                Assert.True(process.ExitCode == 0, output);
            }
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// As a class fixture, one CertificateHome serves every test here and is disposed after them,
    /// so the script runs once.
    /// </summary>
    public class SignerTests : IClassFixture<CertificateHome>
    {
        const string SignerOne = "CN=Signer One, C=AR";
        readonly CertificateHome home;

        public SignerTests(CertificateHome home)
        {
            this.home = home;
        }

        static object Initialize(string currentDomain)
        {
            // Two CA names are separated by "|"; the second is the test CA's full distinguished
            // name.
            return new { command = 0, signature = "", domains = "a.com|b.com", currentDomain = currentDomain, caSubjectNames = "CN=Other|C=AR, ST=Cordoba, O=Security Tests, SERIALNUMBER=CA-1, CN=Test CA", portClientName = "p1" };
        }

        static readonly object List = new { command = 2, portClientName = "p1" };

        static object Sign(byte[] digest)
        {
            return new { command = 5, certId = SignerOne, digest = Convert.ToBase64String(digest), portClientName = "p1" };
        }

        [Fact]
        public void ListGivesTheSigningCertificatesOfTheListedCA()
        {
            // Index 1 is the list answer, after initialize's. The domain comes with a path, and it
            // is still authorized.
            var answer = Host.Run(home.Folder, Initialize("https://b.com/page"), List)[1];

            Assert.Equal(false, answer["error"]);
            string[] certificates = ((string)answer["certificates"]).Split('|');
            // Sorting removes any dependence on the store's enumeration order.
            Array.Sort(certificates);
            Assert.Equal(new[] { SignerOne, "CN=Signer Two, C=AR" }, certificates);
        }

        [Fact]
        public void GetGivesTheCertificateAsBase64OfItsDerBytes()
        {
            var answer = Host.Run(home.Folder, Initialize("https://b.com"), List, new { command = 4, certId = SignerOne, portClientName = "p1" })[2];

            Assert.Equal(false, answer["error"]);
            Assert.Equal(Convert.ToBase64String(new X509Certificate2(Path.Combine(home.Folder, "one.crt")).RawData), answer["certificate"]);
        }

        [Fact]
        public void SignGivesAPkcs1SignatureThatTheCertificateVerifies()
        {
            // SHA-256 yields 32 bytes, the length that makes the host choose SHA256.
            byte[] digest = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("hello"));

            var answer = Host.Run(home.Folder, Initialize("https://b.com"), List, Sign(digest))[2];

            Assert.Equal(false, answer["error"]);
            RSA publicKey = new X509Certificate2(Path.Combine(home.Folder, "one.crt")).GetRSAPublicKey();
            // Verifying with one.crt's public key shows the host signed with SignerOne's private
            // key, using PKCS#1 v1.5 and the SHA-256 DigestInfo.
            Assert.True(publicKey.VerifyHash(digest, Convert.FromBase64String((string)answer["signature"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void AnUnauthorizedDomainGetsAnErrorAndNoList()
        {
            // c.com is not among "a.com|b.com", so the list is refused and certificates comes back
            // empty.
            var answer = Host.Run(home.Folder, Initialize("https://c.com"), List)[1];

            Assert.Equal(true, answer["error"]);
            Assert.Equal((int)DigitalSignatureError.UNAUTHORIZED_DOMAIN_DS, answer["errType"]);
            Assert.Equal("", answer["certificates"]);
        }

        [Fact]
        public void ADigestOfAnotherLengthGetsAnErrorAndNoSignature()
        {
            // 30 bytes is none of 20, 32, 48 or 64.
            var answer = Host.Run(home.Folder, Initialize("https://b.com"), List, Sign(new byte[30]))[2];

            Assert.Equal(true, answer["error"]);
            Assert.Equal((int)DigitalSignatureError.INVALID_DIGEST_DS, answer["errType"]);
            Assert.Equal("", answer["signature"]);
        }

        [Fact]
        public void DomainsAndDistinguishedNamesFollowTheirRules()
        {
            // The space before B.com, and the scheme, port and path of the current domain, still
            // leave it authorized.
            var util = new DigitalSignatureUtilCapi("", "a.com| B.com", "https://B.com:8443/page");
            Assert.True(util.IsAuthorized());

            // The blank middle entry is dropped, which leaves two CA names.
            var cas = util.GetNameValueMaps("CN=Test CA, OID.2.5.4.5=CA-1, S=Cordoba| |CN=Other CA");
            Assert.Equal(2, cas.Count);
            // serial-number spellings and S/ST fold together; key order and case do not matter
            Assert.True(util.HasDistinguishedName(cas, util.GetNameValueMap("st=CORDOBA, Número de serie=ca-1, cn=test ca")));
            Assert.True(util.HasDistinguishedName(cas, util.GetNameValueMap("SERIALNUMBER=CA-1, CN=Test CA, ST=Cordoba")));
            // a missing or an extra key does not match
            Assert.False(util.HasDistinguishedName(cas, util.GetNameValueMap("CN=Test CA, SERIALNUMBER=CA-1")));
            Assert.False(util.HasDistinguishedName(cas, util.GetNameValueMap("CN=Other CA, O=Security Tests")));
        }
    }
}
