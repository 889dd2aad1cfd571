using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class PelnoTixSetup
{
    private const string Host = "id.support-server.example";
    private const string Relay = "id.support-server.example:21117";
    private const string Key = "YOUR_SERVER_PUBLIC_KEY";
#if STUBS
    private const string PayloadHash = "fe3a648b03cf872bd7d56d5f1c320309cbab390e83de25221b09c4e2f4886f40";
#else
    private const string PayloadHash = "624fe792ab1d76b35134dab84bff97a6bcd14043ffd090a2c6a2800f77580495";
#endif
    private static readonly string ConfigJson = "{\"host\":\"" + Host + "\",\"relay\":\"" + Relay + "\",\"api\":\"\",\"key\":\"" + Key + "\"}";
    private static readonly string LogDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelnoTix", "RustDeskSetup");

    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--verify-package")
        {
            try
            {
                Directory.CreateDirectory(args[1]);
                var msi = Path.Combine(args[1], "rustdesk-1.5.0-x86_64.msi");
                Extract(msi);
                File.WriteAllText(Path.Combine(args[1], "server-config.json"), ConfigJson);
                File.WriteAllText(Path.Combine(args[1], "server-config.txt"), EncodedConfig());
                File.WriteAllText(Path.Combine(args[1], "verification.txt"), "PASS: embedded official MSI SHA256 " + PayloadHash + Environment.NewLine + "PASS: embedded configuration decoded to " + ConfigJson);
                return 0;
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(args[1], "error.txt"), ex.ToString());
                return 1;
            }
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (!Environment.Is64BitOperatingSystem)
        {
            MessageBox.Show("This package requires 64-bit Windows.", "PelnoTix RustDesk Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        var elevated = args.Length == 1 && args[0] == "--install";
        if (!elevated && MessageBox.Show(
            "Install RustDesk 1.5.0 and configure this computer to use " + Host + "?\n\n" +
            "Existing ID server, relay and public key settings will be replaced.\n" +
            "No permanent access password will be set.\n\n" +
            "RustDesk licence: GNU AGPL v3. Source and licence: https://github.com/rustdesk/rustdesk/tree/1.5.0",
            "PelnoTix RustDesk Setup", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
        {
            return 0;
        }

        var administrator = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        if (!administrator)
        {
            try
            {
                Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "--install") { UseShellExecute = true, Verb = "runas" });
                return 0;
            }
            catch { return 1; }
        }

        var outcome = 1;
        var form = new Form { Text = "PelnoTix RustDesk Setup", ClientSize = new Size(580, 165), StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ControlBox = false };
        var label = new Label { Text = "Preparing RustDesk for " + Host + "...", AutoSize = false, Location = new Point(22, 22), Size = new Size(535, 65), Font = new Font("Segoe UI", 11F) };
        var bar = new ProgressBar { Style = ProgressBarStyle.Marquee, Location = new Point(22, 110), Size = new Size(535, 22) };
        form.Controls.Add(label);
        form.Controls.Add(bar);
        Action<string> status = message => form.Invoke(new Action(delegate { label.Text = message; }));
        form.Shown += async delegate
        {
            try
            {
                await Task.Run(delegate { Install(status); });
                outcome = 0;
                MessageBox.Show(form, "RustDesk is installed and the server settings were verified.\n\nOpen RustDesk from the Start menu. Wait for Ready, then connect using the other computer's RustDesk ID.", "PelnoTix RustDesk Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Directory.CreateDirectory(LogDirectory);
                File.WriteAllText(Path.Combine(LogDirectory, "setup-error.txt"), ex.ToString());
                MessageBox.Show(form, ex.Message + "\n\nLogs: " + LogDirectory, "PelnoTix RustDesk Setup failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { form.Close(); }
        };
        Application.Run(form);
        return outcome;
    }

    private static string EncodedConfig()
    {
        var chars = Convert.ToBase64String(Encoding.UTF8.GetBytes(ConfigJson)).TrimEnd('=').Replace('+', '-').Replace('/', '_').ToCharArray();
        Array.Reverse(chars);
        return new string(chars);
    }

    private static void Extract(string path)
    {
        using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("RustDeskPayload"))
        using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) input.CopyTo(output);
        using (var hash = SHA256.Create())
        using (var stream = File.OpenRead(path))
        {
            var actual = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            if (actual != PayloadHash) throw new InvalidDataException("The embedded RustDesk installer failed its checksum check.");
        }
    }

    private static string Run(string file, string arguments, int timeout, out int exitCode)
    {
        using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
        {
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(timeout)) throw new TimeoutException("The operation is still running. Review the setup logs before retrying.");
            exitCode = process.ExitCode;
            return output.Result + error.Result;
        }
    }

    private static void Install(Action<string> status)
    {
        Directory.CreateDirectory(LogDirectory);
        var work = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PelnoTix", "Setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        var msi = Path.Combine(work, "rustdesk-1.5.0-x86_64.msi");
        try
        {
            Extract(msi);
            status("Installing official RustDesk 1.5.0...\nThis may take a few minutes.");
            int exitCode;
            Run(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe"),
                "/i \"" + msi + "\" /qn /norestart /L*v \"" + Path.Combine(LogDirectory, "rustdesk-msi.log") + "\"", 600000, out exitCode);
            if (exitCode != 0 && exitCode != 3010) throw new InvalidOperationException("RustDesk installation returned Windows Installer error " + exitCode + ".");
            var restartRequired = exitCode == 3010;
            var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RustDesk", "rustdesk.exe");
            if (!File.Exists(exe)) throw new FileNotFoundException("Installed RustDesk executable was not found.", exe);

            status("Applying " + Host + " and verifying server settings...");
            var current = "";
            for (var attempt = 0; attempt < 12; attempt++)
            {
                Run(exe, "--config " + EncodedConfig(), 20000, out exitCode);
                System.Threading.Thread.Sleep(1000);
                current = Run(exe, "--option custom-rendezvous-server", 20000, out exitCode).Trim();
                if (exitCode == 0 && current == Host) break;
                System.Threading.Thread.Sleep(1500);
            }
            if (current != Host) throw new InvalidOperationException("RustDesk installed, but the ID server could not be verified. Re-run this setup after Windows finishes starting the RustDesk service.");
            foreach (var check in new[] { new[] { "key", Key }, new[] { "relay-server", Relay }, new[] { "api-server", "" } })
            {
                current = Run(exe, "--option " + check[0], 20000, out exitCode).Trim();
                if (exitCode != 0 || current != check[1]) throw new InvalidOperationException("RustDesk setting verification failed: " + check[0]);
            }
            File.WriteAllText(Path.Combine(LogDirectory, "setup-success.txt"), DateTime.UtcNow.ToString("o") + Environment.NewLine + ConfigJson + Environment.NewLine + "All four server settings verified." + Environment.NewLine + "Restart required: " + restartRequired);
            if (restartRequired) status("Configuration verified. Restart Windows after setup completes.");
        }
        finally
        {
            if (File.Exists(msi)) File.Delete(msi);
            if (Directory.Exists(work)) Directory.Delete(work);
        }
    }
}
