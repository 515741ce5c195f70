// NativeProgram.Helper: the elevated "-platformupdate" run of this program, which installs a downloaded update over the installed executable.
using System;
using System.IO;

namespace MeshCentralRouter
{
    internal static partial class NativeProgram
    {
        /// <summary>
        /// Handles "-platformupdate NEW TARGET [-fa] [-allow-local-certificate]", the command line of
        /// the update dialog, and ends the process with 0 when installed, 42 when another process
        /// still holds the files, or 1 on any other failure. Any other command line returns false and
        /// the window opens.
        /// </summary>
        internal static bool RunHelperCommand(string[] args)
        {
            if (args.Length < 4 || args[1] != "-platformupdate") return false;
            string update = args[2], target = args[3], aside = target + ".old";
            int code = 0;
            // The caller still runs from TARGET, which Windows lets be renamed but not overwritten,
            // so TARGET goes aside first; an older copy left there by a previous update is removed
            // when nothing runs from it any more.
            try { if (File.Exists(aside)) File.Delete(aside); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            try
            {
                File.Move(target, aside);
                try
                {
                    File.Copy(update, target);
                    // The signature and publisher rule of DownloadVerifiedUpdate, checked again on
                    // the installed copy, which the unelevated user can no longer replace.
                    if (!NativeMainWindow.VerifyAgentPublisher(target)) throw new InvalidDataException("The update is not signed by Almetia.");
                }
                catch
                {
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(aside, target);
                    throw;
                }
            }
            // A missing file is a failure; any other IO error is a file still held by another process.
            catch (IOException ex) { code = ex is FileNotFoundException || ex is DirectoryNotFoundException ? 1 : 42; }
            catch (Exception) { code = 1; }
            Environment.Exit(code);
            return true;
        }
    }
}
