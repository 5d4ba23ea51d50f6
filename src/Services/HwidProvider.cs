using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;

namespace JalraVo.Services
{
    /// <summary>
    /// HWID REAL invertido con el servidor.
    /// Es DETERMINISTA desde atributos estables del hardware.
    /// DEBE COINCIDIR BYTE A BYTE con el Python del server: "V2|{smbios}|{board}|{cpu}|
    /// {disco}|{volSerial}|{mac_fisica_sin_dos_puntos}|{machineGuid}|{cores}|{APP_SECRET}",
    /// SHA256 → [:32].uppercase(). El APP_SECRET es público (está compilado en el binario).
    /// </summary>
    public static class HwidProvider
    {
        /// <summary>
        /// Holds the first computed fingerprint for the rest of the process, so later calls skip
        /// the registry, network and firmware reads.
        /// </summary>
        private static string _cachedHwid;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetVolumeInformationW(
            string lpRootPathName,
            StringBuilder lpVolumeNameBuffer, int nVolumeNameSize,
            out uint lpVolumeSerialNumber,
            out uint lpMaximumComponentLength,
            out uint lpFileSystemFlags,
            StringBuilder lpFileSystemNameBuffer, int nFileSystemNameSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetSystemFirmwareTable(
            uint firmwareTableProviderSignature,
            uint firmwareTableID,
            [Out] byte[] pFirmwareTableBuffer,
            uint bufferSize);

        /// <summary>Serial de volumen de la unidad del sistema.</summary>
        private static string GetSystemVolumeSerial()
        {
            try
            {
                uint serial, _maxComp, _fsFlags;
                bool ok = GetVolumeInformationW(
                    System.IO.Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\",
                    null, 0,
                    out serial, out _maxComp, out _fsFlags,
                    null, 0);
                // X8 always gives 8 uppercase hex digits with leading zeros, so 0x1A2B becomes
                // 00001A2B, the same width as the fallback below.
                if (ok) return serial.ToString("X8");
            }
            catch { /* silent */ }
            // Any failure falls back to this fixed value, so the fingerprint is still built, just
            // without a volume-specific part.
            return "00000000";
        }

        /// <summary>Hash compacto del SMBIOS en bruto (sin parsear estructura DMI — el blob
        /// entero ya es una foto determinista de placa/BIOS/serial fabricante).</summary>
        private static string GetRawSmbiosHash()
        {
            try
            {
                const uint RSMB = 0x52534D42;
                // A null buffer with size 0 asks only for the required size. The bounds turn away
                // empty or implausible tables before anything is allocated.
                uint size = GetSystemFirmwareTable(RSMB, 0, null, 0);
                if (size > 16 && size < 256 * 1024)
                {
                    byte[] buf = new byte[(int)size];
                    uint read = GetSystemFirmwareTable(RSMB, 0, buf, size);
                    // Only a complete read is hashed. The first 16 hex characters are the first 8
                    // bytes of the SHA-256.
                    if (read == size) return Convert.ToHexString(SHA256.HashData(buf))[..16];
                }
            }
            catch { /* silent */ }
            return "NOSMBIOS";
        }

        private static string ReadRegString(string keyPath, string valueName)
        {
            try
            {
                // A missing key or value yields an empty string rather than an exception. The
                // callers keep their pipe separators, so field positions in the raw string do not
                // move.
                return Microsoft.Win32.Registry.GetValue(keyPath, valueName, null)?
                    .ToString()?.Trim() ?? "";
            }
            catch { return ""; }
        }

        /// <summary>MAC física mínima del adaptador primario no virtual.</summary>
        private static string GetPrimaryPhysicalMac()
        {
            try
            {
                // Sorting by name makes the choice independent of enumeration order. The first
                // adapter that passes every filter wins.
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
                    .OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase))
                {
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    var desc = (nic.Description ?? "").ToLowerInvariant();
                    // The description is lowercased first, so these substring checks ignore case.
                    if (desc.Contains("virtual") || desc.Contains("vmware") ||
                        desc.Contains("vbox") || desc.Contains("hyper-v") ||
                        desc.Contains("tap-") || desc.Contains("wireguard") ||
                        desc.Contains("radmin") || desc.Contains("hamachi") ||
                        desc.Contains("zerotier")) continue;
                    var b = nic.GetPhysicalAddress().GetAddressBytes();
                    // At least 6 bytes and not all zero are required. Convert.ToHexString gives
                    // uppercase hex with no separators.
                    if (b.Length >= 6 && b.Any(x => x != 0x00)) return Convert.ToHexString(b); // "ABCDEF123456" (6 bytes hex, sin separadores — convención del server)
                }
            }
            catch { /* silent */ }
            // With no qualifying adapter, the MAC field is empty and sits between two pipes.
            return "";
        }

        /// <summary>Obtiene el fingerprint de máquina (32 hex uppercase) — determinista
        /// (ver doc de la clase).</summary>
        public static string Get()
        {
            if (!string.IsNullOrEmpty(_cachedHwid)) return _cachedHwid;

            // 1) MachineGuid de registro — estable en la misma instalación de Windows.
            const string cryptoKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography";
            string machineGuid = ReadRegString(cryptoKey, "MachineGuid"); // p.ej. "a123..." UUID-ish

            // 2) CPU — nombre + identifier (clave CentralProcessor de registro, estable).
            const string cpuKey = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0";
            string cpu = ReadRegString(cpuKey, "ProcessorNameString") + "|" +
                         ReadRegString(cpuKey, "Identifier");

            // 3) Placa madre / fabricante + producto (clave BIOS de registro).
            const string biosKey = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";
            string baseboard = ReadRegString(biosKey, "BaseBoardManufacturer") + "|" +
                               ReadRegString(biosKey, "BaseBoardProduct") + "|" +
                               ReadRegString(biosKey, "SystemProductName");

            // 4) Disco físico — serial + identifier del primer disco SCSI en registro.
            const string diskKey = @"HKEY_LOCAL_MACHINE\HARDWARE\DEVICEMAP\Scsi\Scsi Port 0\Scsi Bus 0\Target Id 0\Logical Unit Id 0";
            string diskSerial = ReadRegString(diskKey, "SerialNumber") + "|" +
                                ReadRegString(diskKey, "Identifier");

            // SMBIOS en bruto (hash compacto).
            string smbios = GetRawSmbiosHash();

            // 5) Serial de volumen del sistema.
            string volSerial = GetSystemVolumeSerial();

            // 6) MAC fisica minima del adaptador primario no virtual.
            string primaryMac = GetPrimaryPhysicalMac();

            // String base — formato del server (cadena Python).
            string rawString = $"V2|{smbios}|{baseboard}|{cpu}|{diskSerial}|{volSerial}|{primaryMac}|{machineGuid}|{Environment.ProcessorCount}|JalraVo";

            // SHA-256 gives 32 bytes, or 64 uppercase hex characters. Keeping the first 32
            // characters matches the server's [:32].upper().
            _cachedHwid = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rawString))).Substring(0, 32);
            return _cachedHwid;
        }
    }
}
