/*
 * Unpacks a zip embedded in the executable into a new folder under the common application data
 * directory, runs Install.ps1 from there with Windows PowerShell, and returns the script's exit
 * code. Any exception shows an error dialog and returns 1, and the folder is deleted on every
 * path.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;

// Family Gate self-extracting admin setup.
//   - embeds the agent files as a zip resource (payload)
//   - extracts to a randomly named directory under %ProgramData%
//   - hardens the extract directory with an explicit ACL limited to SYSTEM + Administrators before anything in it runs
//
// It extracts its payload to a per-run random directory (under %ProgramData%), runs Install.ps1 there, then deletes
// that directory.
class Setup {
    [STAThread]
    static int Main(string[] args) {
        // The "N" format gives 32 hex digits without hyphens, so each run gets a distinct folder.
        string dest = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "FamilyGate-setup-" + Guid.NewGuid().ToString("N"));

        try {
            DirectorySecurity ds = new DirectorySecurity();
            // True blocks inheritance from the parent and false drops inherited rules, so only the
            // two rules added below apply.
            ds.SetAccessRuleProtection(true, false);
            foreach (WellKnownSidType sid in new WellKnownSidType[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid }) {
                ds.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null),
                    FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            }

            // Applying the ACL at creation leaves no moment when the folder has inherited
            // permissions.
            Directory.CreateDirectory(dest, ds);

            using (Stream payload = typeof(Setup).Assembly.GetManifestResourceStream("payload.zip")) {
                using (ZipArchive zip = new ZipArchive(payload, ZipArchiveMode.Read)) {
                    foreach (ZipArchiveEntry entry in zip.Entries) {
                        // Name differs from FullName whenever an entry has a folder part (for
                        // example "sub/a.ps1" has Name "a.ps1"), so only flat entries are written
                        // into dest.
                        if (entry.Name != entry.FullName) throw new Exception("Invalid payload");
                        entry.ExtractToFile(Path.Combine(dest, entry.Name));
                    }
                }
            }

            bool upgrade = Array.IndexOf(args, "--upgrade") >= 0;
            var psi = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"));
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.Arguments = "-STA -NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(dest, "Install.ps1") + "\"" + (upgrade ? " -Upgrade" : "");

            if (upgrade) {
                // Prepended because PowerShell treats everything after the -File path as script
                // arguments.
                psi.Arguments = "-NonInteractive " + psi.Arguments;
            }

            using (Process proc = Process.Start(psi)) {
                proc.WaitForExit();
                if (proc.ExitCode != 0 && !upgrade) {
                    MessageBox.Show("Setup could not finish. Check your sign-in and connection, then try again.", "Family Gate");
                }
                return proc.ExitCode;
            }
        } catch (Exception ex) {
            MessageBox.Show("Setup failed: " + ex.Message, "Family Gate", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        } finally {
            // Errors are swallowed so a failed cleanup cannot replace the returned code.
            try { Directory.Delete(dest, true); } catch { }
        }
    }
}
