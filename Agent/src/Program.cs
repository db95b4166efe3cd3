using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;

internal class Agent : ServiceBase
{
    private static readonly string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FamilyGate");
    private Timer timer;
    private int busy;
    public Agent()
    {
        ServiceName = "FamilyGateAgent";
    }
    static void Main()
    {
        Run(new Agent());
    }
    protected override void OnStart(string[] args)
    {
        timer = new Timer(Ping, null, 0, 300000);
    }
    protected override void OnStop()
    {
        if (timer != null) timer.Dispose();
    }
    void Ping(object state)
    {
        if (Interlocked.Exchange(ref busy, 1) != 0) return;
        try
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            var config = serializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(root, "config.json")));
            Uri uri = new Uri(config["baseUrl"] + "heartbeat.php");
            if (uri.Scheme != "https" || uri.Host != "parental.service.example") throw new Exception("Invalid server");
            string token = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(config["token"]), null, DataProtectionScope.LocalMachine));
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.AllowAutoRedirect = false;
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Headers["Authorization"] = "Bearer " + token;
            request.Headers["X-Device-Id"] = config["deviceId"];
            byte[] payload = Encoding.UTF8.GetBytes(serializer.Serialize(new {eventId = Guid.NewGuid().ToString(), deviceId = config["deviceId"], hostname = Environment.MachineName, agentVersion = "0.1.1", platform = "windows", occurredAt = DateTime.UtcNow.ToString("o"), status = "active"}));
            using (Stream stream = request.GetRequestStream()) stream.Write(payload, 0, payload.Length);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK) throw new Exception("Heartbeat rejected");
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    var body = serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    if (!body.ContainsKey("ok") || !true.Equals(body["ok"])) throw new Exception("Missing acknowledgment");
                }
            }
            File.WriteAllText(Path.Combine(root, "status.txt"), DateTime.UtcNow.ToString("o") + " heartbeat accepted");
        }
        catch
        {
            try { File.WriteAllText(Path.Combine(root, "status.txt"), DateTime.UtcNow.ToString("o") + " heartbeat failed; retry in five minutes"); } catch { }
        }
        finally
        {
            Interlocked.Exchange(ref busy, 0);
        }
    }
}
