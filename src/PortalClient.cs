/*
 * Sends JSON POST requests to a login web service and keeps a logged-in session alive.
 * PortalClient reads and checks the service origin from a small JSON file, then posts each action
 * to api/<action> under it, turning HTTP errors into exceptions with the server's error text.
 * WebLoginSession checks a login reply, keeps the member and ticket, sends them as a heartbeat
 * every 30 seconds on a timer thread, and sends them as a logout when disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

internal sealed class PortalClient
{
    private readonly Uri origin;
    private readonly object gate = new object();
    public string Website { get { return origin.AbsoluteUri; } }

    public static Uri ValidateOrigin(string value)
    {
        Uri parsed;
        if (!Uri.TryCreate(value, UriKind.Absolute, out parsed) ||
            !string.IsNullOrEmpty(parsed.UserInfo) || !string.IsNullOrEmpty(parsed.Query) || !string.IsNullOrEmpty(parsed.Fragment) ||
            parsed.AbsolutePath != "/" || (parsed.Scheme != "https" && (parsed.Scheme != "http" || (parsed.Host != "127.0.0.1" && parsed.Host != "localhost"))))
            throw new Exception("로그인 사이트 주소가 올바르지 않습니다. HTTPS 주소를 사용하세요.");
        return parsed;
    }

    public PortalClient(string configuration)
    {
        FileInfo file = new FileInfo(configuration);
        // Missing files and files over 4096 bytes are refused before parsing.
        if (!file.Exists || file.Length > 4096L) throw new Exception("로그인 설정 파일을 확인하세요.");
        Dictionary<string, object> data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(configuration));
        object address;
        // "website" must hold a JSON string; a number or object there counts as missing.
        if (data == null || !data.TryGetValue("website", out address) || !(address is string)) throw new Exception("로그인 사이트 설정이 없습니다.");
        origin = ValidateOrigin((string)address);
    }

    public Dictionary<string, object> Call(string action, Dictionary<string, object> data)
    {
        // Calls from the login task and the heartbeat timer run one at a time, so a heartbeat and
        // a logout never overlap.
        lock (gate)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(origin, "api/" + action));
            request.Method = "POST";
            request.ContentType = "application/json";
            // A 3xx reply is taken as the answer itself, so the body is never resent elsewhere.
            request.AllowAutoRedirect = false;
            request.Timeout = 18000;
            request.ReadWriteTimeout = 18000;
            request.KeepAlive = false;
            byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(data));
            request.ContentLength = payload.Length;
            try
            {
                using (Stream body = request.GetRequestStream()) { body.Write(payload, 0, payload.Length); }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) { return Read(response); }
            }
            catch (WebException failure)
            {
                // HTTP error statuses arrive here with a response; its JSON "error" field becomes
                // the message, else a generic refusal text.
                using (HttpWebResponse failed = failure.Response as HttpWebResponse)
                {
                    if (failed != null)
                    {
                        Dictionary<string, object> error = Read(failed);
                        throw new Exception(error.ContainsKey("error") ? Convert.ToString(error["error"]) : "로그인 요청이 거절되었습니다.");
                    }
                }
                throw new Exception("로그인 사이트에 연결할 수 없습니다. 인터넷 연결과 서버 상태를 확인하세요.");
            }
        }
    }

    private static Dictionary<string, object> Read(HttpWebResponse response)
    {
        using (Stream source = response.GetResponseStream())
        using (MemoryStream body = new MemoryStream())
        {
            // Stops once the total would pass 32768 bytes: 32 full 1 KB chunks fit exactly, and
            // any further data throws before it is kept.
            byte[] chunk = new byte[1024];
            int count;
            while ((count = source.Read(chunk, 0, chunk.Length)) > 0)
            {
                if (body.Length + count > 32768L) throw new Exception("로그인 서버 응답이 너무 큽니다.");
                body.Write(chunk, 0, count);
            }
            Dictionary<string, object> data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                Encoding.UTF8.GetString(body.ToArray()));
            if (data == null) throw new Exception("로그인 서버 응답을 확인하세요.");
            return data;
        }
    }
}

internal sealed class WebLoginSession : IDisposable
{
    public string Bootstrap { get; private set; }
    public Dictionary<string, object> Connection { get; private set; }
    private readonly PortalClient api;
    private readonly Dictionary<string, object> credentials;
    private readonly System.Threading.Timer heartbeat;
    private volatile bool stopped;
    private int updating;

    public WebLoginSession(PortalClient client, Dictionary<string, object> response)
    {
        object ok, bootstrap, connection, member, ticket;
        // ok must be true, bootstrap a string of at most 8192 characters, connection an object,
        // member a string and ticket a string of at least 32 characters.
        if (!response.TryGetValue("ok", out ok) || !(ok is bool) || !(bool)ok || !response.TryGetValue("bootstrap", out bootstrap) ||
            !(bootstrap is string) || ((string)bootstrap).Length > 8192 || !response.TryGetValue("connection", out connection) ||
            !(connection is Dictionary<string, object>) || !response.TryGetValue("member", out member) || !(member is string) ||
            !response.TryGetValue("ticket", out ticket) || !(ticket is string) || ((string)ticket).Length < 32)
            throw new Exception("게임 접속 정보를 받지 못했습니다.");
        api = client;
        Bootstrap = (string)bootstrap;
        Connection = (Dictionary<string, object>)connection;
        credentials = new Dictionary<string, object> { { "member", member }, { "ticket", ticket } };
        // First heartbeat fires 30 seconds after login, then every 30 seconds.
        heartbeat = new System.Threading.Timer(Touch, null, 30000, 30000);
    }

    private void Touch(object state)
    {
        // The flag skips a tick while the previous heartbeat still runs, e.g. while a slow call
        // holds the lock.
        if (stopped || System.Threading.Interlocked.Exchange(ref updating, 1) != 0) return;
        // Failures are ignored; the next tick tries again.
        try { if (!stopped) api.Call("heartbeat", credentials); }
        catch { }
        finally { System.Threading.Interlocked.Exchange(ref updating, 0); }
    }

    public void Dispose()
    {
        if (stopped) return;
        stopped = true;
        // Disposing the timer first stops new ticks; a tick already running can still make logout
        // wait on the lock.
        heartbeat.Dispose();
        // Logout is best effort; a failure does not stop the cleanup below.
        try { api.Call("logout", credentials); } catch { }
        credentials.Clear();
        Bootstrap = null;
        Connection = null;
    }
}
