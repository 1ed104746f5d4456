/*
 * Shows a modal dialog where the player signs in with an ID and password or plays as a guest. Both
 * buttons go through Begin, which runs the portal call off the UI thread, builds a WebLoginSession
 * from the reply and closes the dialog with OK. Prompt reads launcher-login.json from the given
 * folder and returns that session, or null when the dialog closes without a login.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class WebLogin : Form
{
    public WebLoginSession Session { get; private set; }
    private readonly PortalClient api;
    private readonly TextBox id = new TextBox();
    private readonly TextBox password = new TextBox();
    private readonly Button login = new Button();
    private readonly Button guest = new Button();
    private readonly Label message = new Label();

    private WebLogin(PortalClient client)
    {
        api = client;
        Text = "h-tetra 로그인";
        ClientSize = new Size(388, 367);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("맑은 고딕", 9F);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        Controls.Add(new Label { Text = "h-tetra", Font = new Font("맑은 고딕", 22F, FontStyle.Bold), Location = new Point(25, 17), AutoSize = true });
        Controls.Add(new Label { Text = "계정으로 로그인하거나 게스트로 플레이하세요.", Location = new Point(27, 67), AutoSize = true });
        Controls.Add(new Label { Text = "아이디", Location = new Point(27, 106), AutoSize = true });
        id.SetBounds(27, 128, 333, 27);
        id.MaxLength = 24;
        Controls.Add(id);
        Controls.Add(new Label { Text = "비밀번호", Location = new Point(27, 165), AutoSize = true });
        password.SetBounds(27, 187, 333, 27);
        password.UseSystemPasswordChar = true;
        password.MaxLength = 128;
        Controls.Add(password);
        login.Text = "로그인하고 게임 시작";
        login.SetBounds(27, 229, 333, 35);
        login.Click += delegate { Begin(false); };
        Controls.Add(login);
        guest.Text = "게스트로 플레이";
        guest.SetBounds(27, 273, 160, 33);
        guest.Click += delegate { Begin(true); };
        Controls.Add(guest);
        LinkLabel join = new LinkLabel { Text = "회원가입", Location = new Point(222, 281), AutoSize = true };
        join.LinkClicked += delegate
        {
            // Opens the configured origin with a #join fragment in the default browser.
            Process.Start(new ProcessStartInfo(api.Website + "#join") { UseShellExecute = true });
        };
        Controls.Add(join);
        message.SetBounds(27, 317, 333, 43);
        message.ForeColor = Color.DarkRed;
        Controls.Add(message);
        // Enter in either box starts the account login, not guest play.
        AcceptButton = login;
    }

    private async void Begin(bool trial)
    {
        // Account login needs at least 3 ID and 8 password characters; guest play skips this and
        // sends an empty object.
        if (!trial && (id.Text.Length < 3 || password.Text.Length < 8)) { message.Text = "아이디와 8자 이상의 비밀번호를 입력하세요."; return; }
        // Disabling both buttons until the call ends prevents a second, parallel login.
        login.Enabled = guest.Enabled = false;
        message.Text = trial ? "체험 계정을 만드는 중…" : "로그인하는 중…";
        Dictionary<string, object> data = trial ? new Dictionary<string, object>() :
            new Dictionary<string, object> { { "id", id.Text }, { "password", password.Text } };
        try
        {
            // The blocking call runs on the thread pool; the await resumes on the UI thread, where
            // the controls below can be used.
            Dictionary<string, object> response = await Task.Run<Dictionary<string, object>>(
                () => api.Call(trial ? "guest" : "login", data));
            WebLoginSession session = new WebLoginSession(api, response);
            // If the dialog closed while waiting, the new session is disposed at once, stopping
            // its heartbeat and sending a logout.
            if (IsDisposed) { session.Dispose(); return; }
            Session = session;
            password.Clear();
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception error)
        {
            if (!IsDisposed)
            {
                message.Text = error.Message;
            }
        }
        finally
        {
            // Clearing drops this dictionary's reference to the password whether the call
            // succeeded or not.
            data.Clear();
            if (!IsDisposed)
            {
                login.Enabled = guest.Enabled = true;
            }
        }
    }

    public static WebLoginSession Prompt(string client)
    {
        // The returned session outlives the dialog; the caller must dispose it to log out.
        using (WebLogin screen = new WebLogin(new PortalClient(Path.Combine(client, "launcher-login.json"))))
            return screen.ShowDialog() == DialogResult.OK ? screen.Session : null;
    }
}
