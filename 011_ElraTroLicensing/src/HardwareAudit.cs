/*
 * Inspects the local PC and grades it against the install requirements, returning one AuditItem
 * per check in a fixed order: Windows, processor, memory, install-drive free space, computer name
 * and model, then network. Readings come from WMI queries through MachineFingerprint.Wmi, with
 * fallbacks when a query yields nothing. Each item gets a Level from thresholds, and the memory
 * and disk thresholds rise when a local SQL server is needed. Summary turns the finished list into
 * a map from check label to found text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace ElraTro.Licensing
{
    /// <summary>One line of the hardware check: what was found against what is required.</summary>
    public sealed class AuditItem
    {
        public string Check { get; set; } = string.Empty;
        public string Found { get; set; } = string.Empty;
        public string Required { get; set; } = string.Empty;
        public AuditLevel Level { get; set; }
        /// <summary>
        /// Run sets CanOverride for the 64-bit Windows, processor and memory items and leaves it
        /// false for the disk, computer and network items.
        /// </summary>
        public bool CanOverride { get; set; }
    }

    public static class HardwareAudit
    {
        public const double MinRamGb = 4;
        public const double RecommendedRamGb = 8;
        public const double MinFreeDiskGb = 6;
        public const double RecommendedFreeDiskGb = 20;
        public const int MinCores = 2;

        public static List<AuditItem> Run(string installDrive, bool needsLocalSql)
        {
            var items = new List<AuditItem>();

            // --- Windows: build, bitness.
            var os = MachineFingerprint.Wmi("SELECT Caption FROM Win32_OperatingSystem", "Caption") ?? Environment.OSVersion.VersionString;
            // If WMI gives no usable number, TryParse fails and the build from
            // Environment.OSVersion is used instead.
            var build = int.TryParse(MachineFingerprint.Wmi("SELECT BuildNumber FROM Win32_OperatingSystem", "BuildNumber"), out var b) ? b : Environment.OSVersion.Version.Build;
            var x64 = Environment.Is64BitOperatingSystem;
            // A 32-bit OS fails outright and cannot be overridden. On 64-bit, build 17763 or later
            // is Ok, 14393 to 17762 is Warn, and anything older fails; for example, build 15063
            // gives Warn.
            items.Add(new AuditItem
            {
                Check = "Windows version",
                Found = $"{os.Replace("Microsoft ", "")} (build {build}, {(x64 ? "64-bit" : "32-bit")})",
                Required = "Windows 10/11, 64-bit",
                Level = !x64 ? AuditLevel.Fail : build >= 17763 ? AuditLevel.Ok : build >= 14393 ? AuditLevel.Warn : AuditLevel.Fail,
                CanOverride = x64,
            });

            // --- Processor cores.
            var cpu = (MachineFingerprint.Wmi("SELECT Name FROM Win32_Processor", "Name") ?? "Unknown processor").Trim();
            // ProcessorCount counts logical processors. Four or more is Ok, 2 or 3 is Warn, and 1
            // fails.
            var cores = Environment.ProcessorCount;
            items.Add(new AuditItem
            {
                Check = "Processor",
                Found = $"{cores} cores - {cpu.Replace("(R)", "").Replace("(TM)", "").Replace(" CPU", "")}",
                Required = $"{MinCores}+ cores (4+ best)",
                Level = cores >= 4 ? AuditLevel.Ok : cores >= MinCores ? AuditLevel.Warn : AuditLevel.Fail,
                CanOverride = true,
            });

            // --- RAM.
            double ramGb = double.TryParse(MachineFingerprint.Wmi("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem", "TotalPhysicalMemory"), out var ram)
                ? Math.Round(ram / 1024 / 1024 / 1024, 1, MidpointRounding.AwayFromZero) : 0;
            var ramMin = needsLocalSql ? RecommendedRamGb : MinRamGb;
            // TotalPhysicalMemory is in bytes and is rounded to one decimal GB. An unreadable
            // value becomes 0 and is graded Warn rather than Fail. Both limits get 0.3 GB of
            // slack: with local SQL, 7.8 GB meets 8 - 0.3 = 7.7 and is Ok, 6 GB only meets 4 - 0.3
            // = 3.7 and is Warn, and 3.5 GB fails.
            items.Add(new AuditItem
            {
                Check = "Memory (RAM)",
                Found = ramGb > 0 ? $"{ramGb:0.#} GB" : "Unknown",
                Required = needsLocalSql ? $"{RecommendedRamGb:0} GB ({MinRamGb:0} GB min.)" : $"{MinRamGb:0} GB",
                Level = ramGb == 0 ? AuditLevel.Warn : ramGb >= ramMin - 0.3 ? AuditLevel.Ok : ramGb >= MinRamGb - 0.3 ? AuditLevel.Warn : AuditLevel.Fail,
                CanOverride = true,
            });

            // --- Free space on the install drive; the SQL files need the headroom too.
            var needDisk = needsLocalSql ? 10 : 6;
            // Only the first character of installDrive is used as the drive letter, with C when it
            // is null or empty. Any exception from an unknown or unready drive lands in the catch,
            // which records a Fail item.
            try
            {
                var d = new System.IO.DriveInfo(string.IsNullOrEmpty(installDrive) ? "C" : installDrive.Substring(0, 1));
                double free = Math.Round(d.AvailableFreeSpace / 1024d / 1024 / 1024, 1, MidpointRounding.AwayFromZero);
                // Free space of 20 GB or more is Ok, at least needDisk (10 with local SQL,
                // otherwise 6) is Warn, and anything below fails. So 8 GB free fails with local
                // SQL and only warns without it.
                items.Add(new AuditItem
                {
                    Check = "Free disk space (" + d.Name.TrimEnd('\\') + ")",
                    Found = $"{free:0.#} GB free of {d.TotalSize / 1024d / 1024 / 1024:0} GB",
                    Required = $"{needDisk} GB ({RecommendedFreeDiskGb} GB best)",
                    Level = free >= RecommendedFreeDiskGb ? AuditLevel.Ok : free >= needDisk ? AuditLevel.Warn : AuditLevel.Fail,
                });
            }
            catch
            {
                items.Add(new AuditItem { Check = "Free disk space", Found = "Could not read the drive", Required = $"{needDisk} GB", Level = AuditLevel.Fail });
            }

            // --- Make/model and hostname.
            var maker = MachineFingerprint.Wmi("SELECT Manufacturer FROM Win32_ComputerSystem", "Manufacturer");
            var model = MachineFingerprint.Wmi("SELECT Model FROM Win32_ComputerSystem", "Model");
            // Null maker and model concatenate as empty strings, and the Trim strips the leftover
            // " - " so only the machine name remains.
            items.Add(new AuditItem { Check = "Computer", Found = (Environment.MachineName + " - " + maker + " " + model).Trim(' ', '-'), Required = "-", Level = AuditLevel.Info });

            // --- Network.
            var net = NetworkInterface.GetIsNetworkAvailable();
            // GetIsNetworkAvailable only reports that some network interface is up. It does not
            // test whether the internet or the licence server can be reached.
            items.Add(new AuditItem { Check = "Network", Found = net ? "Connected" : "No network connection", Required = "Internet", Level = net ? AuditLevel.Ok : AuditLevel.Fail });

            return items;
        }

        /// <summary>
        /// Grouping by Check stops ToDictionary from throwing on repeated labels; the first item's
        /// Found wins.
        /// </summary>
        public static Dictionary<string, string> Summary(IEnumerable<AuditItem> items) =>
            items.GroupBy(i => i.Check).ToDictionary(g => g.Key, g => g.First().Found);
    }
}
