/*
 * A WinForms control that shows a protection-status banner over five status cards and repaints
 * them on a three-second timer, on load, whenever it becomes visible, and after a manual check.
 * RefreshStatus gathers local evidence and passes it to DashboardStatus.Build, whose result Apply
 * paints onto the labels. That evidence is the saved pairing state, the Windows service status, a
 * service-health JSON file, a cached snapshot and an Inspect call made at most every 15 seconds. A
 * refreshing flag stops overlapping refreshes, since timer ticks and events can fire while an
 * earlier refresh is still awaiting.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.ServiceProcess;
using System.Text.Json;
using System.Windows.Forms;

namespace DorteRix.Kid;

internal sealed class StatusDashboard : UserControl
{
    /// <summary>
    /// Started in the Load handler and stopped and disposed in Dispose, so ticks only arrive while
    /// the control is alive.
    /// </summary>
    private readonly System.Windows.Forms.Timer refresh = new() { Interval = 3000 };
    private readonly FlowLayoutPanel stack = new()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        Padding = new Padding(22),
    };
    private readonly Label heading = new()
    {
        Text = "Protection status",
        AutoSize = true,
        Font = new Font("Segoe UI", 24, FontStyle.Bold),
        Margin = new Padding(0, 0, 0, 8),
    };
    private readonly Label subtitle = new()
    {
        Text = "DorteRix Kid for Windows\nLive service health and the latest DNS protection checks",
        Height = 42,
        ForeColor = Color.FromArgb(75, 89, 104),
    };
    private readonly Panel banner = new()
    {
        Height = 85,
        Padding = new Padding(16),
        Margin = new Padding(0, 0, 0, 16),
    };
    private readonly Label bannerTitle = new()
    {
        Dock = DockStyle.Top,
        Height = 31,
        Font = new Font("Segoe UI", 16, FontStyle.Bold),
    };
    private readonly Label bannerDetail = new()
    {
        Dock = DockStyle.Fill,
    };
    /// <summary>
    /// Card order matches the index into DashboardState.Items, so card i always shows Items[i].
    /// </summary>
    private readonly List<(Panel Panel, Label Title, Label Value, Label Detail)> cards = [];
    private readonly Button check = new()
    {
        Text = "Check now & update parent",
        AutoSize = true,
        Height = 40,
        FlatStyle = FlatStyle.Flat,
        BackColor = Color.FromArgb(25, 67, 100),
        ForeColor = Color.White,
        Padding = new Padding(12, 6, 12, 6),
    };
    private readonly Label footer = new()
    {
        Text = "Status refreshes every few seconds. DNS checks are point-in-time evidence; other apps or network settings can affect coverage.",
        Height = 48,
        ForeColor = Color.FromArgb(75, 89, 104),
    };
    /// <summary>
    /// Set for the whole of RefreshStatus; a refresh that starts while it is true returns at once
    /// rather than queueing.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// Null while unpaired, true if the last Inspect call completed, false if it threw.
    /// </summary>
    private bool? configured;
    /// <summary>
    /// Time of the last Inspect call; setting it to null forces a new Inspect on the next refresh.
    /// </summary>
    private DateTimeOffset? inspected;

    public StatusDashboard(Func<Task> runCheck, Action setup)
    {
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(244, 247, 250);
        Font = new Font("Segoe UI", 10);

        // Docked controls added later claim their edge first, so the title takes the top and the
        // detail fills what remains; the card rows below use the same order.
        banner.Controls.Add(bannerDetail);
        banner.Controls.Add(bannerTitle);
        stack.Controls.Add(heading);
        stack.Controls.Add(subtitle);
        stack.Controls.Add(banner);

        // Five cards are built, and Apply reads that many entries from Items.
        for (var index = 0; index < 5; index++)
        {
            var row = new Panel
            {
                Height = 112,
                BackColor = Color.White,
                Padding = new Padding(16, 10, 16, 10),
                Margin = new Padding(0, 0, 0, 10),
            };
            var title = new Label
            {
                Dock = DockStyle.Top,
                Height = 22,
                ForeColor = Color.FromArgb(66, 80, 95),
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
            };
            var value = new Label
            {
                Dock = DockStyle.Top,
                Height = 27,
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
            };
            var detail = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(75, 89, 104),
                AutoEllipsis = false,
            };
            row.Controls.Add(detail);
            row.Controls.Add(value);
            row.Controls.Add(title);
            cards.Add((row, title, value, detail));
            stack.Controls.Add(row);
        }

        var actions = new FlowLayoutPanel
        {
            Height = 55,
            WrapContents = false,
            Margin = new Padding(0, 4, 0, 6),
        };
        actions.Controls.Add(check);
        var setupButton = new Button
        {
            Text = "Setup & recovery",
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            Padding = new Padding(12, 6, 12, 6),
            Margin = new Padding(12, 3, 3, 3),
        };
        setupButton.Click += (_, _) => setup();
        actions.Controls.Add(setupButton);
        // The button stays disabled while the check runs. The finally block re-enables it even if
        // runCheck throws and skips the UI work if the control was disposed during the await.
        check.Click += async (_, _) =>
        {
            check.Enabled = false;
            try { await runCheck(); }
            finally
            {
                if (!IsDisposed)
                {
                    check.Enabled = true;
                    // Clearing the timestamp makes the following refresh call Inspect again
                    // instead of reusing a result up to 15 seconds old.
                    inspected = null;
                    await RefreshStatus();
                }
            }
        };
        stack.Controls.Add(actions);
        stack.Controls.Add(footer);
        Controls.Add(stack);

        Resize += (_, _) =>
        {
            // Leaves a 65-pixel margin with a 400-pixel floor; a 900-pixel client gives 835, while
            // 420 gives 355 and is raised to 400.
            var width = Math.Max(400, ClientSize.Width - 65);
            subtitle.Width = banner.Width = actions.Width = footer.Width = width;
            foreach (var row in cards) row.Panel.Width = width;
        };
        refresh.Tick += async (_, _) => await RefreshStatus();
        Load += async (_, _) =>
        {
            refresh.Start();
            await RefreshStatus();
        };
        // Refreshes only when the control is being shown, not when it is hidden.
        VisibleChanged += async (_, _) => { if (Visible) await RefreshStatus(); };
    }

    public async Task RefreshStatus()
    {
        // Ticks that land during a slow refresh are dropped rather than queued.
        if (refreshing || IsDisposed) return;
        refreshing = true;
        try
        {
            var state = Store.Load();
            var paired = state.Provision is not null;
            // Stays null when opening or querying the service throws, so the dashboard can tell an
            // unknown state from a stopped one.
            bool? running = null;
            try
            {
                using var controller = new ServiceController("DorteRixKidPrototype");
                running = controller.Status == ServiceControllerStatus.Running;
            }
            catch { }

            // A missing or unreadable health file leaves health null, and Build then receives null
            // start and update times.
            ServiceHealth? health = null;
            StatusSnapshot? snapshot = null;
            try
            {
                health = JsonSerializer.Deserialize<ServiceHealth>(
                    File.ReadAllText(Path.Combine(Store.Root, "service-health.json")));
            }
            catch { }
            if (paired)
            {
                try
                {
                    snapshot = JsonSerializer.Deserialize<StatusSnapshot>(
                        File.ReadAllText(WindowsHeartbeat.SnapshotPath(state.Provision!.installation_id)));
                    // A snapshot written for another installation is discarded so it cannot count
                    // as evidence for this one.
                    if (snapshot?.installation_id != state.Provision!.installation_id) snapshot = null;
                }
                catch { /* no evidence cached yet */ }

                // Throttles Inspect to once per 15 seconds; with three-second ticks that is
                // roughly every fifth refresh, and configured keeps its last value in between.
                if (inspected is null || DateTimeOffset.UtcNow - inspected.Value > TimeSpan.FromSeconds(15))
                {
                    try
                    {
                        await WindowsHeartbeat.Manage("Inspect", CancellationToken.None);
                        configured = true;
                    }
                    catch { configured = false; }
                    inspected = DateTimeOffset.UtcNow;
                }
            }
            else
            {
                // Clearing both values once unpaired means a later pairing starts with an
                // immediate Inspect.
                configured = null;
                inspected = null;
            }

            if (!IsDisposed) Apply(DashboardStatus.Build(
                paired, running, health?.started, health?.updated,
                configured, inspected, snapshot, DateTimeOffset.UtcNow));
        }
        catch
        {
            // Any failure outside the inner catches, such as Store.Load throwing, paints a
            // fallback built as an unpaired state, with its title and detail replaced by an
            // administrator hint.
            if (!IsDisposed) Apply(DashboardStatus.Build(
                false, null, null, null, null, null, null, DateTimeOffset.UtcNow) with
            {
                Title = "Status unavailable",
                Detail = "Cannot read local status. Reopen the installed app as administrator.",
            });
        }
        finally { refreshing = false; }
    }

    /// <summary>
    /// Maps each level to a text color, a light background tint and a label; any level other than
    /// Green or Red falls back to yellow.
    /// </summary>
    private static (Color Main, Color Tint, string Label) Palette(StatusLevel level) => level switch
    {
        StatusLevel.Green => (Color.FromArgb(22, 111, 68), Color.FromArgb(226, 244, 234), "GREEN"),
        StatusLevel.Red => (Color.FromArgb(169, 40, 47), Color.FromArgb(255, 233, 233), "RED"),
        _ => (Color.FromArgb(131, 87, 9), Color.FromArgb(255, 246, 216), "YELLOW"),
    };

    private void Apply(DashboardState state)
    {
        var theme = Palette(state.Level);
        banner.BackColor = theme.Tint;
        bannerTitle.ForeColor = theme.Main;
        bannerTitle.Text = "●  " + state.Title;
        bannerDetail.Text = state.Detail;
        // Items must hold at least as many entries as there are cards, or the indexer throws.
        for (var index = 0; index < cards.Count; index++)
        {
            var card = cards[index];
            var item = state.Items[index];
            var itemTheme = Palette(item.Level);
            card.Title.Text = item.Title;
            card.Value.Text = "●  " + itemTheme.Label + " · " + item.Summary;
            card.Value.ForeColor = itemTheme.Main;
            card.Detail.Text = item.Detail;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Stopping first means no tick can start another refresh while the control is torn
            // down.
            refresh.Stop();
            refresh.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Property names match the lowercase JSON keys because System.Text.Json matches names
    /// case-sensitively by default.
    /// </summary>
    private sealed record ServiceHealth(DateTimeOffset started, DateTimeOffset updated);
}
