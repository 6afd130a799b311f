/*
 * Hosts the setup window with a Status tab and a Setup & recovery tab. StartPairing creates or
 * reuses a persisted pending pairing and shows its QR code, and a two-second timer then calls
 * PollPairing until the server returns a provision, which is saved. Every button runs through
 * Execute, which disables the layout while one action runs and reports failures. State is reloaded
 * from Store at the start of each action, not cached in the form.
 */
namespace DorteRix.Kid;

using System.Net;
using QRCoder;

internal sealed class SetupForm : Form
{
    private readonly FlowLayoutPanel layout;
    private readonly PictureBox qr;
    private readonly TextBox pairingLink;
    private readonly Label confirmation;
    private readonly TabControl tabs;
    private StatusDashboard dashboard;
    private readonly Label status;
    private readonly System.Windows.Forms.Timer polling;
    private readonly CancellationTokenSource closing = new();
    /// <summary>
    /// Set when the server reported the pairing as gone; the next StartPairing then drops the saved
    /// pending pairing instead of reusing it.
    /// </summary>
    private bool expired;

    public SetupForm()
    {
        Text = "DorteRix Kid · Windows prototype";
        ClientSize = new Size(780, 860);
        MinimumSize = new Size(700, 650);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 11);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        qr = new PictureBox { Width = 264, Height = 264, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, Visible = false };
        pairingLink = new TextBox { Width = 540, ReadOnly = true, Visible = false };
        confirmation = new Label { Width = 540, Height = 36, Font = new Font("Segoe UI", 16, FontStyle.Bold), Visible = false };
        polling = new System.Windows.Forms.Timer { Interval = 2000 };
        tabs = new TabControl { Dock = DockStyle.Fill };
        status = new Label { AutoSize = false, Width = 540, Height = 145, Text = "Connect this PC from the DorteRix Parent iOS app." };
        layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(28), WrapContents = false, AutoScroll = true };
        layout.Controls.Add(new Label { Text = "Set up this PC", Font = new Font("Segoe UI", 23, FontStyle.Bold), AutoSize = true, Margin = new Padding(0, 0, 0, 14) });
        layout.Controls.Add(new Label { Text = "1  On iPhone, open DorteRix Parent → Devices → Add child device.\n2  Scan this PC’s QR code, match the code, and bind the child/profile.\n3  Return here to test and enable encrypted DNS.", Width = 550, Height = 82 });
        layout.Controls.Add(qr);
        layout.Controls.Add(confirmation);
        layout.Controls.Add(pairingLink);
        AddButton("Show QR code / retry pairing", StartPairing);
        AddButton("Copy pairing link", CopyPairingLink);
        polling.Tick += async (_, _) =>
        {
            // A tick that arrives while another action is running returns before Stop, so the
            // timer keeps running and polling resumes on a later tick.
            if (!layout.Enabled) return;
            // Stopping before the await prevents overlapping polls; PollPairing restarts the timer
            // only on a 202, so any exception leaves polling stopped until retry.
            polling.Stop();
            layout.Enabled = false;
            try { await PollPairing(); }
            catch (OperationCanceledException) when (closing.IsCancellationRequested) { }
            catch (PairingExpiredException ex) { expired = true; HidePairing(); status.Text = ex.Message; }
            catch { status.Text = "Pairing connection interrupted. Click retry to resume with the same QR code."; }
            finally { if (!IsDisposed) layout.Enabled = true; }
        };
        // Pairing starts automatically on first display only when no provision is saved, and
        // errors go to the status label rather than a message box.
        Shown += async (_, _) =>
        {
            layout.Enabled = false;
            try { if (Store.Load().Provision is null) await StartPairing(); }
            catch (PairingExpiredException ex) { status.Text = ex.Message; }
            catch { status.Text = "Pairing unavailable. Click retry to resume; the pending code is retained."; }
            finally { if (!IsDisposed) layout.Enabled = true; }
        };
        AddButton("Test and enable DNS", async () =>
        {
            var state = Store.Load();
            var provision = state.Provision ?? throw new InvalidOperationException("Pair this PC first.");
            status.Text = "Preparing the encrypted resolver connection…";
            // Bootstrap addresses are refreshed only while dns-backup.json is absent, the same
            // file that blocks forgetting pairing; a failed or 8-second-timed-out lookup with no
            // earlier addresses reaches Execute.
            if (!File.Exists(Path.Combine(Store.Root, "dns-backup.json")))
            {
                // Save the resolver's addresses before DNS changes; on failure the saved ones are kept.
                try { state.Bootstrap = (await Dns.GetHostAddressesAsync(provision.Resolver().Host).WaitAsync(TimeSpan.FromSeconds(8))).Select(x => x.ToString()).ToArray(); }
                catch when (state.Bootstrap.Length > 0) { }
                Store.Save(state);
            }
            // Resolve the API before DNS changes; on failure the previous addresses are kept.
            try { state.ApiBootstrap = (await Dns.GetHostAddressesAsync("api.dorterix.com").WaitAsync(TimeSpan.FromSeconds(5))).Select(x => x.ToString()).ToArray(); }
            catch { }
            Store.Save(state);
            // Preflight uses the addresses just saved and runs before Manage, so a failing
            // resolver stops the action before adapters are configured.
            using var preflight = new DohTransport(state);
            await preflight.Preflight();
            status.Text = "Resolver checks passed. Starting the DNS service and configuring saved adapters…";
            await Manage("Enable");
            status.Text = "DNS enabled. Checking filtering and updating the parent app…";
            // Rewrapping as InvalidOperationException makes Execute show this explanation rather
            // than its generic message.
            try { await Check(); }
            catch { throw new InvalidOperationException("DNS enable completed, but the follow-up check or parent status update did not complete. Open Status and retry Check now. Pairing and DNS settings are retained."); }
        });
        AddButton("Check connection", Check);
        AddButton("Remove DNS and restore previous settings", async () =>
        {
            await Manage("Disable");
            status.Text = "Previous DNS settings restored. Pairing is retained.";
            // The forced check-and-report runs only for a paired PC.
            if (Store.Load().Provision is not null)
                await WindowsHeartbeat.CheckAndReport(CancellationToken.None, force: true);
        });
        AddButton("Forget local pairing", () =>
        {
            if (File.Exists(Path.Combine(Store.Root, "dns-backup.json"))) throw new InvalidOperationException("Remove DNS before forgetting pairing.");
            // Polling stops and expired resets, so a later StartPairing starts from nothing after
            // Store.Forget.
            if (MessageBox.Show("Forget credentials on this PC? This does not revoke the device in the parent account.", Text, MessageBoxButtons.OKCancel) == DialogResult.OK)
            { polling.Stop(); HidePairing(); Store.Forget(); expired = false; status.Text = "Local pairing forgotten. Revoke or rotate the old device in the parent account before reassigning."; }
            return Task.CompletedTask;
        });
        layout.Controls.Add(status);
        var statusPage = new TabPage("Status");
        var setupPage = new TabPage("Setup & recovery");
        // The dashboard's check goes through Execute, which gives it the same locking and error
        // reporting as the buttons.
        dashboard = new StatusDashboard(() => Execute(Check), () => tabs.SelectedTab = setupPage);
        statusPage.Controls.Add(dashboard);
        setupPage.Controls.Add(layout);
        tabs.TabPages.Add(statusPage); tabs.TabPages.Add(setupPage); Controls.Add(tabs);
        try { if (Store.Load().Provision is null) tabs.SelectedTab = setupPage; }
        catch { }
        // Do not call this paired/protected: opening the window still performs no current check.
        try { if (Store.Load().Provision is not null) status.Text = "Saved pairing found. Run a connection check or enable DNS. No protection check has run in this session."; }
        catch { status.Text = "Cannot read saved pairing. Run the installed app as administrator."; }
    }

    Task CopyPairingLink()
    {
        if (!string.IsNullOrEmpty(pairingLink.Text)) Clipboard.SetText(pairingLink.Text);
        return Task.CompletedTask;
    }

    void HidePairing()
    {
        qr.Visible = confirmation.Visible = pairingLink.Visible = false;
        qr.Image?.Dispose(); qr.Image = null; pairingLink.Clear();
    }

    /// <summary>
    /// On PairingExpiredException the shown QR is cleared and expired is set before rethrowing, so
    /// the next attempt starts fresh.
    /// </summary>
    async Task StartPairing()
    {
        polling.Stop();
        var state = Store.Load();
        if (state.Provision is not null) throw new InvalidOperationException("This PC is already paired. Test and enable DNS, or check its connection.");
        if (expired) { state.NativePairing = null; expired = false; }
        state.NativePairing ??= new PendingPairing();
        // Saving before contacting the server keeps the pending pairing, so a retry after a failed
        // Start reuses it.
        Store.Save(state);
        try
        {
            using var http = Enrollment.Client();
            // A stored session is reused, which keeps the same QR code across retries.
            if (state.NativePairing.Session is null) { state.NativePairing.Session = await NativePairing.Start(http, state.NativePairing, closing.Token); }
            Store.Save(state);
            var session = state.NativePairing.Session!; session.Validate();
            using var data = QRCodeGenerator.GenerateQrCode(session.pairing_uri, QRCodeGenerator.ECCLevel.M);
            using var code = new QRCode(data); qr.Image?.Dispose(); qr.Image = code.GetGraphic(4);
            // The picture box takes the generated bitmap's size, at 4 pixels per QR module,
            // replacing the initial 264 square.
            qr.Width = qr.Image.Width; qr.Height = qr.Image.Height;
            confirmation.Text = "Matching code: " + session.confirmation_code;
            pairingLink.Text = session.pairing_uri;
            confirmation.Visible = pairingLink.Visible = qr.Visible = true;
            status.Text = "Scan with DorteRix Parent on iPhone. Confirm the matching code, choose the child and profile, and tap Bind child device. Keep this window open. The link can also be pasted in the parent app.";
            polling.Start();
        }
        catch (PairingExpiredException) { expired = true; HidePairing(); throw; }
    }

    async Task PollPairing()
    {
        var state = Store.Load();
        // Returning without restarting the timer ends polling when the PC is already paired or has
        // no session.
        if (state.Provision is not null || state.NativePairing?.Session is null) return;
        using var http = Enrollment.Client();
        var provision = await NativePairing.Poll(http, state.NativePairing, closing.Token);
        if (provision is null) { polling.Start(); return; }
        // With the provision saved and the pending pairing cleared, later StartPairing calls
        // refuse and later polls return early.
        state.Provision = provision; state.NativePairing = null; state.PendingCode = state.Retry = null; Store.Save(state);
        HidePairing(); tabs.SelectedIndex = 0;
        status.Text = "Parent approved this PC. Next: Test and enable DNS. New policy can take about a minute to publish. DNS protection is not enabled yet.";
    }
    /// <summary>
    /// Cancelling closing aborts any in-flight Start or Poll; the tick handler swallows that
    /// cancellation.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) { polling.Stop(); polling.Dispose(); closing.Cancel(); qr.Image?.Dispose(); base.OnFormClosed(e); }

    void AddButton(string title, Func<Task> action)
    {
        var button = new Button { Text = title, AutoSize = true, MinimumSize = new Size(0, 33) };
        button.Click += async (_, _) => await Execute(action); layout.Controls.Add(button);
    }
    /// <summary>
    /// Only InvalidOperationException and IOException messages are shown verbatim. The dashboard
    /// refreshes after every action, even a failed one, unless the form is disposed.
    /// </summary>
    async Task Execute(Func<Task> action)
    {
        // A disabled layout marks an action in progress, so clicks meanwhile are dropped, not
        // queued.
        if (!layout.Enabled) return;
        layout.Enabled = false; status.Text = "Working…";
        try { await action(); }
        catch (Exception ex) { status.Text = ex is InvalidOperationException or IOException ? ex.Message : "Operation failed. Check network connectivity and Windows service state, then retry. No protection is confirmed."; MessageBox.Show(this, status.Text, "DorteRix · Check needs attention", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { if (!IsDisposed) { layout.Enabled = true; await dashboard.RefreshStatus(); } }
    }
    static Task Manage(string action) => WindowsHeartbeat.Manage(action, CancellationToken.None);
    /// <summary>
    /// verified picks the message, and a present applied_policy_revision adds that the latest
    /// policy was verified.
    /// </summary>
    async Task Check()
    {
        var observation = await WindowsHeartbeat.CheckAndReport(CancellationToken.None, force: false);
        status.Text = observation.verified
            ? $"DNS checks passed at {DateTime.Now:t}. Parent status updated. " +
              (observation.applied_policy_revision.HasValue ? "Latest policy verified. " : "Policy revision unconfirmed. ") +
              "Background checks continue while the DNS service runs."
            : "Protection was not verified. Parent status updated; check adapter settings and the DNS service.";
    }
}
