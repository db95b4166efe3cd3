/*
 * A Windows Forms tray program that, when started with --enroll, shows a sign-in dialog in an
 * elevated process, posts the parent credentials to an enrollment endpoint and saves the returned
 * token in a JSON config under the common application data folder. Without that flag, a named
 * mutex allows one tray instance per session, and the tray checks the FamilyGateAgent service
 * every 30 seconds to update its tooltip. The tray menu can start the elevated enrollment again.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Collections.Generic;

class Desktop {
    /// <summary>
    /// Enroll reads and writes config.json inside this folder.
    /// </summary>
    internal static readonly string DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FamilyGate");

    [STAThread]
    static int Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        if (Array.IndexOf(args, "--enroll") >= 0) {
            // A non-admin process starts an elevated copy of itself, waits for it and returns that
            // copy's exit code; a declined elevation prompt throws and gives exit code 1.
            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) {
                try {
                    using (var self = Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--enroll") { UseShellExecute = true, Verb = "runas" })) { self.WaitForExit(); return self.ExitCode; }
                } catch { return 1; }
            }
            // Returns 0 only when the dialog closes with OK, which SignIn sets only after Enroll
            // returns without throwing.
            using (var form = new SignIn()) return form.ShowDialog() == DialogResult.OK ? 0 : 1;
        }

        bool first;
        // The Local\ prefix scopes the mutex to the current logon session, and the using block
        // keeps it held until the tray's message loop ends, so a second launch returns 0 at once.
        using (new Mutex(true, "Local\\FamilyGateDesktop", out first)) {
            if (!first) return 0;
            Application.Run(new Tray());
            return 0;
        }
    }

    internal static void Enroll(string username, string password) {
        var jss = new JavaScriptSerializer();
        var path = Path.Combine(DataRoot, "config.json");
        // Existing keys are kept, and a stored deviceId is reused, so re-enrolling reports the
        // same device; a new GUID is made only when none is stored.
        var config = File.Exists(path) ? jss.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
        var deviceId = config.ContainsKey("deviceId") ? config["deviceId"] : Guid.NewGuid().ToString();
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var request = (HttpWebRequest)WebRequest.Create("https://parental.service.example/parental-api/enroll.php");
        // With redirects off, a 3xx reply comes back as the response itself and is then rejected
        // by the status check.
        request.AllowAutoRedirect = false;
        request.Timeout = 15000;
        request.ReadWriteTimeout = 15000;
        request.Method = "POST";
        request.ContentType = "application/json";
        var payload = Encoding.UTF8.GetBytes(jss.Serialize(new { username = username, password = password, deviceId = deviceId, name = Environment.MachineName, os = "windows" }));
        // The finally block zeroes the serialized credentials even when writing the request body
        // throws.
        try { using (var stream = request.GetRequestStream()) stream.Write(payload, 0, payload.Length); }
        finally { Array.Clear(payload, 0, payload.Length); }
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream())) {
            if (response.StatusCode != HttpStatusCode.OK) throw new Exception();
            var result = jss.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            // Success needs "ok" to be boolean true and "apiToken" to be a non-blank string; any
            // other reply throws before the config file is written.
            if (!result.ContainsKey("ok") || !true.Equals(result["ok"]) || !result.ContainsKey("apiToken") || !(result["apiToken"] is string) || String.IsNullOrWhiteSpace((string)result["apiToken"])) throw new Exception();
            config["deviceId"] = deviceId;
            config["baseUrl"] = "https://parental.service.example/parental-api/";
            // The token is encrypted with machine-scope DPAPI, so processes on this machine can
            // decrypt it but copies of the file on another machine cannot, and it is stored as
            // base64.
            config["token"] = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes((string)result["apiToken"]), null, DataProtectionScope.LocalMachine));
            // An existing thumbprint value is left unchanged.
            if (!config.ContainsKey("publisherThumbprint")) config["publisherThumbprint"] = "";
            File.WriteAllText(path, jss.Serialize(config));
        }
    }
}

class SignIn : Form {
    TextBox username = new TextBox(), password = new TextBox();
    Label status = new Label();
    Button connect = new Button();
    bool pending;

    public SignIn() {
        Text = "Family Gate";
        ClientSize = new Size(340, 258);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10);
        BackColor = Color.White;
        Controls.Add(new Label { Text = "Connect your parent account", Left = 24, Top = 20, Width = 290, Height = 25 });
        Controls.Add(new Label { Text = "Username", Left = 24, Top = 57, Width = 280 });
        username.SetBounds(24, 81, 292, 28); Controls.Add(username);
        Controls.Add(new Label { Text = "Password", Left = 24, Top = 117, Width = 280 });
        password.SetBounds(24, 141, 292, 28); password.UseSystemPasswordChar = true; Controls.Add(password);
        connect.Text = "Sign in"; connect.SetBounds(218, 185, 98, 32); Controls.Add(connect); AcceptButton = connect;
        status.SetBounds(24, 222, 292, 32); status.Font = new Font("Segoe UI", 8); Controls.Add(status);
        connect.Click += async (s, e) => {
            if (String.IsNullOrWhiteSpace(username.Text) || password.Text.Length == 0) { status.Text = "Enter your username and password."; return; }
            pending = true; connect.Enabled = false; username.Enabled = false; password.Enabled = false; status.Text = "Connecting…";
            // The password is copied and the box cleared before the network call starts.
            var name = username.Text; var secret = password.Text; password.Clear();
            try {
                // Enroll runs on the thread pool; the await resumes on the UI thread, so the
                // control updates after it run there.
                await Task.Run(() => Desktop.Enroll(name, secret));
                secret = null;
                // The finally block still runs after Close and re-enables the controls.
                DialogResult = DialogResult.OK; Close();
            } catch { secret = null; status.Text = "Unable to sign in. Check credentials and connection."; }
            finally { pending = false; connect.Enabled = true; username.Enabled = true; password.Enabled = true; }
        };
        // Closing is refused while a request is in flight, except for the close issued after a
        // successful enrollment, which has DialogResult OK.
        FormClosing += (sender, e) => { if (pending && DialogResult != DialogResult.OK) e.Cancel = true; };
    }
}

class Tray : ApplicationContext {
    NotifyIcon icon;
    System.Windows.Forms.Timer timer;

    public Tray() {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Family Gate 0.1.1", null, (s, e) => MessageBox.Show("Family Gate runs in the background.\nAccount changes require a parent administrator.", "Family Gate"));
        menu.Items.Add("Sign in / change account", null, (s, e) => {
            // Starts the elevated enrollment without waiting for it; a declined prompt throws and
            // shows the cancel message.
            try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--enroll") { UseShellExecute = true, Verb = "runas" }); }
            catch { MessageBox.Show("Sign-in was cancelled.", "Family Gate"); }
        });
        menu.Items.Add("Downloads", null, (s, e) => Process.Start("https://parental.service.example/downloads/windows"));
        // Ending the message loop lets Main return and release the mutex.
        menu.Items.Add("Close tray icon", null, (s, e) => ExitThread());
        icon = new NotifyIcon { Icon = SystemIcons.Shield, Text = "Family Gate", ContextMenuStrip = menu, Visible = true };
        icon.DoubleClick += (s, e) => MessageBox.Show(icon.Text, "Family Gate");
        timer = new System.Windows.Forms.Timer { Interval = 30000 };
        timer.Tick += (s, e) => Refresh();
        timer.Start();
        // Runs once immediately so the tooltip is set before the first 30-second tick.
        Refresh();
    }

    void Refresh() {
        try {
            // A missing service or a failed status query throws and sets the unavailable text.
            using (ServiceController service = new ServiceController("FamilyGateAgent"))
                icon.Text = service.Status == ServiceControllerStatus.Running ? "Family Gate — background service running" : "Family Gate — background service stopped";
        } catch { icon.Text = "Family Gate — background service unavailable"; }
    }

    protected override void ExitThreadCore() {
        // The timer is disposed first so no tick can touch the icon after it is disposed, and
        // hiding the icon removes it from the notification area.
        timer.Dispose();
        icon.Visible = false;
        icon.Dispose();
        base.ExitThreadCore();
    }
}
