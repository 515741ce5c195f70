// NativeProgram.Agent: the helper run of this program (elevated when asked) and the output it leaves.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace MeshCentralRouter
{
    internal static partial class NativeProgram
    {
        // ReadToEnd ends a helper's output with this marker and the helper's exit code.
        private const string HelperExitMarker = "helper-exit-code=";

        /// <summary>
        /// Starts this program again with the given arguments. An elevated helper goes through the
        /// shell's "runas" verb, so Windows asks for approval; an unelevated one runs without the shell
        /// so that its output can be read. How its window shows is left to the helper.
        /// </summary>
        internal static ProcessStartInfo HelperStartInfo(bool elevated, string arguments)
        {
            string program = Assembly.GetExecutingAssembly().Location;
            return new ProcessStartInfo(program, arguments ?? "")
            {
                UseShellExecute = elevated,
                Verb = elevated ? "runas" : "",
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(program)
            };
        }

        /// <summary>
        /// Runs a helper to its end and returns what it wrote, with a last line holding its exit code.
        /// A shell-started (elevated) helper cannot be piped: it is told a file to write to with
        /// "-output FILE", and that file is read back and deleted. A declined elevation prompt reads as
        /// exit code 1223.
        /// </summary>
        internal static string ReadToEnd(ProcessStartInfo info)
        {
            string outputFile = null;
            ProcessStartInfo start = info;
            if (info.UseShellExecute)
            {
                outputFile = Path.Combine(Path.GetTempPath(), "Almetia-helper-" + Guid.NewGuid().ToString("N") + ".log");
                start = new ProcessStartInfo(info.FileName, info.Arguments + " -output \"" + outputFile + "\"")
                {
                    UseShellExecute = true, Verb = info.Verb, WindowStyle = info.WindowStyle, WorkingDirectory = info.WorkingDirectory
                };
            }
            else
            {
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                SetChildEncoding(info);
            }
            try
            {
                using (Process process = Process.Start(start))
                {
                    if (process == null) return HelperExitMarker + "-1";
                    string output = "";
                    if (outputFile == null)
                    {
                        // The error stream is read alongside, so a helper filling it cannot block.
                        Task<string> errors = process.StandardError.ReadToEndAsync();
                        output = process.StandardOutput.ReadToEnd() + errors.Result;
                    }
                    process.WaitForExit();
                    if (outputFile != null && File.Exists(outputFile)) output = File.ReadAllText(outputFile, Encoding.UTF8);
                    return output.TrimEnd() + Environment.NewLine + HelperExitMarker + process.ExitCode;
                }
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                return HelperExitMarker + ex.NativeErrorCode;
            }
            finally
            {
                if (outputFile != null && File.Exists(outputFile))
                {
                    try { File.Delete(outputFile); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
        }

        /// <summary>
        /// True when the helper ran (its elevation was approved) and ended with exit code 0, read from
        /// the last line ReadToEnd wrote.
        /// </summary>
        internal static bool ElevationSucceeded(string output)
        {
            if (string.IsNullOrEmpty(output)) return false;
            int marker = output.LastIndexOf(HelperExitMarker, StringComparison.Ordinal);
            return marker >= 0 && output.Substring(marker + HelperExitMarker.Length).Trim() == "0";
        }
    }
}
