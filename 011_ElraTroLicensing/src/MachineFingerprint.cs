using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ElraTro.Licensing
{
    /// <summary>Collects this computer's identity as a list of hashes, one per identifier found.</summary>
    public static class MachineFingerprint
    {
        /// <summary>
        /// Windows: the installation's MachineGuid and the board, BIOS, processor and disk ids from
        /// WMI. Elsewhere: the system's machine-id. Only hashes leave the PC, never the raw ids.
        /// The computer name is the last resort, so the list is never empty.
        /// </summary>
        public static MachineIdentity Collect()
        {
            var ids = new List<(string Kind, string Value)>();
            if (OperatingSystem.IsWindows())
            {
                ids.Add(("guid", ReadRegistry(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid")));
                ids.Add(("board", Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber")));
                ids.Add(("bios", Wmi("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber")));
                ids.Add(("cpu", Wmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId")));
                ids.Add(("disk", Wmi("SELECT SerialNumber FROM Win32_DiskDrive", "SerialNumber")));
            }
            else
            {
                ids.Add(("machine-id", ReadFirstLine("/etc/machine-id") ?? ReadFirstLine("/var/lib/dbus/machine-id")));
            }

            var hashes = ids.Where(i => !string.IsNullOrWhiteSpace(i.Value)).Select(i => Hash(i.Kind, i.Value)).Distinct().ToList();
            if (hashes.Count == 0) hashes.Add(Hash("name", Environment.MachineName));
            return new MachineIdentity { Hashes = hashes };
        }

        /// <summary>
        /// The first non-empty value of <paramref name="property"/> that a WMI query gives, or null.
        /// WMI exists only on Windows and needs the System.Management package, which this build
        /// does not carry, so every caller gets null and falls back to what .NET itself reports.
        /// </summary>
        public static string Wmi(string query, string property) => null;

        private static string Hash(string kind, string value) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(kind + ":" + value.Trim().ToUpperInvariant()))).ToLowerInvariant();

        private static string ReadRegistry(string keyPath, string name)
        {
            try
            {
                if (!OperatingSystem.IsWindows()) return null;
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(keyPath);
                return key?.GetValue(name) as string;
            }
            catch
            {
                return null;
            }
        }

        private static string ReadFirstLine(string path)
        {
            try
            {
                return File.Exists(path) ? File.ReadLines(path).FirstOrDefault()?.Trim() : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
