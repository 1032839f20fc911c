/*
 * Walks the user through first-run setup on three stacked pages, one shown at a time. Go switches
 * the visible page and the nav bar, and Next validates and commits each page before advancing.
 * Page 0 writes the port and TLS mode into the shared ServerConfig. Page 1 sets the password and a
 * new API key, saves, and may add the firewall rule. The last click returns DialogResult.OK.
 */
namespace DraroNor.Server;

/// <summary>First-run config wizard: one question per page (Port → Admin password → Done),
/// larger text, validation, Back/Next.</summary>
internal sealed class Wizard : Form
{
    private readonly ServerConfig _cfg;
    private int _step;
    private readonly Panel[] _pages = new Panel[3];

    private readonly NumericUpDown _port = new() { Minimum = 1024, Maximum = 65535, Value = 5080, Width = 120, Font = new Font("Segoe UI", 14) };
    private readonly TextBox _pw1 = new() { UseSystemPasswordChar = true, Width = 320, Font = new Font("Segoe UI", 13) };
    private readonly TextBox _pw2 = new() { UseSystemPasswordChar = true, Width = 320, Font = new Font("Segoe UI", 13) };
    private readonly CheckBox _https = new() { Text = "Secure links (HTTPS) — recommended", Checked = true, AutoSize = true, Font = new Font("Segoe UI", 11) };
    private readonly Label _err = new() { ForeColor = Color.Firebrick, AutoSize = true, Font = new Font("Segoe UI", 10) };
    private readonly Label _done = new() { AutoSize = true, MaximumSize = new Size(500, 0), Font = new Font("Segoe UI", 11) };
    private readonly Button _back = new() { Text = "Back", Width = 100, Height = 38 };
    private readonly Button _next = new() { Text = "Next", Width = 120, Height = 38 };
    private readonly Label _steps = new() { AutoSize = true, Font = new Font("Segoe UI", 10), ForeColor = Color.Gray };

    public Wizard(ServerConfig cfg)
    {
        _cfg = cfg;
        Text = "Digital Panel Server setup";
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        MinimumSize = new Size(680, 520);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        Font = new Font("Segoe UI", 11);
        ClientSize = new Size(720, 560);
        // NumericUpDown rejects a Value outside Minimum..Maximum, so a stored port such as 80 is
        // shown as 1024 instead of throwing.
        _port.Value = Math.Clamp(cfg.Port, 1024, 65535);
        foreach (var t in new[] { _pw1, _pw2 })
        {
            t.Width = 420; t.MinimumSize = new Size(300, 34);
        }
        _err.MaximumSize = _done.MaximumSize = new Size(620, 0);

        Label H(string t) => new() { Text = t, Font = new Font("Segoe UI Semibold", 20), AutoSize = true, Margin = new Padding(0, 0, 0, 8) };
        Label T(string t) => new() { Text = t, AutoSize = true, MaximumSize = new Size(620, 0), ForeColor = Color.DimGray, Margin = new Padding(0, 6, 0, 12) };
        Label L(string t) => new() { Text = t, AutoSize = true, Margin = new Padding(0, 10, 0, 2) };

        _pages[0] = new Panel { Dock = DockStyle.Fill };
        _pages[0].Controls.Add(Column(H("1. Port"), T("Phones and the DraroNor app connect to this port. 5080 is fine unless another program uses it."), _port,
                                  T("HTTPS needs a one-time certificate install on phones (the admin page explains how). Untick for plain http on a trusted LAN."), _https));
        _pages[1] = new Panel { Dock = DockStyle.Fill };
        _pages[1].Controls.Add(Column(H("2. Admin password"), T("Protects the admin page (list and delete shares and votes). At least 6 characters."), L("Password"), _pw1, L("Repeat password"), _pw2, _err));
        _pages[2] = new Panel { Dock = DockStyle.Fill };
        _pages[2].Controls.Add(Column(H("3. Done"), _done));

        var bar = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 72, ColumnCount = 3, Padding = new Padding(24, 14, 24, 14) };
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _steps.Anchor = AnchorStyles.Left;
        _back.Height = _next.Height = 44; _back.Width = 110; _next.Width = 130;
        bar.Controls.Add(_steps, 0, 0);
        bar.Controls.Add(_back, 1, 0);
        bar.Controls.Add(_next, 2, 0);
        Controls.Add(bar);
        foreach (var p in _pages) Controls.Add(p);
        // Docking is laid out from the back of the z-order forward, so the bar claims the bottom
        // strip first and the Fill pages get only the space above it.
        bar.SendToBack();
        foreach (var p in _pages) p.BringToFront();
        AcceptButton = _next;

        // Go clamps its argument, so the step index stays within 0..2 whatever is passed.
        _back.Click += (_, _) => Go(_step - 1);
        _next.Click += (_, _) => Next();
        Go(0);
    }

    private void Go(int s)
    {
        _step = Math.Clamp(s, 0, 2);
        for (int i = 0; i < 3; i++) _pages[i].Visible = i == _step;
        // Back is hidden on step 0 and on the final page, which is reached only after the config
        // has been saved.
        _back.Visible = _step == 1;
        _next.Text = _step == 2 ? "Finish" : "Next";
        _steps.Text = "Step " + (_step + 1) + " of 3";
    }

    /// <summary>
    /// Each click acts on the current page, and a failed check returns early without changing
    /// _step.
    /// </summary>
    private void Next()
    {
        if (_step == 0)
        {
            int port = (int)_port.Value;
            // Rejecting here leaves _cfg untouched and keeps the user on page 0.
            if (!ServerConfig.PortFree(port)) { MessageBox.Show(this, "Port " + port + " is already in use. Choose another.", "Digital Panel Server"); return; }
            _cfg.Port = port;
            // Only "off" disables HTTPS, and the HTTPS port is moved only when TLS is on and its
            // current port is busy.
            _cfg.Tls = _https.Checked ? "localca" : "off";
            // Random.Next(1, 200) yields 1..199, so the fallback lands in 5444..5642; a draw of 57
            // gives 5500.
            if (_cfg.Tls != "off" && !ServerConfig.PortFree(_cfg.HttpsPort)) _cfg.HttpsPort = 5443 + new Random().Next(1, 200);
            Go(1);
        }
        else if (_step == 1)
        {
            // Errors show inline in _err, and the user stays on page 1.
            if (_pw1.Text.Length < 6) { _err.Text = "At least 6 characters."; return; }
            if (_pw1.Text != _pw2.Text) { _err.Text = "Passwords do not match."; return; }
            // The password, a fresh API key and the step 0 port and TLS choices are saved together
            // before the firewall step, so a declined UAC prompt still leaves a saved config.
            _cfg.SetPassword(_pw1.Text);
            _cfg.ApiKey = ServerConfig.NewApiKey();
            _cfg.Save();
            // Short-circuit evaluation means Allow, and its UAC prompt, runs only when no rule
            // with that name exists yet.
            bool firewall = !FirewallRule.Exists() && FirewallRule.Allow(_cfg);
            _done.Text = "DraroNor Server is ready.\n\n"
                       + "On this PC: http://localhost:" + _cfg.Port + "/admin  (user: admin)\n"
                       + "For phones on the same Wi-Fi: " + _cfg.BaseUrl() + "\n\n"
                       + "The DraroNor app on this PC connects automatically. For another PC, enter this key in "
                       + "Settings → Server:\n" + _cfg.ApiKey + "\n\n"
                       + "If phones cannot connect, allow DraroNor Server in the Windows Firewall when asked.";
            Go(2);
        }
        else { DialogResult = DialogResult.OK; Close(); }
    }

    /// <summary>
    /// Stacks the given controls top to bottom in one non-wrapping column that fills its parent, in
    /// the order passed.
    /// </summary>
    internal static FlowLayoutPanel Column(params Control[] cs)
    {
        var f = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill };
        f.AutoScroll = true; // resized text (large or High DPI) stays reachable instead of overflowing under the nav bar
        f.Padding = new Padding(32, 28, 24, 12);
        f.Controls.AddRange(cs);
        return f;
    }
}
