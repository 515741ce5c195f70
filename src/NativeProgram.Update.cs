// NativeProgram.Update: the output encoding of the update helper process.
using System.Diagnostics;
using System.Text;

namespace MeshCentralRouter
{
    internal static partial class NativeProgram
    {
        /// <summary>
        /// Reads the helper's redirected output and error streams as UTF-8, so Persian text it
        /// writes arrives intact. A shell-executed (elevated) start cannot redirect and is left
        /// unchanged, since Process.Start refuses stream encodings there.
        /// </summary>
        internal static void SetChildEncoding(ProcessStartInfo info)
        {
            if (info == null || info.UseShellExecute) return;
            if (info.RedirectStandardOutput) info.StandardOutputEncoding = Encoding.UTF8;
            if (info.RedirectStandardError) info.StandardErrorEncoding = Encoding.UTF8;
        }
    }
}
