/*
 * The signer over the current user's certificate store "My", through .NET's X509 and RSA classes.
 * A request is served only for an authorized domain. The list holds the certificates that can sign
 * (a private key, within their dates, a key usage that allows a signature, not an authentication
 * certificate) and are issued by one of the given CAs; a certificate's subject is the id that
 * GetCertificateBase64 and SignPkcs1Base64 take, among the certificates last listed. A key on a
 * hardware device is opened with the PIN of its module from the PIN table, and a missing or refused
 * PIN is recorded there for the caller to ask for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace HermesNativeHost
{
    /// <summary>
    /// Each public call that touches the store first passes BeginCall. Any failure returns an empty
    /// string and leaves the reason in lastError, lastErrorMessage and lastLowLevelError. A store
    /// with no signing certificate also lists as an empty string, so a caller tells success from
    /// failure only through lastError.
    /// </summary>
    public class DigitalSignatureUtilCapi : DigitalSignatureUtil
    {
        // SCARD_W_WRONG_CHV, the device's answer to a wrong PIN
        private const int WRONG_PIN_HRESULT = unchecked((int)0x8010006B);

        /// <summary>
        /// Holds the certificates of the latest successful ListCertificates. Ids are looked up only
        /// here, so in an authorized domain any id sent before a listing gets
        /// CERTIFICATE_NOT_FOUND_DS.
        /// </summary>
        private List<X509Certificate2> listedCertificates = new List<X509Certificate2>();

        public DigitalSignatureUtilCapi(string domainsSignature, string domains, string currentDomain)
            : base(domainsSignature, domains, currentDomain)
        {
        }

        public override bool IsInitialized()
        {
            return true;
        }

        public override bool NeedConfigDir()
        {
            return false;
        }

        public override void ClearPin()
        {
            gPines.Clear();
        }

        /// <summary>
        /// Only membership is tested here; how domains and currentDomain were normalized is decided
        /// in the base class.
        /// </summary>
        public override bool IsAuthorized()
        {
            return domains.Contains(currentDomain);
        }

        public override List<Dictionary<string, string>> GetCADistinguishedNames(string rootCaNames)
        {
            return GetNameValueMaps(rootCaNames);
        }

        /// <summary>
        /// The answer is the subjects joined by "|", e.g. "CN=Signer One, C=AR|CN=Signer Two,
        /// C=AR", and each of those subjects is an id the other calls accept.
        /// </summary>
        public override string ListCertificates(string casSubjectNames)
        {
            if (!BeginCall())
            {
                return string.Empty;
            }

            // The CA names are parsed outside the try, so an exception here is not reported as
            // CERTIFICATE_STORE_ERROR_DS.
            List<Dictionary<string, string>> casDns = GetCADistinguishedNames(casSubjectNames);
            try
            {
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadOnly);
                    // CanSign runs inside the try, so its exceptions also become store errors. The
                    // list is assigned only after the whole filter has run, and the using block
                    // closes the store either way.
                    listedCertificates = store.Certificates.Cast<X509Certificate2>().Where(cert => CanSign(cert, casDns)).ToList();
                }
            }
            catch (Exception e)
            {
                return Fail(DigitalSignatureError.CERTIFICATE_STORE_ERROR_DS, e.Message, e.HResult);
            }

            return string.Join("|", listedCertificates.Select(cert => cert.Subject));
        }

        public override string GetCertificateBase64(string certId)
        {
            if (!BeginCall())
            {
                return string.Empty;
            }

            X509Certificate2 cert = FindListed(certId);
            if (cert == null)
            {
                return Fail(DigitalSignatureError.CERTIFICATE_NOT_FOUND_DS, "Certificate not found: " + certId, 0);
            }
            // RawData is the DER encoding, so the answer is the certificate as Base64 DER.
            return Convert.ToBase64String(cert.RawData);
        }

        public override string SignPkcs1Base64(string certId, string hashBase64)
        {
            if (!BeginCall())
            {
                return string.Empty;
            }

            byte[] hash;
            try
            {
                hash = Convert.FromBase64String(hashBase64);
            }
            catch (FormatException e)
            {
                return Fail(DigitalSignatureError.INVALID_DIGEST_DS, "The digest is not Base64", e.HResult);
            }

            // The algorithm is inferred from the digest length alone. A 32-byte SHA-256 digest (44
            // Base64 characters) selects SHA256, while 30 bytes matches no case and fails before
            // any certificate is looked up.
            HashAlgorithmName algorithm;
            switch (hash.Length)
            {
                case 20: algorithm = HashAlgorithmName.SHA1; break;
                case 32: algorithm = HashAlgorithmName.SHA256; break;
                case 48: algorithm = HashAlgorithmName.SHA384; break;
                case 64: algorithm = HashAlgorithmName.SHA512; break;
                default:
                    return Fail(DigitalSignatureError.INVALID_DIGEST_DS, "No hash algorithm has a digest of " + hash.Length + " bytes", 0);
            }

            X509Certificate2 cert = FindListed(certId);
            if (cert == null)
            {
                return Fail(DigitalSignatureError.CERTIFICATE_NOT_FOUND_DS, "Certificate not found: " + certId, 0);
            }

            // This stays null for software keys, which keeps the wrong-PIN handler out of their
            // failures.
            string moduleName = null;
            try
            {
                // When the key is not an RSACryptoServiceProvider, or is one not on a hardware
                // device, this key signs directly with no PIN.
                RSA rsa = cert.GetRSAPrivateKey();
                RSACryptoServiceProvider csp = rsa as RSACryptoServiceProvider;
                if (csp != null && csp.CspKeyContainerInfo.HardwareDevice)
                {
                    CspKeyContainerInfo info = csp.CspKeyContainerInfo;
                    moduleName = info.ProviderName;
                    // An absent entry and an empty PIN both stop here. SetPin is called with an
                    // empty PIN and the call ends with MISSING_PIN_DS, so the caller can supply
                    // the PIN and sign again. Past this check the module's PIN is non-empty.
                    if (!gPines.ContainsKey(moduleName) || gPines[moduleName].pin.Length == 0)
                    {
                        SetPin(moduleName, string.Empty);
                        return Fail(DigitalSignatureError.MISSING_PIN_DS, "The PIN of " + moduleName + " is needed", 0);
                    }

                    CspParameters parameters = new CspParameters(info.ProviderType, info.ProviderName, info.KeyContainerName);
                    parameters.KeyNumber = (int)info.KeyNumber;
                    // UseExistingKey makes opening fail rather than create a key, and NoPrompt
                    // keeps the provider from showing its own PIN dialog, so only the PIN from the
                    // table is used.
                    parameters.Flags = CspProviderFlags.UseExistingKey | CspProviderFlags.NoPrompt;
                    parameters.KeyPassword = new SecureString();
                    foreach (char c in gPines[moduleName].pin)
                    {
                        parameters.KeyPassword.AppendChar(c);
                    }
                    rsa = new RSACryptoServiceProvider(parameters);
                }
                // With Pkcs1 padding, SignHash wraps the given digest in the chosen algorithm's
                // DigestInfo and signs it without hashing it again.
                return Convert.ToBase64String(rsa.SignHash(hash, algorithm, RSASignaturePadding.Pkcs1));
            }
            catch (CryptographicException e) when (moduleName != null && e.HResult == WRONG_PIN_HRESULT)
            {
                // The filter admits only the device's wrong-PIN code for a hardware key. The
                // module's entry is marked invalid, its retry count is raised, and it is stored
                // back under the same name.
                PinInfo pinInfo = gPines[moduleName];
                pinInfo.invalid = true;
                pinInfo.retryCount++;
                gPines[moduleName] = pinInfo;
                return Fail(DigitalSignatureError.INVALID_PIN_DS, e.Message, e.HResult);
            }
            catch (Exception e)
            {
                // Every other failure is reported as SIGNATURE_ERROR_DS with the exception's
                // HResult, including a wrong-PIN code from a software key.
                return Fail(DigitalSignatureError.SIGNATURE_ERROR_DS, e.Message, e.HResult);
            }
        }

        /// <summary>
        /// Clears the error fields, then refuses with an error when the domain is not authorized.
        /// </summary>
        private bool BeginCall()
        {
            lastError = DigitalSignatureError.NO_ERROR_DS;
            lastErrorMessage = string.Empty;
            lastLowLevelError = 0;
            if (IsAuthorized())
            {
                return true;
            }
            Fail(DigitalSignatureError.UNAUTHORIZED_DOMAIN_DS, "Domain not authorized: " + currentDomain, 0);
            return false;
        }

        private string Fail(DigitalSignatureError error, string message, Int64 lowLevelError)
        {
            lastError = error;
            lastErrorMessage = message;
            lastLowLevelError = lowLevelError;
            return string.Empty;
        }

        /// <summary>
        /// Ids compare with the subject exactly, case included, and the first listed certificate
        /// with that subject wins.
        /// </summary>
        private X509Certificate2 FindListed(string certId)
        {
            return listedCertificates.FirstOrDefault(cert => cert.Subject == certId);
        }

        private bool CanSign(X509Certificate2 cert, List<Dictionary<string, string>> casDns)
        {
            // Validity is inclusive at both ends: a certificate whose NotAfter equals Now still
            // passes.
            if (!cert.HasPrivateKey || cert.NotAfter < DateTime.Now || cert.NotBefore > DateTime.Now)
            {
                return false;
            }

            // A certificate with no key-usage extension is kept; one that has the extension needs
            // NonRepudiation or DigitalSignature, and either one is enough.
            X509KeyUsageExtension keyUsage = cert.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
            if (keyUsage != null && 0 == (keyUsage.KeyUsages & (X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature)))
            {
                return false;
            }

            // Upper-casing lets the markers match in any case, e.g. a subject containing
            // "(Autenticacion)" is left out.
            string subject = cert.Subject.ToUpper();
            if (subject.Contains("(AUTENTICACION)") || subject.Contains("[A]"))
            {
                return false;
            }

            // Last, the issuer's name must match one of the CA names passed to ListCertificates.
            return HasDistinguishedName(casDns, GetNameValueMap(cert.Issuer));
        }
    }
}
