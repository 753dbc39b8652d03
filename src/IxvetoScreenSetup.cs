/*
 * Runs a per-user setup after the person agrees. It first makes sure the current user can write a
 * policy key under HKEY_CURRENT_USER, then downloads a PowerShell script and its base64 signature.
 * It checks that signature with an embedded RSA public key over SHA-256, saves the script under
 * LocalApplicationData\Programs and runs it with -Install behind a progress window. The same
 * executable also serves as an elevated helper: started with the grant switch and a SID, Main
 * skips all UI and GrantPolicyKey adds a full-control rule for that SID. EnsurePolicyKey drives
 * this through AskForGrant, which launches an elevated copy and waits for its exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

// Ixveto Check-in one-click setup: downloads the signed Ixveto Check-in installer script,
// verifies its signature and runs it.
internal static class IxvetoScreenSetup
{
    /// <summary>
    /// Read once when the type is initialized; the IXVETO_BASE environment variable overrides the
    /// default, and paths beginning with a slash are appended directly to it.
    /// </summary>
    private static readonly string Base = Environment.GetEnvironmentVariable("IXVETO_BASE") ?? "https://downloads.example";
    /// <summary>
    /// Public RSA parameters in .NET XML form, loaded by FromXmlString in Main to check the
    /// downloaded script's signature.
    /// </summary>
    private const string PublicKeyXml = "<RSAKeyValue><Modulus>xWHEId1WHwCgrkKoSQu33Q/qLJJ2nIzgEUcaJZfBA/FQvqg2QAGo3CwzEeUihuqdfKWmeEXgJHyWR5DhUKpqxt3gkTALiZdtdZ1yJaV7Ip8RcgPtOxUWRrie9ldEyu9mFJEUBb6XWkIRtj0RKVx0d68uxbYxxjhGLE92c0aDCdwx4BGNbLTYOvkMmT3YHwyF+zU0oF8yCegSHYSRCjdJHYMYEhxyobAule1SGIzpLDZSzkSJryIVinfmY6rDfrQWE0ipomYdK3XV7x5t0kKOjh4Sjn4yUfARd1Oq36oMvoL1dCHOOuOo+3m5r4bwHpZtW1K9jJV7fIbm2IAe2crXz7AmtNklubKHpU7JUKDl8+yVCfqiV1+qCuXilcelYFA0bEJLopIRfZqsE1EZPC+keyT+iD3AFJ2zRoy8098NV98rNTqTY4uj3sRZSDx0sNqsoKGWn/TX6UpYkKYEe9WSVU0qoFCNYXQZF/Qzmpq6JwH7xRFNpR1kmEiEVmg7UePZ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    private static readonly string GrantProduct = "Ixveto Check-in";
    /// <summary>
    /// File name given to the copy of this executable that AskForGrant writes into its temporary
    /// folder and runs elevated.
    /// </summary>
    private static readonly string GrantExeName = "DorteTor.exe";
    private static readonly string GrantCaption = "Ixveto Check-in Setup";
    /// <summary>
    /// Becomes the install folder name under LocalApplicationData\Programs.
    /// </summary>
    private const string Name = "IxvetoCheckin";
    private const string Title = "Ixveto Check-in";
    private const string Id = "checkin";

    /// <summary>
    /// Relative path used under HKEY_CURRENT_USER by the unelevated side and under
    /// HKEY_USERS\&lt;sid&gt; by the helper, so both reach the same user's key.
    /// </summary>
    private const string PolicySubKey = @"Software\Policies\Helium";
    /// <summary>
    /// AskForGrant passes this followed by the SID, which matches Main's check for exactly two
    /// arguments.
    /// </summary>
    private const string GrantSwitch = "--grant-policy-key";

    // True when this user can already create and write the policy key.
    private static bool PolicyKeyWritable()
    {
        try
        {
            // CreateSubKey opens the key if it exists or creates it; a null result or either
            // access exception counts as not writable.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(PolicySubKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
                return key != null;
        }
        catch (UnauthorizedAccessException) { return false; }
        catch (System.Security.SecurityException) { return false; }   // ACL not writable by this user
    }

    // Elevated helper: gives one standard user full control of their own policy key.
    private static int GrantPolicyKey(string sid)
    {
        // It runs elevated, so the SID string from the unelevated side is validated before
        // it is trusted at all.
        if (sid == null || !System.Text.RegularExpressions.Regex.IsMatch(sid, @"^S-1-(5-21|12-1)(-\d+){4}$"))
            return 10;
        // Reached only for SIDs matching the pattern, e.g. "S-1-5-21-1-2-3-1001" (four numeric
        // parts after S-1-5-21); anything else has already returned 10.
        SecurityIdentifier who = new SecurityIdentifier(sid);
        // HKEY_USERS holds hives only for users whose profile is loaded; if this SID's hive is
        // absent, OpenSubKey returns null and the helper returns 11.
        using (RegistryKey user = Registry.Users.OpenSubKey(sid, true))
        {
            if (user == null)
                return 11;
            // Created with the helper's administrator rights, so the key exists even when the user
            // could not create it.
            RegistryKey policy = user.CreateSubKey(PolicySubKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
            try
            {
                RegistrySecurity acl = policy.GetAccessControl();
                // Existing rules are kept and this allow rule is appended; ContainerInherit passes
                // full control to subkeys created under the policy key later.
                acl.AddAccessRule(new RegistryAccessRule(who, RegistryRights.FullControl, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                policy.SetAccessControl(acl);
            }
            finally { if (policy != null) policy.Dispose(); }
        }
        // AskForGrant treats 0 as success and shows any other exit code to the person.
        return 0;
    }

    /// <summary>
    /// Loops until the key is writable or the person picks Cancel; after Cancel it returns with the
    /// key still unwritable and Main goes on installing.
    /// </summary>
    private static void EnsurePolicyKey()
    {
        while (!PolicyKeyWritable())
        {
            string problem = AskForGrant();
            // Writability is checked again instead of relying on the returned text, so a helper
            // that set the rule but exited nonzero still ends the loop.
            if (PolicyKeyWritable())
                return;
            // If AskForGrant reported success yet the key is still not writable, problem is "" and
            // this message shows a blank reason.
            DialogResult answer = MessageBox.Show(GrantProduct + " needs an administrator's permission once so its browser keeps its settings (Ixveto pinned in the toolbar, only Ixveto's sites).\n\n" + problem + "\n\nRetry: ask Windows again (choose Yes).\nCancel: go on without these settings (run this setup again later to add them).",
                GrantCaption, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
            if (answer != DialogResult.Retry)
                return;
        }
    }

    // Runs an elevated copy of this program as the grant helper, from a throwaway folder
    // under TEMP. Returns "" on success, otherwise a short reason to show to the person.
    private static string AskForGrant()
    {
        // The unelevated user's SID is sent because the elevated process may run as another
        // administrator account whose HKEY_CURRENT_USER differs.
        string sid = WindowsIdentity.GetCurrent().User.Value;
        // A fresh GUID in "N" format gives each attempt its own folder, so a retry does not reuse
        // a leftover copy.
        string helperDir = Path.Combine(Path.GetTempPath(), "IxvetoGrant-" + Guid.NewGuid().ToString("N"));
        string helperExe = Path.Combine(helperDir, GrantExeName);
        try
        {
            Directory.CreateDirectory(helperDir);
            // If creating the folder or copying fails, the original executable runs instead, and
            // the finally block then leaves it alone.
            File.WriteAllBytes(helperExe, File.ReadAllBytes(Application.ExecutablePath));
        }
        catch (Exception) { helperExe = Application.ExecutablePath; }   // fall back to running this executable itself
        // The SID contains no spaces, so it arrives in the helper as args[1].
        ProcessStartInfo psi = new ProcessStartInfo(helperExe, GrantSwitch + " " + sid);
        // The runas verb only takes effect when UseShellExecute is true.
        psi.UseShellExecute = true;
        psi.Verb = "runas";   // the admin's consent prompt
        try
        {
            using (Process p = Process.Start(psi))
            {
                // Blocks the setup's UI thread until the elevated copy finishes Main's helper
                // path.
                p.WaitForExit();
                return p.ExitCode == 0 ? "" : "Windows allowed it, but the change did not finish (code " + p.ExitCode + ").";
            }
        }
        catch (Win32Exception w)
        {
            return w.NativeErrorCode == 1223   // ERROR_CANCELLED: the shield prompt was answered No or closed
                ? "Windows' permission prompt was answered No or closed."
                : "Windows could not ask for permission: " + w.Message;
        }
        finally
        {
            // Only the temporary copy's folder is removed; deletion errors, such as a still-locked
            // file, are ignored and the folder stays in TEMP.
            if (helperExe != Application.ExecutablePath)
            {
                try { Directory.Delete(helperDir, true); } catch (Exception) { }
            }
        }
    }

    // Runs the installer behind a small progress window and returns its exit code.
    private static int RunInstaller(ProcessStartInfo psi)
    {
        // Stays -1 unless the timer records the process's exit code.
        int exitCode = -1;
        Exception failure = null;
        Process process = null;

        // process, failure and exitCode are shared with the event handlers below, set on the UI
        // thread and read after ShowDialog returns.
        using (Form window = new Form())
        {
            window.Text = "Ixveto Check-in Setup";
            window.Width = 460;
            window.Height = 150;
            window.StartPosition = FormStartPosition.CenterScreen;
            window.FormBorderStyle = FormBorderStyle.FixedDialog;
            window.MaximizeBox = false;
            window.MinimizeBox = false;
            // With no close button, and a person's close (such as Alt+F4) refused below, the window
            // cannot be dismissed while the installer runs.
            window.ControlBox = false;
            window.FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // The timer and the start-failure path can close the window because by then the
                // process has exited or is null.
                if (e.CloseReason == CloseReason.UserClosing && process != null && !process.HasExited)
                    e.Cancel = true;
            };
            window.ShowInTaskbar = true;

            Label label = new Label();
            label.Text = "Downloading and installing Ixveto Check-in...\nThis can take a few minutes.";
            label.Dock = DockStyle.Top;
            label.Height = 62;
            label.Padding = new Padding(22, 16, 22, 0);

            ProgressBar bar = new ProgressBar();
            bar.Dock = DockStyle.Top;
            bar.Height = 20;
            // Marquee style shows motion without a percentage, since no progress is reported by
            // the installer.
            bar.Style = ProgressBarStyle.Marquee;
            bar.MarqueeAnimationSpeed = 25;

            Panel content = new Panel();
            content.Dock = DockStyle.Fill;
            content.Padding = new Padding(22, 0, 22, 18);
            content.Controls.Add(bar);
            // Docked controls are laid out in reverse z-order, so the label, added last, sits
            // above the bar; swapping the two Add calls swaps them.
            content.Controls.Add(label);
            window.Controls.Add(content);

            // A Windows Forms timer ticks on the UI thread, so the handlers and this method share
            // process without locking.
            using (Timer timer = new Timer())
            {
                timer.Interval = 150;
                timer.Tick += delegate
                {
                    if (process != null && process.HasExited)
                    {
                        exitCode = process.ExitCode;
                        timer.Stop();
                        window.Close();
                    }
                };
                // Starting in Shown makes the window visible before the installer runs; a start
                // exception is stored and rethrown after the dialog, reaching Main's catch.
                window.Shown += delegate
                {
                    try
                    {
                        process = Process.Start(psi);
                        timer.Start();
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                        window.Close();
                    }
                };
                window.ShowDialog();
            }
        }

        // Disposed only after the window and timer are gone, since their handlers read it until
        // then.
        if (process != null) process.Dispose();
        if (failure != null) throw failure;
        return exitCode;
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // Any other argument list runs the normal setup; in the helper path, an exception from
        // GrantPolicyKey becomes exit code 12.
        if (args.Length == 2 && args[0] == GrantSwitch)
        {
            // Elevated helper path (started by AskForGrant under UAC): no window, no
            // output, just the exit code.
            try { return GrantPolicyKey(args[1]); }
            catch { return 12; }
        }
        try
        {
            // SetCompatibleTextRenderingDefault must run before the first window is created, so
            // both calls come before the first message box.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            DialogResult answer = MessageBox.Show(
                "Install Ixveto Check-in on this computer?\n\nIxveto Check-in opens full screen on this TV, and opens by itself when Windows starts. It installs for your Windows user only and keeps itself up to date. Windows may ask once for an administrator's permission so Ixveto Check-in can keep its browser settings.\n\nTo close it: Ctrl+W.",
                "Ixveto Check-in Setup", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
            // Cancel or closing the box returns 1 before anything is changed.
            if (answer != DialogResult.OK)
                return 1;
            // Runs before any download; setup continues even if the grant was refused.
            EnsurePolicyKey();

            // Assignment replaces the process's enabled protocol set with TLS 1.2 for the
            // WebClient calls below.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Name);
            // CreateDirectory does nothing if the folder exists, so running setup again reuses it.
            Directory.CreateDirectory(installDir);

            byte[] script;
            byte[] signature;
            using (WebClient client = new WebClient())
            {
                client.Headers.Add("Cache-Control", "no-cache");
                script = client.DownloadData(Base + "/ext/ixveto-checkin.ps1");
                // Trimmed so a trailing newline does not break base64 decoding; invalid base64
                // throws FormatException, which Main reports with code 4.
                string sig = System.Text.Encoding.ASCII.GetString(client.DownloadData(Base + "/ext/ixveto-checkin.ps1.sig")).Trim();
                signature = Convert.FromBase64String(sig);
            }

            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(PublicKeyXml);
                // The exact downloaded bytes are checked before anything is written to disk; on
                // mismatch nothing is saved and 2 is returned.
                if (!rsa.VerifyData(script, SHA256.Create(), signature))
                {
                    MessageBox.Show("The Ixveto Check-in setup file did not pass its security check, so nothing was installed.", "Ixveto Check-in Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 2;
                }
            }

            string scriptPath = Path.Combine(installDir, "ixveto-screen.ps1");
            // Writes the verified bytes under a different file name than the download, replacing
            // any earlier copy.
            File.WriteAllBytes(scriptPath, script);

            // -ExecutionPolicy Bypass applies only to this powershell.exe process, and -Install is
            // passed as a parameter to the script.
            ProcessStartInfo psi = new ProcessStartInfo(
                "powershell.exe",
                "-NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File \"" + scriptPath + "\" -Install");
            // CreateNoWindow only takes effect when UseShellExecute is false.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;

            int code = RunInstaller(psi);

            if (code != 0)
            {
                // Only the log's path is shown; this program does not write that file.
                MessageBox.Show("Ixveto Check-in could not finish installing. Details are in:\n" + Path.Combine(installDir, "ixveto-screen.log"), "Ixveto Check-in Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 3;
            }
            return 0;
        }
        catch (Exception ex)
        {
            // Download, decoding, file and installer-start failures all end here with exit code 4.
            MessageBox.Show("Ixveto Check-in could not be installed: " + ex.Message, "Ixveto Check-in Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 4;
        }
    }
}
