// AgentPackage: the agent executable's package rules - its Authenticode certificate table, the settings embedded in it, and the group id its settings name.
using System;
using System.IO;
using System.Text;

namespace MeshCentralRouter
{
    internal static class AgentPackage
    {
        // The error for a base agent without a certificate table; DeployAgent falls back on it in unsigned test builds.
        internal const string UnsignedBaseMessage = "عامل پایه فاقد جدول امضای معتبر است.";
        private const string SettingsMarker = "AlmetiaMSH";

        /// <summary>
        /// Copies the signed base agent to destination with the settings appended inside its certificate
        /// table, which Authenticode leaves out of the signed hash, so the signature stays valid. The
        /// block is zero padding to 8 bytes, the UTF-8 settings, their length (4 bytes, little-endian)
        /// and the marker "AlmetiaMSH". A base with no table at the end of the file is refused.
        /// </summary>
        internal static void EmbedSettings(string source, string destination, string settings)
        {
            byte[] agent = File.ReadAllBytes(source);
            int entry, offset, size;
            if (!FindCertificateTable(agent, out entry, out offset, out size) || offset + size != agent.Length)
                throw new InvalidDataException(UnsignedBaseMessage);
            byte[] settingsBytes = new UTF8Encoding(false).GetBytes(settings ?? "");
            byte[] marker = Encoding.ASCII.GetBytes(SettingsMarker);
            int used = settingsBytes.Length + 4 + marker.Length;
            int block = (used + 7) / 8 * 8;
            byte[] result = new byte[agent.Length + block];
            Buffer.BlockCopy(agent, 0, result, 0, agent.Length);
            int at = agent.Length + block - used;
            Buffer.BlockCopy(settingsBytes, 0, result, at, settingsBytes.Length);
            Buffer.BlockCopy(BitConverter.GetBytes(settingsBytes.Length), 0, result, at + settingsBytes.Length, 4);
            Buffer.BlockCopy(marker, 0, result, at + settingsBytes.Length + 4, marker.Length);
            Buffer.BlockCopy(BitConverter.GetBytes(size + block), 0, result, entry + 4, 4);
            File.WriteAllBytes(destination, result);
        }

        // True when the file is a PE image with a certificate (Authenticode) table.
        internal static bool HasCertificateTable(string path)
        {
            return !string.IsNullOrEmpty(path) && File.Exists(path) && FindCertificateTable(File.ReadAllBytes(path), out _, out _, out _);
        }

        /// <summary>
        /// Finds a PE image's certificate table: the file offset of its data-directory entry, and the
        /// table's file offset and size. False for a file that is no PE image or has no table.
        /// </summary>
        private static bool FindCertificateTable(byte[] image, out int entry, out int offset, out int size)
        {
            entry = offset = size = 0;
            if (image.Length < 0x40 || image[0] != 'M' || image[1] != 'Z') return false;
            int header = BitConverter.ToInt32(image, 0x3C);
            if (header < 0 || header + 26 > image.Length || BitConverter.ToUInt32(image, header) != 0x4550) return false;
            int optional = header + 24;
            ushort magic = BitConverter.ToUInt16(image, optional);
            int directories = magic == 0x10B ? optional + 96 : magic == 0x20B ? optional + 112 : -1;
            // The certificate table is data directory 4 of NumberOfRvaAndSizes, stored just before them.
            if (directories < 0 || directories + 40 > image.Length || BitConverter.ToInt32(image, directories - 4) < 5) return false;
            entry = directories + 4 * 8;
            offset = BitConverter.ToInt32(image, entry);
            size = BitConverter.ToInt32(image, entry + 4);
            return offset > 0 && size > 0 && (long)offset + size <= image.Length;
        }

        // A settings file names its group by the group's id (after the last '/') or as "0x" and the hex
        // of that id's base64 bytes.
        internal static bool SameMeshId(string settingsId, string meshid)
        {
            string id = (meshid ?? "").Substring((meshid ?? "").LastIndexOf('/') + 1);
            settingsId = settingsId.Trim();
            if (id.Length > 0 && string.Equals(settingsId, id, StringComparison.Ordinal)) return true;
            if (id.Length == 0 || !settingsId.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return false;
            try { return string.Equals(settingsId.Substring(2), BitConverter.ToString(Convert.FromBase64String(id)).Replace("-", ""), StringComparison.OrdinalIgnoreCase); }
            catch (FormatException) { return false; }
        }
    }
}
