/*
 * Holds the shared state and string handling behind signing requests. The constructor splits a
 * pipe-separated list of authorized domains and reduces the requesting URL to a lowercased host
 * name. It also resets the error fields that the read-only properties expose.
 * Certificate-authority names arrive as pipe-separated lists of comma-separated name=value pairs,
 * which are parsed into dictionaries with synonymous serial-number and state keys folded together
 * and then compared key by key. A static dictionary keyed by module name holds each PIN with its
 * invalid flag and retry count, so every instance in the process sees the same PINs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HermesNativeHost
{
    public abstract class DigitalSignatureUtil
    {
        /// <summary>
        /// Error state starts clean in the constructor and is read through the LastErrorMessage,
        /// LastError and LastLowLevelError properties.
        /// </summary>
        protected string lastErrorMessage;
        protected DigitalSignatureError lastError;
        protected Int64 lastLowLevelError;

        protected string domainsSignature;
        /// <summary>
        /// Filled by LoadDomains, which clears it first so that a repeated load does not accumulate
        /// entries.
        /// </summary>
        protected List<string> domains = new List<string>();
        protected string currentDomain;
        protected string authorizedDomains;
        protected bool invalidDomainsSignature;

        public struct PinInfo
        {
            public string pin;
            public bool invalid;
            public int retryCount;
        }

        /// <summary>
        /// Static, so one PIN table is shared by all instances; entries are only added by SetPin
        /// and never removed here.
        /// </summary>
        public static Dictionary<string, PinInfo> gPines = new Dictionary<string, PinInfo>();
        private static string gHermesPublicKey = "MIGJAoGBAMSvV3kO+CCpvdBeV4MQLCA10WDIg4yy+T8GLPpKNayakr6tPOTxSIwW8eTiXU9sQ5nXnUB6zqjBbcJKhT80UjEOqAN5JOUy9saeicz/svszshYSbF5Us3mTiaLwRR/Z/ygJxFwVJk6bNWE5+L4aVi4TGOOQqenMz67o5pBVGrfbAgMBAAE=";

        /// <summary>
        /// Concrete signers implement these; the base class supplies the domain, distinguished-name
        /// and PIN helpers they share.
        /// </summary>
        public abstract string ListCertificates(string casSubjectNames);
        public abstract bool IsInitialized();
        public abstract List<Dictionary<string, string>> GetCADistinguishedNames(string rootCaNames);
        public abstract string GetCertificateBase64(string certId);
        public abstract string SignPkcs1Base64(string certId, string hashBase64);
        public abstract bool IsAuthorized();
        public abstract bool NeedConfigDir();
        public abstract void ClearPin();

        public string LastErrorMessage
        {
            get {return lastErrorMessage; }
        }

        public DigitalSignatureError LastError
        {
            get { return lastError; }
        }

        public Int64 LastLowLevelError
        {
            get {return lastLowLevelError; }
        }

        public string extractDomainName(string url)
        {
            string domain = url;
            int i = domain.IndexOf("://");
            if (i >= 0)
            {
                domain = domain.Substring(i + 3);
            }
            i = domain.IndexOf(":", 1);
            if (i > 0)
            {
                domain = domain.Substring(0, i);
            }
            i = domain.IndexOf("/", 1);
            if (i > 0)
            {
                domain = domain.Substring(0, i);
            }
            i = domain.IndexOf("?", 1);
            if (i > 0)
            {
                domain = domain.Substring(0, i);
            }
            return domain;
        }

        public DigitalSignatureUtil(string domainsSignature, string domains, string currentDomain)
        {
            lastError = DigitalSignatureError.NO_ERROR_DS;
            invalidDomainsSignature = false;
            lastLowLevelError = 0;
            lastErrorMessage = string.Empty;
            LoadDomains(domains);

            // trim runs before host extraction, so currentDomain is lowercased with outer spaces
            // removed, while authorizedDomains keeps the raw string as passed in.
            this.currentDomain = extractDomainName(trim(currentDomain));
            authorizedDomains = domains;
            this.domainsSignature = domainsSignature;
        }

        /// <summary>
        /// Splits on '|'. Each segment, the last one too, is passed through trim and skipped if empty,
        /// so "A.com|| B.com" yields "a.com" and "b.com". A null argument throws at domains.Length.
        /// </summary>
        private void LoadDomains(string domains)
        {
            string d = string.Empty;

            this.domains.Clear();
            for (int i = 0; i < domains.Length; i++)
            {
                char c = domains[i];

                if (c == '|')
                {
                    d = trim(d);
                    if (d.Length > 0)
                    {
                        this.domains.Add(d);
                        d = string.Empty;
                    }
                }
                else
                {
                    d += c.ToString();
                }
            }
            d = trim(d);
            if (d.Length > 0)
            {
                this.domains.Add(d);
            }
        }

        /// <summary>
        /// Removes only the ' ' character (not tabs), collapses each inner run of spaces to one,
        /// drops trailing spaces and lowercases every kept character. Example: "  Foo   Bar  "
        /// gives "foo bar". Leading spaces are skipped. The space run sets the flag, which is
        /// flushed as a single " " before 'b'. The trailing spaces set the flag again, but no
        /// character follows to flush it.
        /// </summary>
        private string trim(string str)
        {
            string trimed = string.Empty;
            bool space = false;

            for (int i = 0; i < str.Length; i++)
            {
                char c = str[i];
                if (c == ' ')
                {
                    if (trimed.Length == 0)
                    {
                        // ignore leading spaces
                        continue;
                    }
                    else
                    {
                        // delay this char until is clear that it is not trailing space
                        space = true;
                        continue;
                    }
                }
                else
                {
                    if (space == true)
                    {
                        trimed += " ";
                        trimed += char.ToLower(c).ToString();
                        space = false;
                        continue;
                    }
                    else
                    {
                        trimed += char.ToLower(c).ToString();
                    }
                }
            }

            return trimed;
        }

        /// <summary>
        /// Builds the map one character at a time: '=' ends a name and ',' ends a value, both
        /// passed through trim. Example: "CN=Foo, S=Cordoba" gives {"cn":"foo","st":"cordoba"}. A
        /// repeated name keeps its last value. Empty input gives {"": ""}, because the loop never
        /// runs and the final store uses empty name and value.
        /// </summary>
        public Dictionary<string, string> GetNameValueMap(string distinguishedName)
        {
            string value = string.Empty;
            string name = string.Empty;
            string aux = string.Empty;
            Dictionary<string, string> nameValueMap = new Dictionary<string, string>();
            // A veces llega como identificador de objeto (2 5 4 5)º, pero debe llegar y compararse como serialnumber
            string OID_4_5 = "identificador de objeto (2 5 4 5)";
            string SERIAL_NUMBER = "número de serie";
            string lOID_4_5 = "oid.2.5.4.5";
            string lSERIAL_NUMBER = "serialnumber";
            // Estos dos a veces también vienen de otras maneras
            string ST = "st";           // st=Cordoba
            string S = "s";
            string lST = ST;

            for (int i = 0; i < distinguishedName.Length; i++)
            {
                char c = distinguishedName[i];
                if (c == '=')
                {
                    // Because trim has already lowercased the name, the three serial-number
                    // spellings and "s" are matched here and mapped to the single keys
                    // "serialnumber" and "st".
                    name = trim(value);
                    // Puede no ser estable lo que viene en name (id. Microsoft, certutil)
                    // Mientras no deje ninguna formalidad definida, aceptamos como bueno lo que viene secundariamente
                    if (string.Compare(name, OID_4_5, ignoreCase:true)==0)
                    {
                        name = lSERIAL_NUMBER;
                    }
                    else if (string.Compare(name, SERIAL_NUMBER, ignoreCase: true) == 0)
                    {
                        name = lSERIAL_NUMBER;
                    }
                    else if (string.Compare(name, lOID_4_5, ignoreCase: true) == 0)
                    {
                        name = lSERIAL_NUMBER;
                    }
                    else if (string.Compare(name, S, ignoreCase: true) == 0)
                    {
                        name = lST;
                    }
                    value = string.Empty;
                    continue;
                }
                if (c == ',')
                {
                    aux = trim(value);
                    // Assigning through the indexer rather than calling Add means a duplicate
                    // attribute overwrites instead of throwing.
                    nameValueMap[name] = aux;
                    value = string.Empty;
                    continue;
                }
                value += c.ToString();
            }

            // The last pair has no trailing comma, so it is stored after the loop.
            aux = trim(value);
            nameValueMap[name] = aux;

            return nameValueMap;
        }

        /// <summary>
        /// Splits on '|', trims and lowercases each segment, skips empty ones, and parses each
        /// remaining segment with GetNameValueMap. An empty or all-space input returns an empty
        /// list.
        /// </summary>
        public List<Dictionary<string, string>> GetNameValueMaps(string distinguishedNames)
        {
            List<Dictionary<string, string>> nameValueMaps = new List<Dictionary<string, string>>();
            string distinguishedName = string.Empty;

            for (int i = 0; i < distinguishedNames.Length; i++)
            {
                char c = distinguishedNames[i];
                if (c == '|')
                {
                    distinguishedName = trim(distinguishedName);
                    if (distinguishedName.Length > 0)
                    {
                        var nameValueMap = GetNameValueMap(distinguishedName);
                        nameValueMaps.Add(nameValueMap);
                        distinguishedName = string.Empty;
                    }
                }
                else
                {
                    distinguishedName += c.ToString();
                }
            }
            distinguishedName = trim(distinguishedName);
            if (distinguishedName.Length > 0)
            {
                var nameValueMap = GetNameValueMap(distinguishedName);
                nameValueMaps.Add(nameValueMap);
            }

            return nameValueMaps;
        }

        /// <summary>
        /// Equal counts plus every dn1 key present in dn2 with a case-insensitively equal value
        /// means both maps have the same keys. Attribute order therefore does not matter:
        /// {"cn":"x","o":"y"} matches {"o":"Y","cn":"x"}.
        /// </summary>
        public bool AreMatch(Dictionary<string, string> dn1, Dictionary<string, string> dn2)
        {
            if (dn1.Count != dn2.Count)
            {
                return false;
            }
            foreach (string key in dn1.Keys)
            {
                if (!dn2.ContainsKey(key))
                {
                    return false;
                }
                if (string.Compare(dn1[key], dn2[key], ignoreCase: true) != 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Linear scan that returns at the first match; an empty casDns list always gives false.
        /// </summary>
        public bool HasDistinguishedName(List<Dictionary<string, string>> casDns, Dictionary<string, string> caDn)
        {
            for (int i = 0; i < casDns.Count; i++)
            {
                if (AreMatch(casDns[i], caDn))
                {
                    return true;
                }
            }
            return false;
        }

        private string GetHermesPublicKey()
        {
            return gHermesPublicKey;
        }

        private bool InvalidDomainsSignature()
        {
            return invalidDomainsSignature;
        }

        /// <summary>
        /// Returns true if any stored module has an empty PIN; with no modules stored it returns
        /// false.
        /// </summary>
        public bool MissingPin()
        {
            foreach (string key in gPines.Keys)
            {
                if (gPines[key].pin.Length == 0)
                {
                    return true;
                }
            }
            return false;
        }

        public bool InvalidPin()
        {
            foreach (string key in gPines.Keys)
            {
                if (gPines[key].invalid)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A module seen for the first time gets invalid set to false and a retry count of 0.
        /// </summary>
        public void SetPin(string moduleName, string pin)
        {
            if (!gPines.ContainsKey(moduleName))
            {
                PinInfo pn = new PinInfo();
                pn.invalid = false;
                pn.pin = pin;
                pn.retryCount = 0;
                gPines[moduleName] = pn;
                return;
            }

            PinInfo pinInfo = gPines[moduleName];

            // Resubmitting the same PIN returns early, so an invalid flag set earlier stays set.
            if (pinInfo.pin == pin)
            {
                return;
            }

            pinInfo.pin = "XXXXXXXXXXXX";
            pinInfo.pin = pin;
            // A new PIN clears the invalid flag but leaves retryCount as it was.
            pinInfo.invalid = false;
            gPines[moduleName] = pinInfo;
        }

        public List<string> MissingPines()
        {
            // Unlike MissingPin, this treats a null PIN as missing as well as an empty one.
            return (from p in gPines where string.IsNullOrEmpty(p.Value.pin) select p.Key).ToList();
        }

        public List<string> InvalidPines()
        {
            return (from p in gPines where p.Value.invalid select p.Key).ToList();
        }

        /// <summary>
        /// An unknown module reports 0 retries, the same value a freshly added module starts with.
        /// </summary>
        public int InvalidPinRetries(string moduleName)
        {
            if (!gPines.ContainsKey(moduleName))
            {
                return 0;
            }
            return gPines[moduleName].retryCount;
        }
    }
}
