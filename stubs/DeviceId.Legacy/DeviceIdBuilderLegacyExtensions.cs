// Stand-in for the DeviceIdBuilder extension methods of DeviceId 5.x that LicenseManager calls and that the
// served DeviceId 6.x no longer has: AddProcessorId, AddMotherboardSerialNumber, AddSystemDriveSerialNumber,
// AddSystemUUID, AddOSInstallationID. Each adds one component to the builder of the served package, read
// from what this machine offers: on Windows from WMI and the registry (as 5.x did), elsewhere from
// /proc, /sys and /etc. A value the machine does not offer is left empty, so the hash is built from the
// rest (the IDs differ from those 5.x computed, so licences bound to 5.x IDs do not carry over).
using System;
using System.IO;
using System.Linq;
using System.Management;
using DeviceId.Components;
using Microsoft.Win32;

namespace DeviceId
{
    public static class DeviceIdBuilderLegacyExtensions
    {
        private static bool IsWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        public static DeviceIdBuilder AddProcessorId(this DeviceIdBuilder builder)
        {
            return builder.AddComponent("ProcessorId", new DeviceIdComponent(() =>
                IsWindows ? Wmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId") : LinuxProcessorId()));
        }

        public static DeviceIdBuilder AddMotherboardSerialNumber(this DeviceIdBuilder builder)
        {
            return builder.AddComponent("MotherboardSerialNumber", new DeviceIdComponent(() =>
                IsWindows ? Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber") : ReadFirstFile("/sys/class/dmi/id/board_serial")));
        }

        public static DeviceIdBuilder AddSystemDriveSerialNumber(this DeviceIdBuilder builder)
        {
            return builder.AddComponent("SystemDriveSerialNumber", new DeviceIdComponent(() =>
                IsWindows ? WindowsSystemDriveSerialNumber() : LinuxSystemDriveSerialNumber()));
        }

        public static DeviceIdBuilder AddSystemUUID(this DeviceIdBuilder builder)
        {
            return builder.AddComponent("SystemUUID", new DeviceIdComponent(() =>
                IsWindows ? Wmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID") : ReadFirstFile("/sys/class/dmi/id/product_uuid")));
        }

        public static DeviceIdBuilder AddOSInstallationID(this DeviceIdBuilder builder)
        {
            return builder.AddComponent("OSInstallationID", new DeviceIdComponent(() =>
                IsWindows ? WindowsMachineGuid() : ReadFirstFile("/etc/machine-id", "/var/lib/dbus/machine-id")));
        }

        /// <summary>The values of one WMI property over all instances, joined by ','; "" if none.</summary>
        private static string Wmi(string query, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(query))
                using (var results = searcher.Get())
                {
                    return string.Join(",", results.Cast<ManagementBaseObject>()
                        .Select(o => o[property] == null ? "" : o[property].ToString().Trim())
                        .Where(v => v.Length > 0));
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>Serial number of the physical disk that holds the Windows system drive.</summary>
        private static string WindowsSystemDriveSerialNumber()
        {
            try
            {
                string drive = Path.GetPathRoot(Environment.SystemDirectory).TrimEnd('\\');
                using (var partitions = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + drive + "'} WHERE ResultClass = Win32_DiskPartition"))
                {
                    foreach (ManagementBaseObject partition in partitions.Get())
                    {
                        using (var disks = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partition["DeviceID"] + "'} WHERE ResultClass = Win32_DiskDrive"))
                        {
                            foreach (ManagementBaseObject disk in disks.Get())
                            {
                                object serial = disk["SerialNumber"];
                                if (serial != null) return serial.ToString().Trim();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return "";
        }

        private static string WindowsMachineGuid()
        {
            try
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    return key?.GetValue("MachineGuid")?.ToString() ?? "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>The fields of the first processor in /proc/cpuinfo that do not change while it runs.</summary>
        private static string LinuxProcessorId()
        {
            try
            {
                string[] keys = { "vendor_id", "cpu family", "model", "model name", "stepping", "CPU implementer", "CPU architecture", "CPU variant", "CPU part", "CPU revision" };
                var values = File.ReadAllLines("/proc/cpuinfo")
                    .TakeWhile(line => line.Trim().Length > 0)
                    .Select(line => line.Split(new[] { ':' }, 2))
                    .Where(parts => parts.Length == 2 && keys.Contains(parts[0].Trim()))
                    .Select(parts => parts[0].Trim() + "=" + parts[1].Trim());
                return string.Join(";", values);
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>Serial number of the disk that holds the root file system, from /sys/block.</summary>
        private static string LinuxSystemDriveSerialNumber()
        {
            try
            {
                string device = null;
                foreach (string line in File.ReadAllLines("/proc/self/mounts"))
                {
                    string[] parts = line.Split(' ');
                    if (parts.Length > 1 && parts[1] == "/" && parts[0].StartsWith("/dev/")) device = parts[0];
                }
                if (device == null) return "";
                // /dev/sda2 -> sda, /dev/nvme0n1p2 -> nvme0n1, /dev/mmcblk0p1 -> mmcblk0
                string name = Path.GetFileName(device);
                string disk = Directory.GetDirectories("/sys/block").Select(Path.GetFileName)
                    .Where(d => name.StartsWith(d)).OrderByDescending(d => d.Length).FirstOrDefault();
                if (disk == null) return "";
                return ReadFirstFile("/sys/block/" + disk + "/device/serial", "/sys/block/" + disk + "/serial",
                                     "/sys/block/" + disk + "/device/wwid", "/sys/block/" + disk + "/wwid");
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>The trimmed contents of the first of the files that exists and is readable; "" if none.</summary>
        private static string ReadFirstFile(params string[] paths)
        {
            foreach (string path in paths)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        string value = File.ReadAllText(path).Trim();
                        if (value.Length > 0) return value;
                    }
                }
                catch (Exception)
                {
                    // not readable for this user
                }
            }
            return "";
        }
    }
}
