// SecureStringExtensions: passwords between string and SecureString, as the sign-in page uses them.
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace MeshCentralRouter
{
    internal static class SecureStringExtensions
    {
        public static SecureString ToSecureString(this string text)
        {
            SecureString secure = new SecureString();
            foreach (char c in text ?? "") secure.AppendChar(c);
            return secure;
        }

        // A copy, which the caller may dispose on its own.
        public static SecureString ToSecureString(this SecureString secure)
        {
            return secure == null ? new SecureString() : secure.Copy();
        }

        public static string PlainText(this SecureString secure)
        {
            if (secure == null || secure.Length == 0) return "";
            IntPtr text = Marshal.SecureStringToGlobalAllocUnicode(secure);
            try { return Marshal.PtrToStringUni(text, secure.Length); }
            finally { Marshal.ZeroFreeGlobalAllocUnicode(text); }
        }
    }
}
