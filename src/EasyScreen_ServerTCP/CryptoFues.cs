/*
 * Writes and checks a one-line signed record of the form date|count|machineId|sig that is bound to
 * the current machine. WriteFuesFile builds the payload from the date, the count and
 * GetMachineId(). It signs that payload with HMAC-SHA256, keyed by Notifbox.GetAesKey(), and
 * writes the line. ReadFuesFile trims the file and passes it to ReadFromString. ReadFromString
 * splits the fields, compares the stored machine id with the local one, recomputes the HMAC and
 * compares it in constant time. It reports failures as a reason string instead of throwing, so a
 * record validates only where GetMachineId returns the same value it had at write time.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Net.NetworkInformation;

using Microsoft.Win32;

namespace EasyScreen_ServerTCP
{
    internal static class CryptoFues
    {
        /// <summary>
        /// Read once, when the class is first used; GetAesKeyBytes hands back this same array
        /// instance, not a copy.
        /// </summary>
        private static readonly byte[] AesKey = EasyScreen_ServeurK.Notifbox.GetAesKey();

        public static byte[] GetAesKeyBytes()
        {
            return AesKey;
        }


        // Try to read a stable machine identifier.
        // Windows primary: HKLM SOFTWARE\Microsoft\Cryptography MachineGuid
        // fallback: MAC addresses + machine name
        public static string GetMachineId()
        {
            // Windows registry preferred
            if (OperatingSystem.IsWindows())
            {
                // Registry access can throw, for example on missing permissions; any exception
                // falls through to the hardware-based fallback below.
                try
                {
                    using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    if (key != null)
                    {
                        // The `as string` cast yields null when the value is missing or not a
                        // string, which also leads to the fallback.
                        var guid = key.GetValue("MachineGuid") as string;
                        if (!string.IsNullOrWhiteSpace(guid))
                            return guid;
                    }
                }
                catch
                {
                    // ignore registry errors
                }
            }

            // Fallback: gather MAC addresses and machine name, then hash them
            try
            {
                // Builds each non-empty MAC followed by ';', then the machine name, e.g. two
                // adapters on host PC1 give "AABBCCDDEEFF;112233445566;PC1".
                var sb = new System.Text.StringBuilder();

                // The id depends on this enumeration and on the set of adapters, so adding,
                // removing or reordering interfaces yields a different id.
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    var mac = ni.GetPhysicalAddress()?.ToString();
                    if (!string.IsNullOrWhiteSpace(mac))
                    {
                        sb.Append(mac).Append(';');
                    }
                }

                sb.Append(Environment.MachineName ?? "unknown");

                if (sb.Length > 0)
                {
                    using var sha = SHA256.Create();
                    var bytes = Encoding.UTF8.GetBytes(sb.ToString());
                    var hash = sha.ComputeHash(bytes);
                    // A 32-byte SHA-256 digest always encodes to 44 Base64 characters.
                    return Convert.ToBase64String(hash);
                }
            }
            catch
            {
                // ignore
            }

            // last resort
            return Environment.MachineName ?? "unknown";
        }

        // Helper: HMAC key used to sign the fues file
        private static byte[] GetHmacKey()
        {
            // The HMAC key comes from the same source as the AES key.
            return EasyScreen_ServeurK.Notifbox.GetAesKey();
        }

        // Compute HMAC-SHA256 base64 of given UTF8 string using hmac key
        private static string ComputeHmacBase64(string data, byte[] key)
        {
            byte[] dataBytes = Encoding.UTF8.GetBytes(data);
            using var hm = new HMACSHA256(key);
            byte[] mac = hm.ComputeHash(dataBytes);
            return Convert.ToBase64String(mac);
        }

        // Constant-time comparison of base64 strings (decodes to bytes first)
        private static bool CryptographicEquals(string a, string b)
        {
            try
            {
                byte[] ab = Convert.FromBase64String(a);
                byte[] bb = Convert.FromBase64String(b);
                // A length mismatch returns early; only byte contents are compared in constant
                // time.
                if (ab.Length != bb.Length) return false;
                int diff = 0;
                // XOR differences are OR-accumulated, so the loop runs over every byte whatever
                // the position of the first mismatch.
                for (int i = 0; i < ab.Length; i++) diff |= ab[i] ^ bb[i];
                return diff == 0;
            }
            catch
            {
                // Invalid Base64 in either string counts as a mismatch, so a garbled signature
                // yields "sig_invalid".
                return false;
            }
        }

        /// <summary>
        /// Read file and return tuple (ok, dateStr, compliteCount, reason)
        /// reason examples: "ok", "notfound", "empty", "badformat", "sig_invalid", "machine_mismatch", "exception"
        /// </summary>
        public static (bool ok, string date, int count, string reason) ReadFuesFile(string path)
        {
            if (!File.Exists(path))
                return (false, string.Empty, 0, "notfound");

            try
            {
                // Trim drops a trailing newline so the signature field parses exactly.
                string raw = File.ReadAllText(path).Trim();
                return ReadFromString(raw);
            }
            catch (Exception ex)
            {
                return (false, string.Empty, 0, "exception:" + ex.Message);
            }
        }

        public static (bool ok, string date, int count, string reason) ReadFromString(string raw)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(raw))
                    return (false, string.Empty, 0, "empty");

                // Fields after the fourth are ignored; a '|' inside the date would shift every
                // later field.
                string[] parts = raw.Trim().Split('|');

                // Expect at least 4 parts: date|count|machineId|sig
                if (parts.Length < 4)
                    return (false, string.Empty, 0, "badformat");

                string date = parts[0];
                // The payload is rebuilt from the parsed int, so a stored count "007" becomes "7"
                // when signed and fails the signature check.
                if (!int.TryParse(parts[1], out int count))
                    return (false, date, 0, "badcount");

                string machineId = parts[2];
                string sig = parts[3];

                // check machine id
                string localMachine = GetMachineId();
                // The machine id matches case-insensitively, but the HMAC is computed over the
                // stored spelling.
                if (!string.Equals(machineId, localMachine, StringComparison.OrdinalIgnoreCase))
                    return (false, date, count, "machine_mismatch");

                // check signature (hmac include date|count|machineId)
                string payload = $"{date}|{count}|{machineId}";
                string expectedSigBase64 = ComputeHmacBase64(payload, GetHmacKey());
                if (!CryptographicEquals(expectedSigBase64, sig))
                    return (false, date, count, "sig_invalid");

                return (true, date, count, "ok");
            }
            catch (Exception ex)
            {
                return (false, string.Empty, 0, "exception:" + ex.Message);
            }
        }

        /// <summary>
        /// Write fues file: writes a single-line string date|count|machineId|sig
        /// Machine ID is automatically retrieved.
        /// </summary>
        public static bool WriteFuesFile(string path, string date, int count)
        {
            try
            {
                string machineId = GetMachineId();
                string payload = $"{date}|{count}|{machineId}";
                string sigBase64 = ComputeHmacBase64(payload, GetHmacKey());
                string single = payload + "|" + sigBase64;

                // Overwrites any existing file and writes no trailing newline; any I/O error
                // returns false.
                File.WriteAllText(path, single);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
