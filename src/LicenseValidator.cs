/*
 * Checks whether a Base64 license key is an RSA signature, under the embedded public key, over one
 * of this machine's MAC addresses. GetMacAddresses collects the 12-hex-digit addresses of
 * non-loopback, non-tunnel interfaces. IsValidLicenseKey builds "MAC:suffix" text for each address
 * and passes it to VerifySignature, which tries three SHA-256 verification calls in turn.
 * GetMacAddressFormatted shows the first collected address with colons for display. No state is
 * kept between calls, and the address list is read anew each time.
 */
namespace Licensing
{
    using System;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Security.Cryptography;
    using System.Text;

    internal static class LicenseValidator
    {
        // Oeffentlicher Schluessel (RSA/SHA256) zur Verifikation des Lizenzschluessels.
        private const string PublicKeyXml =
            "<RSAKeyValue><Modulus>pnzq//QhJSxKYOkiFDxanQSHpKUDs5kIyrd7yWUOnieEKOpvoRavgMfpm9z14H3DyMsDyVaI2tDYPcBMXP2bIecFwkHvEDEYmCvuDsQwTCzeUR4RObCVNwIzK83mfNsChARedaDw7i5ZV7OdXYiDT1nGcpA4eE44k7NHCHLppL7KartjpnCe+9Q20HR6HHwX/MVUmPYois+7SZE7oSS1V3v5u1oV/eE77qhMVfuYH+QaoadjgNj4jSLHSG9V32qSZcGx6JMVy+7Ng+oxLka/AkrYk0TcwGLTd6mhZaRsrfqMiRuI9MEsfTIbLTBjm8d8P3mXD1eloWq7x5jPOwK6rQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Appended after a colon to each MAC to form the signed text, so changing it invalidates
        /// every key already issued.
        /// </summary>
        public const string HashSuffix = "LanraBex_KEBA";

        public static bool IsValidLicenseKey(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey)) return false;
            try
            {
                // Trim drops surrounding whitespace; malformed Base64 throws FormatException,
                // which the catch below turns into false.
                byte[] signature = Convert.FromBase64String(licenseKey.Trim());
                string[] macs = GetMacAddresses();
                // A machine with no qualifying interface can never validate a key.
                if (macs == null || macs.Length == 0) return false;

                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKeyXml);
                    // One matching address is enough, so the key stays valid on any machine that
                    // has the licensed adapter, whatever order the adapters are listed in.
                    foreach (string mac in macs)
                    {
                        string data = mac.ToUpperInvariant() + ":" + HashSuffix;
                        byte[] dataBytes = Encoding.UTF8.GetBytes(data);
                        if (VerifySignature(rsa, dataBytes, signature))
                            return true;
                    }
                }
                return false;
            }
            catch
            {
                // Any exception, whether from key loading, encoding or crypto, yields false
                // instead of propagating.
                return false;
            }
        }

        // Signaturpruefung mit mehreren Varianten nacheinander.
        private static bool VerifySignature(RSACryptoServiceProvider rsa, byte[] dataBytes, byte[] signature)
        {
            string oidSha256 = "2.16.840.1.101.3.4.2.1"; // OID SHA-256
            // Each form is wrapped in its own try, so an exception in one still lets the next run;
            // the first success returns true.
            try
            {
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(dataBytes);
                    // VerifyHash takes the precomputed digest plus the algorithm OID and checks a
                    // PKCS#1 v1.5 signature.
                    if (rsa.VerifyHash(hash, oidSha256, signature))
                        return true;                       // Hash mit OID
                }
            }
            catch { /* fall back */ }

            try
            {
                using (SHA256 sha256 = SHA256.Create())
                {
                    if (rsa.VerifyData(dataBytes, sha256, signature))
                        return true;                       // Daten mit Hash-Objekt
                }
            }
            catch { /* fall back */ }

            try
            {
                // This third form names the hash by the OID that CryptoConfig maps from "SHA256".
                if (rsa.VerifyData(dataBytes,
                                   (string)System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"),
                                   signature))
                    return true;
            }
            catch { /* nichts */ }

            // Reached only when all three forms fail or throw.
            return false;
        }

        public static string GetMacAddressFormatted()
        {
            try
            {
                string[] macs = GetMacAddresses();
                if (macs != null && macs.Length > 0)
                {
                    string mac = macs[0];
                    StringBuilder formatted = new StringBuilder();
                    for (int i = 0; i < mac.Length; i++)
                    {
                        // Puts a colon before every even index except 0, e.g. "AABBCCDDEEFF"
                        // becomes "AA:BB:CC:DD:EE:FF".
                        if (i > 0 && i % 2 == 0)
                            formatted.Append(':');
                        formatted.Append(mac[i]);
                    }
                    return formatted.ToString();
                }
            }
            catch { /* nichts */ }
            // Shown when no address is found or enumeration throws.
            return "UNBEKANNT";
        }

        private static string[] GetMacAddresses()
        {
            try
            {
                // Keeps only six-byte, not-all-zero addresses. PhysicalAddress.ToString gives hex
                // digits without separators, and Distinct drops adapters that share an address.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                  && nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                                  && nic.GetPhysicalAddress() != null
                                  && nic.GetPhysicalAddress().GetAddressBytes().Length == 6
                                  && nic.GetPhysicalAddress().GetAddressBytes().Any(b => b != 0))
                    .Select(nic => nic.GetPhysicalAddress().ToString().ToUpperInvariant())
                    .Where(mac => !string.IsNullOrEmpty(mac) && mac.Length == 12)
                    .Distinct()
                    .ToArray();
            }
            catch
            {
                // A failure while enumerating interfaces is treated the same as finding no
                // addresses.
                return new string[0];
            }
        }
    }

}
