using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace CADHealthMonitor.License
{
    /// <summary>
    /// Generates a hardware-locked machine fingerprint.
    /// Combines CPU ID, motherboard serial, and disk serial into a 16-hex-char ID grouped as XXXX-XXXX-XXXX-XXXX.
    /// Survives OS reinstalls (tied to hardware, not software settings).
    /// </summary>
    public static class MachineFingerprint
    {
        /// <summary>
        /// Get a unique machine ID based on physical hardware.
        /// Falls back gracefully if some hardware queries fail.
        /// </summary>
        public static string ComputeFingerprint()
        {
            string cpuId = GetCpuId();
            string motherboardId = GetMotherboardId();
            string diskId = GetBootDiskId();

            // Component order and the '|' separator define the ID; changing either gives every
            // machine a new ID, invalidating issued keys and trial files.
            string combined = $"{cpuId}|{motherboardId}|{diskId}";
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(combined));
            
            // Take first 16 hex chars as a human-readable fingerprint
            string fingerprint = Convert.ToHexString(hash)[..16].ToUpperInvariant();
            // 16 uppercase hex chars split into four groups, e.g. "1A2B-3C4D-5E6F-7081".
            return $"{fingerprint[..4]}-{fingerprint[4..8]}-{fingerprint[8..12]}-{fingerprint[12..16]}";
        }

        /// <summary>Get the machine ID (same value as ComputeFingerprint)</summary>
        public static string GetFingerprint()
        {
            return ComputeFingerprint();
        }

        private static string GetCpuId()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
                foreach (ManagementBaseObject obj in searcher.Get())
                {
                    // Only the first processor returned by WMI is used.
                    return obj["ProcessorId"]?.ToString() ?? "UNKNOWN_CPU";
                }
            }
            catch { /* WMI not accessible — use fallback */ }
            // This fallback depends on the machine name, so renaming the computer changes the
            // fingerprint whenever WMI fails.
            return "FALLBACK_CPU_" + Environment.MachineName;
        }

        private static string GetMotherboardId()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
                foreach (ManagementBaseObject obj in searcher.Get())
                {
                    string serial = obj["SerialNumber"]?.ToString()?.Trim();
                    // Common firmware placeholder serials are skipped so unrelated boards do not
                    // share a value.
                    if (!string.IsNullOrEmpty(serial) && serial != "To be filled by O.E.M." && serial != "Default string")
                        return serial;
                }
            }
            catch { }
            return "FALLBACK_MB_" + Environment.MachineName;
        }

        private static string GetBootDiskId()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "SELECT SerialNumber FROM Win32_PhysicalMedia WHERE SerialNumber IS NOT NULL AND SerialNumber <> ''");
                // The first non-empty serial in query order is used.
                foreach (ManagementBaseObject obj in searcher.Get())
                {
                    string serial = obj["SerialNumber"]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(serial))
                        return serial;
                }
            }
            catch { }
            return "FALLBACK_DISK_" + Environment.MachineName;
        }
    }
}
