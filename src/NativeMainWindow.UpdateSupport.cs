// NativeMainWindow.UpdateSupport: the required-update notice and guard, and the Authenticode check of a downloaded update.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;

namespace MeshCentralRouter
{
    sealed partial class NativeMainWindow : Window
    {
        /// <summary>
        /// Keeps a required-update dialog open: it has no Later button and closes only when its
        /// install button has started (which detaches this handler).
        /// </summary>
        private void CancelRequiredUpdateWindow(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
        }

        /// <summary>
        /// Shown instead of a remote action while updateRequired is set; the caller returns after
        /// it. When the user accepts, the update check runs again and opens the update dialog.
        /// </summary>
        private void ShowRequiredUpdateNotice()
        {
            if (ShowAlmetiaConfirmation(T("به\u200Cروزرسانی الزامی", "Required Update"),
                T("این نسخه ریموتو دیگر پشتیبانی نمی\u200Cشود. برای ادامه، ابتدا به\u200Cروزرسانی را نصب کنید.", "This version of Almetia is no longer supported. Install the update to continue."),
                T("به\u200Cروزرسانی", "Update"), T("انصراف", "Cancel")))
                InstallUpdate();
        }

        /// <summary>
        /// True only when WinVerifyTrust (generic verify v2 action, no UI) reports the file's
        /// embedded Authenticode signature as valid and trusted. The state data is always closed
        /// and every unmanaged buffer freed.
        /// </summary>
        private static bool VerifyAuthenticode(string path)
        {
            Guid genericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            const uint WTD_UI_NONE = 2, WTD_REVOKE_NONE = 0, WTD_CHOICE_FILE = 1, WTD_STATEACTION_VERIFY = 1, WTD_STATEACTION_CLOSE = 2;
            IntPtr filePath = Marshal.StringToHGlobalUni(path);
            IntPtr fileInfo = IntPtr.Zero, data = IntPtr.Zero;
            try
            {
                WinTrustFileInfo file = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)), pcwszFilePath = filePath };
                fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(file, fileInfo, false);
                WinTrustData trust = new WinTrustData
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData)), dwUIChoice = WTD_UI_NONE, fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE, pFile = fileInfo, dwStateAction = WTD_STATEACTION_VERIFY
                };
                data = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustData)));
                Marshal.StructureToPtr(trust, data, false);
                uint result = WinVerifyTrust(IntPtr.Zero, genericVerifyV2, data);
                trust = (WinTrustData)Marshal.PtrToStructure(data, typeof(WinTrustData));
                trust.dwStateAction = WTD_STATEACTION_CLOSE;
                Marshal.StructureToPtr(trust, data, false);
                WinVerifyTrust(IntPtr.Zero, genericVerifyV2, data);
                return result == 0;
            }
            finally
            {
                if (data != IntPtr.Zero) Marshal.FreeHGlobal(data);
                if (fileInfo != IntPtr.Zero) Marshal.FreeHGlobal(fileInfo);
                Marshal.FreeHGlobal(filePath);
            }
        }
    }
}
