/*
 * Downloads an update installer into a uniquely named temporary file and returns its path only
 * after it passes three checks: a server-supplied SHA-256 hash, an Authenticode signature check,
 * and a publisher name in the signer's subject. RelaunchElevated drives this from an install
 * dialog. It disables the button, shows progress, asks the user to confirm, and then starts the
 * installer with elevation before shutting the application down. Any failure deletes the
 * downloaded file, re-enables the button and shows the exception message.
 */
using System;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.ServiceProcess;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
namespace MeshCentralRouter
{
    internal sealed partial class NativeMainWindow: Window
    {
        private async Task<string> DownloadVerifiedUpdate(string downloadUrl, string expectedSha256)
        {
            // The expected hash must be exactly 64 hex characters. Null, blank or other-length
            // values are rejected before anything is downloaded.
            if (string.IsNullOrWhiteSpace(expectedSha256) || !Regex.IsMatch(expectedSha256, "^[A-Fa-f0-9]{64}$")) throw new InvalidDataException(T("هش SHA-256 نسخه جدید در سرور تنظیم نشده است.", "The update SHA-256 is not configured on the server."));
            var tempDirectory = Path.Combine(Path.GetTempPath(), "Almetia-Update");
            Directory.CreateDirectory(tempDirectory);
            // A fresh GUID per call keeps repeated or overlapping downloads from overwriting each
            // other's file.
            var temp = Path.Combine(tempDirectory, "Almetia-" + Guid.NewGuid().ToString("N") + ".exe");
            try
            {
                using (var client = new WebClient()) { ApplyClientHeaders(client); await client.DownloadFileTaskAsync(new Uri(downloadUrl), temp); }
                // Hex string example: hash bytes 0xAB,0x01 give "AB-01", which becomes "ab01".
                string actualHash; using (var stream = File.OpenRead(temp)) using (var sha = SHA256.Create()) actualHash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                // Case-insensitive comparison lets an uppercase published hash match the lowercase
                // computed one.
                if (!string.Equals(actualHash, expectedSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(T("هش فایل دانلودشده با نسخه منتشرشده مطابقت ندارد.", "The downloaded file hash does not match the published update."));
                if (!VerifyAuthenticode(temp)) throw new InvalidDataException(T("امضای دیجیتال فایل نصب معتبر نیست.", "The installer digital signature is not valid."));
                var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(temp));
                // This is a substring match on the certificate subject, so any subject containing
                // the name passes.
                if (signer.Subject.IndexOf("Almetia", StringComparison.OrdinalIgnoreCase) < 0) throw new InvalidDataException(T("ناشر فایل نصب ریموتو نیست.", "The installer publisher is not Almetia."));
                return temp;
            }
            catch { try { if (File.Exists(temp)) File.Delete(temp); } catch { } throw; }
        }
        /// <summary>
        /// The "runas" verb needs UseShellExecute to request elevation. If the user declines, the
        /// verified file stays in the temp folder and the dialog resets.
        /// </summary>
        private async void RelaunchElevated(Window dialog, Button install, TextBlock progress, string downloadUrl, string sha256) { install.IsEnabled=false; try { progress.Text=T("در حال دریافت و اعتبارسنجی نسخه رسمی ریموتو…","Downloading and validating the official Almetia update…"); string path=await DownloadVerifiedUpdate(downloadUrl,sha256); var result=SystemMessage(dialog,T("فایل رسمی ریموتو دریافت و اعتبارسنجی شد. نصب آغاز شود؟","The official Almetia update was downloaded and verified. Start installation?"),T("تأیید نصب","Confirm Installation"),MessageBoxButton.YesNo,MessageBoxImage.Question); if(result!=MessageBoxResult.Yes){install.IsEnabled=true;progress.Text="";return;} var psi=new ProcessStartInfo(path){UseShellExecute=true,Verb="runas"}; Process.Start(psi); Application.Current.Shutdown(); } catch(Exception ex){ install.IsEnabled=true; progress.Text=T("نصب به‌روزرسانی متوقف شد: ","Update installation stopped: ")+ex.Message; } }
        /// <summary>
        /// Sequential layout keeps the fields in declaration order for native marshalling of the
        /// WinTrust call data.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct WinTrustData { public uint cbStruct; public IntPtr pPolicyCallbackData; public IntPtr pSIPClientData; public uint dwUIChoice; public uint fdwRevocationChecks; public uint dwUnionChoice; public IntPtr pFile; public uint dwStateAction; public IntPtr hWVTStateData; public IntPtr pwszURLReference; public uint dwProvFlags; public uint dwUIContext; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct WinTrustFileInfo { public uint cbStruct; public IntPtr pcwszFilePath; public IntPtr hFile; public IntPtr pgKnownSubject; }
    }
}
