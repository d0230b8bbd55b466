/*
 * Runs three elevated Windows tools on a thread-pool thread and waits for each to exit. PowerShell
 * creates a restore point, DISM exports installed drivers, and pnputil adds and installs an INF.
 * Each method returns a status string, and any exception, such as a declined elevation prompt,
 * becomes "Error: " plus its message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace DriverScannerApp.Services
{
    public class SystemUtility
    {
        public async Task<string> CreateRestorePointAsync(string description)
        {
            return await Task.Run(() => {
                try {
                    // Double quotes are removed because the whole command sits inside them. Single
                    // quotes are doubled because the description is a single-quoted PowerShell
                    // string, e.g. Driver's update becomes Driver''s update.
                    string safeDescription = (description ?? "").Replace("\"", "").Replace("'", "''");
                    // The runas verb only takes effect with UseShellExecute set to true, so both
                    // are set together.
                    ProcessStartInfo psi = new ProcessStartInfo {
                        FileName = "powershell",
                        Arguments = $"-Command \"Enable-ComputerRestore -Drive 'C:\\' -ErrorAction SilentlyContinue; Checkpoint-Computer -Description '{safeDescription}' -RestorePointType 'MODIFY_SETTINGS'\"",
                        Verb = "runas",
                        UseShellExecute = true,
                        CreateNoWindow = true
                    };
                    using Process p = Process.Start(psi);
                    p.WaitForExit();
                    return p.ExitCode == 0 ? "Success" : "Failed. Ensure System Restore is enabled.";
                } catch (Exception ex) { return "Error: " + ex.Message; }
            });
        }

        public async Task<string> BackupDriversAsync(string destinationPath)
        {
            return await Task.Run(() => {
                try {
                    if (!Directory.Exists(destinationPath)) Directory.CreateDirectory(destinationPath);
                    using Process process = new Process {
                        StartInfo = new ProcessStartInfo {
                            FileName = "dism", Arguments = $"/online /export-driver /destination:\"{destinationPath.Replace("\"", "")}\"",
                            Verb = "runas", UseShellExecute = true, CreateNoWindow = false
                        }
                    };
                    process.Start();
                    process.WaitForExit();
                    // The message does not depend on DISM's exit code, only on the process having
                    // ended.
                    return "Backup process completed.";
                } catch (Exception ex) { return "Error: " + ex.Message; }
            });
        }

        public async Task<string> InstallDriverAsync(string infPath)
        {
            return await Task.Run(() => {
                try {
                    using Process process = new Process {
                        StartInfo = new ProcessStartInfo {
                            FileName = "pnputil", Arguments = $"/add-driver \"{infPath?.Replace("\"", "")}\" /install",
                            Verb = "runas", UseShellExecute = true, CreateNoWindow = false
                        }
                    };
                    process.Start();
                    process.WaitForExit();
                    // As with the backup, the pnputil exit code is not read, so this message does
                    // not say whether the install worked.
                    return "Installation attempt finished.";
                } catch (Exception ex) { return "Error: " + ex.Message; }
            });
        }
    }
}
