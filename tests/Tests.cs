using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// The programs share the data folder, the service and the server stand-in, so the tests run one at
// a time, with the stand-ins that stubs/start.sh starts.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Tests {
    const string User = "parent@example.com", Password = "family-gate-demo";
    // Where the service manager stand-in keeps the service's registration and lock file.
    const string Service = "/var/lib/winhost/FamilyGateAgent";
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs"));
    static readonly string ProgramFiles = Path.Combine(Bin, "ProgramFiles");
    static readonly string Config = Path.Combine(Desktop.DataRoot, "config.json");
    static readonly string Status = Path.Combine(Desktop.DataRoot, "status.txt");
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    public Tests() {
        Directory.CreateDirectory(Desktop.DataRoot);
        File.Delete(Config);
        File.Delete(Status);
        // Each test starts with no service registered.
        Stop(Service + ".lock");
        File.Delete(Service + ".service");
    }

    [Fact]
    public void SignInRefusesEmptyFields() {
        using (var form = new SignIn()) {
            form.Show();
            form.Controls.OfType<TextBox>().First().Text = User;
            var connect = form.Controls.OfType<Button>().Single();
            connect.PerformClick();
            Assert.Equal("Enter your username and password.", form.Controls.OfType<Label>().Last().Text);
            Assert.True(connect.Enabled);
            Assert.False(File.Exists(Config));
        }
    }

    [Fact]
    public void TrayShowsTheServiceStateAndCloses() {
        var tray = new Tray();
        var icon = (NotifyIcon)typeof(Tray).GetField("icon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
        // ServiceController is not implemented under Mono: the code's own unavailable branch.
        Assert.Equal("Family Gate — background service unavailable", icon.Text);
        var items = icon.ContextMenuStrip.Items.Cast<ToolStripItem>().ToArray();
        Assert.Equal(new[] { "Family Gate 0.1.1", "Sign in / change account", "Downloads", "Close tray icon" }, items.Select(item => item.Text));
        bool closed = false;
        tray.ThreadExit += (s, e) => closed = true;
        items[3].PerformClick();
        Assert.True(closed);
        Assert.False(icon.Visible);
    }

    [Fact]
    public void EnrollStoresTheDeviceAndKeepsItWhenSigningInAgain() {
        Desktop.Enroll(User, Password);
        var first = ReadConfig();
        Assert.Equal("https://parental.service.example/parental-api/", first["baseUrl"]);
        Assert.Equal("", first["publisherThumbprint"]);
        first["publisherThumbprint"] = "AB12";
        first["other"] = "kept";
        File.WriteAllText(Config, Json.Serialize(first));
        Desktop.Enroll(User, Password);
        var second = ReadConfig();
        Assert.Equal(first["deviceId"], second["deviceId"]);
        Assert.Equal("AB12", second["publisherThumbprint"]);
        Assert.Equal("kept", second["other"]);
        Assert.NotEqual(Token(first["token"]), Token(second["token"]));
    }

    [Fact]
    public void EnrollWithAWrongPasswordThrowsAndLeavesTheConfig() {
        File.WriteAllText(Config, "{\"deviceId\":\"kept\"}");
        Assert.ThrowsAny<Exception>(() => Desktop.Enroll(User, "wrong"));
        Assert.Equal("{\"deviceId\":\"kept\"}", File.ReadAllText(Config));
    }

    [Fact]
    public void ServiceHeartbeatIsAcceptedOnlyWithTheIssuedToken() {
        Desktop.Enroll(User, Password);
        var config = ReadConfig();
        Assert.Equal("heartbeat accepted", RunAgent());
        Assert.Contains("heartbeat accepted " + config["deviceId"], File.ReadAllText("/var/lib/parental-api/server.log"));
        config["token"] = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes("never-issued"), null, DataProtectionScope.LocalMachine));
        File.WriteAllText(Config, Json.Serialize(config));
        Assert.Equal("heartbeat failed; retry in five minutes", RunAgent());
    }

    [Fact]
    public void SetupUpgradeInstallsAndStartsTheServiceQuietly() {
        using (var setup = StartSetup("--upgrade", ProgramFiles)) Assert.Equal(0, ExitCode(setup));
        try {
            Assert.True(File.Exists(Path.Combine(ProgramFiles, "FamilyGate", "Agent.exe")));
            Assert.True(File.Exists(Path.Combine(ProgramFiles, "FamilyGate", "Desktop.exe")));
            Assert.True(File.Exists(Service + ".lock"));
            Assert.Equal("heartbeat failed; retry in five minutes", WaitForStatus());
        } finally { Stop(Service + ".lock"); }
        // A failing Install.ps1 ends Setup with its code; a message box would keep it waiting.
        using (var setup = StartSetup("--upgrade", Path.Combine(ProgramFiles, "FamilyGate", "Agent.exe"))) Assert.NotEqual(0, ExitCode(setup));
        Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(Desktop.DataRoot), "FamilyGate-setup-*"));
    }

    [Fact]
    public void SetupInstallSignsInAndStartsTheService() {
        const string Search = "search --onlyvisible --name '^Family Gate$'";
        var shown = Xdotool(Search).Split('\n');
        using (var setup = StartSetup("", ProgramFiles)) {
            // The sign-in window is the one that Install.ps1 opens.
            string window = null;
            for (int i = 0; i < 120 && window == null; i++) { Thread.Sleep(500); window = Xdotool(Search).Split('\n').Except(shown).FirstOrDefault(); }
            Xdotool("windowfocus --sync " + window);
            Xdotool("type --delay 20 '" + User + "'");
            Xdotool("key Tab");
            Xdotool("type --delay 20 '" + Password + "'");
            Xdotool("key Return");
            Assert.Equal(0, ExitCode(setup));
        }
        try {
            Assert.NotEmpty(Token(ReadConfig()["token"]));
            Assert.Equal("heartbeat accepted", WaitForStatus());
        } finally { Stop(Service + ".lock"); }
    }

    static Dictionary<string, string> ReadConfig() {
        return Json.Deserialize<Dictionary<string, string>>(File.ReadAllText(Config));
    }

    static string Token(string stored) {
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.LocalMachine));
    }

    static Process Start(string file, string arguments, string folder) {
        return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = folder, RedirectStandardOutput = true });
    }

    // Setup as a user starts it here: from stubs/, where the Windows PowerShell stand-in is.
    static Process StartSetup(string arguments, string programFiles) {
        var start = new ProcessStartInfo("mono", Path.Combine(Bin, "Setup.exe") + " " + arguments) { UseShellExecute = false, WorkingDirectory = Stubs };
        start.EnvironmentVariables["ProgramFiles"] = programFiles;
        return Process.Start(start);
    }

    static int ExitCode(Process process) {
        Assert.True(process.WaitForExit(120000));
        return process.ExitCode;
    }

    static string Xdotool(string arguments) {
        using (var xdotool = Start("sh", "-c \"xdotool " + arguments + "\"", Bin)) {
            string output = xdotool.StandardOutput.ReadToEnd().Trim();
            xdotool.WaitForExit();
            return output;
        }
    }

    // Runs the Agent as Debian's mono-service runs a service until it writes status.txt.
    static string RunAgent() {
        File.Delete(Status);
        string lockFile = Path.Combine(Bin, "agent.lock");
        using (var service = Start("mono-service", "-l:" + lockFile + " -d:" + Bin + " " + Path.Combine(Bin, "Agent.exe"), Bin)) service.WaitForExit();
        try { return WaitForStatus(); } finally { Stop(lockFile); }
    }

    // The status text without its time.
    static string WaitForStatus() {
        for (int i = 0; i < 120 && !(File.Exists(Status) && File.ReadAllText(Status).Contains(" heartbeat")); i++) Thread.Sleep(500);
        string status = File.ReadAllText(Status);
        return status.Substring(status.IndexOf(' ') + 1);
    }

    // Stops a service as the service manager stand-in does; mono-service removes its lock file on exit.
    static void Stop(string lockFile) {
        if (!File.Exists(lockFile)) return;
        using (var kill = Start("kill", File.ReadAllText(lockFile).Trim(), Bin)) kill.WaitForExit();
        for (int i = 0; i < 60 && File.Exists(lockFile); i++) Thread.Sleep(500);
    }
}
