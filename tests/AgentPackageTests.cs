/*
 * Builds tiny PE32+ images in a temporary folder and checks AgentPackage. EmbedSettings must place
 * the settings text inside the certificate table of a signed base and grow the table's recorded
 * size. It must refuse an image whose certificate directory is empty. HasCertificateTable must
 * answer false for unsigned, non-PE and missing files. SameMeshId must accept a settings id in
 * base64 or 0x hex when it names the same bytes as the group id.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace MeshCentralRouter.Tests
{
    public class AgentPackageTests
    {
        // A minimal PE32+ image; with a table, its certificate table is the last 16 bytes of the file.
        private static byte[] Image(bool signed)
        {
            // The image is 0x200 bytes, plus 16 when signed, so a certificate directory pointing
            // at offset 0x200 with size 16 ends exactly at the end of the file.
            byte[] image = new byte[0x200 + (signed ? 16 : 0)];
            image[0] = (byte)'M'; image[1] = (byte)'Z';
            // In the standard PE layout, the DOS header field at 0x3C points to the PE signature
            // at 0x40. The 20-byte COFF header follows the 4-byte signature, so the optional
            // header starts at 0x40 + 24.
            BitConverter.GetBytes(0x40).CopyTo(image, 0x3C);
            BitConverter.GetBytes(0x4550).CopyTo(image, 0x40);
            int optional = 0x40 + 24;
            BitConverter.GetBytes((ushort)0x20B).CopyTo(image, optional);
            // In a PE32+ optional header, the data directory count sits at offset 108 and the
            // directories start at 112. Each entry is 8 bytes, so the certificate table (entry 4)
            // has its file offset at 112 + 32 and its size at 112 + 36. An unsigned image leaves
            // both zero.
            BitConverter.GetBytes(16).CopyTo(image, optional + 108);
            if (signed)
            {
                BitConverter.GetBytes(0x200).CopyTo(image, optional + 112 + 32);
                BitConverter.GetBytes(16).CopyTo(image, optional + 112 + 36);
            }
            return image;
        }

        private static string Write(string folder, string name, byte[] bytes)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void SettingsGoInsideTheCertificateTable()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "agentpkg-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                byte[] original = Image(true);
                string source = Write(folder, "base.exe", original), target = Path.Combine(folder, "agent.exe");
                string settings = "MeshID=0x0A\r\nMeshServer=wss://127.0.0.1:1/agent.ashx\r\nmeshServiceName=Almetia Mesh Agent\r\n";
                AgentPackage.EmbedSettings(source, target, settings);

                byte[] result = File.ReadAllBytes(target);
                // Reads the size the tool wrote back into the certificate directory; the file must
                // end exactly where the grown table ends.
                int tableSize = BitConverter.ToInt32(result, 0x40 + 24 + 112 + 36);
                Assert.Equal(result.Length, 0x200 + tableSize);
                Assert.Equal(0, tableSize % 8);
                byte[] expected = (byte[])original.Clone();
                BitConverter.GetBytes(tableSize).CopyTo(expected, 0x40 + 24 + 112 + 36);
                // Apart from that size field, everything up to the old end of file must be
                // unchanged, including the original 16 table bytes, so the settings are only
                // appended.
                Assert.Equal(expected, result.Take(original.Length).ToArray());
                // The tail is read backwards: a 10-byte ASCII marker, before it a 4-byte length
                // read with BitConverter, and before that the UTF-8 settings. Here the settings
                // are 90 bytes, so the table grows to at least 16 + 90 + 4 + 10 = 120, which is
                // already a multiple of 8. Any padding the tool adds must lie before the settings
                // for these reads to hold.
                Assert.Equal("AlmetiaMSH", Encoding.ASCII.GetString(result, result.Length - 10, 10));
                int length = BitConverter.ToInt32(result, result.Length - 14);
                Assert.Equal(settings, Encoding.UTF8.GetString(result, result.Length - 14 - length, length));
                Assert.True(AgentPackage.HasCertificateTable(target));
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void UnsignedBaseOrNonPeIsRefused()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "agentpkg-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                string unsigned = Write(folder, "unsigned.exe", Image(false));
                string text = Write(folder, "text.exe", Encoding.ASCII.GetBytes(new string('x', 600)));
                // The unsigned image's certificate directory is zero, so EmbedSettings throws with
                // exactly UnsignedBaseMessage and must leave no output file behind.
                var error = Assert.Throws<InvalidDataException>(() => AgentPackage.EmbedSettings(unsigned, Path.Combine(folder, "out.exe"), "MeshID=1"));
                Assert.Equal(AgentPackage.UnsignedBaseMessage, error.Message);
                Assert.False(File.Exists(Path.Combine(folder, "out.exe")));
                Assert.False(AgentPackage.HasCertificateTable(unsigned));
                Assert.False(AgentPackage.HasCertificateTable(text));
                // A missing path yields false rather than an exception.
                Assert.False(AgentPackage.HasCertificateTable(Path.Combine(folder, "missing.exe")));
            }
            finally { Directory.Delete(folder, true); }
        }

        /// <summary>
        /// The rows show that AAEC in base64 and 0x000102 (with either case of the prefix) name the
        /// same bytes as the group id after mesh//. A different last byte, a group id that isn't
        /// valid base64, or an empty group id gives false instead of throwing.
        /// </summary>
        [Theory]
        [InlineData("AAEC", "mesh//AAEC", true)]
        [InlineData("0x000102", "mesh//AAEC", true)]
        [InlineData("0X000102", "mesh//AAEC", true)]
        [InlineData("0x000103", "mesh//AAEC", false)]
        [InlineData("AAED", "mesh//AAEC", false)]
        [InlineData("0x00", "mesh//not base64!", false)]
        [InlineData("AAEC", "", false)]
        public void SettingsMustNameTheGroup(string settingsId, string meshid, bool same)
        {
            Assert.Equal(same, AgentPackage.SameMeshId(settingsId, meshid));
        }
    }
}
