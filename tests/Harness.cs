/*
 * Gives every test class a clean machine state and a UI thread. The assembly attribute runs tests
 * one at a time, as the shared data folder, service and resolv.conf require. Each constructor
 * disables DNS if a backup exists, stops the service, forgets the pairing, deletes the data
 * folder's JSON files and restores resolv.conf as first read. Window opens SetupForm on the hidden
 * form's thread and reads its private fields by reflection through OnUi. Do, Until and Answer let
 * a test click and wait as a user would.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace DorteRix.Kid.Tests;

// Runs inside stubs/run: the stand-in server, the private resolv.conf and data folder, and stubs/ on PATH.
public abstract class Harness
{
    /// <summary>
    /// Read once, on first use of the class and before any test changes it, so every constructor
    /// can write back the same contents.
    /// </summary>
    static readonly string resolvConf = File.ReadAllText("/etc/resolv.conf");
    /// <summary>
    /// A hidden form whose thread runs the message loop. OnUi sends each call there through Invoke,
    /// which blocks until the call finishes and returns its result.
    /// </summary>
    static readonly Form host = StartUi();

    protected Harness()
    {
        // Disable runs first, while the backup still names the adapters to restore. The sc stop
        // that follows also covers tests that start the service without Enable, and Run ignores
        // its exit code.
        if (File.Exists(Path.Combine(Store.Root, "dns-backup.json"))) WindowsHeartbeat.Manage("Disable", CancellationToken.None).GetAwaiter().GetResult();
        Run("sc", "stop DorteRixKidPrototype");
        Store.Forget();
        foreach (var file in Directory.GetFiles(Store.Root, "*.json")) File.Delete(file);
        File.WriteAllText("/etc/resolv.conf", resolvConf);
    }

    static Form StartUi()
    {
        var ready = new ManualResetEventSlim();
        Form? form = null;
        // ready is set from Load, which fires inside Application.Run, so StartUi returns only once
        // Invoke can reach the thread. IsBackground keeps this thread from holding the test
        // process open.
        var thread = new Thread(() => { form = new Form { ShowInTaskbar = false }; form.Load += (_, _) => ready.Set(); Application.Run(form); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA); thread.Start(); ready.Wait();
        return form!;
    }
    protected static T OnUi<T>(Func<T> action) => (T)host.Invoke(action);
    /// <summary>
    /// Checks the condition first, then every 200 ms, and throws a TimeoutException naming what
    /// once the deadline passes.
    /// </summary>
    protected static void Until(Func<bool> condition, int seconds = 30, string what = "condition")
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); Thread.Sleep(200))
            if (DateTime.UtcNow > end) throw new TimeoutException("Timed out waiting for " + what);
    }
    protected static (int Code, string Output) Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Standard output and standard error come back as one string, output first.
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }
    // The parent's side, through the stand-in parent app.
    protected static JsonElement Parent(string arguments)
    {
        // A nonzero exit fails the test with the command's output as the message.
        var (code, output) = Run("parent", arguments);
        Assert.True(code == 0, output);
        return JsonDocument.Parse(output).RootElement;
    }
    // Paired with an enrollment code; with bootstrap, the resolver's addresses saved as Test and enable DNS saves them.
    protected static async Task<Provision> Pair(bool bootstrap = false)
    {
        // Each pairing uses a fresh enrollment code from the parent side.
        await Enrollment.Pair(Parent("code").GetProperty("code").GetString()!);
        var state = Store.Load();
        // The addresses are resolved through the test's current resolver and saved in the store,
        // so the resolver host can be reached without name lookups.
        if (bootstrap) { state.Bootstrap = (await System.Net.Dns.GetHostAddressesAsync("dns.filter.example")).Select(a => a.ToString()).ToArray(); Store.Save(state); }
        return state.Provision!;
    }
    protected static JsonElement LastReport(Provision provision) => Parent("show " + provision.installation_id).GetProperty("report");

    // The setup window, opened as the program opens it, on the test UI thread.
    internal sealed class Window : IDisposable
    {
        /// <summary>
        /// Created and shown on the UI thread, so the form's handle belongs to that thread and
        /// every later OnUi call can reach it.
        /// </summary>
        public readonly SetupForm Form = OnUi(() => { var form = new SetupForm(); form.Show(); return form; });
        /// <summary>
        /// Reads a private instance field by name. A wrong name fails with a
        /// NullReferenceException.
        /// </summary>
        public T Field<T>(string name) => OnUi(() => (T)typeof(SetupForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form));
        public string Status => Text("status");
        public string Text(string field) => OnUi(() => Field<Control>(field).Text);
        public bool Visible(string field) => OnUi(() => Field<Control>(field).Visible);
        /// <summary>
        /// Do treats an enabled layout panel as the end of an action.
        /// </summary>
        public bool Idle => OnUi(() => Field<FlowLayoutPanel>("layout").Enabled);
        // As a user would: on the Setup & recovery tab.
        public void Click(string text) => OnUi(() => { Field<TabControl>("tabs").SelectedIndex = 1; Field<FlowLayoutPanel>("layout").Controls.OfType<Button>().Single(b => b.Text == text).PerformClick(); return 0; });
        // Clicks and waits until the window is idle again.
        public string Do(string text, int seconds = 60)
        {
            Click(text);
            try { Until(() => Idle, seconds, text); }
            catch (TimeoutException) { throw new TimeoutException($"{text}: {Status} {OnUi(() => string.Join(" ", Application.OpenForms.Cast<Form>().SelectMany(f => f.Controls.Cast<Control>()).Select(c => c.Text)))}"); }
            return Status;
        }
        // Answers the message box that the window shows next.
        public void Answer(DialogResult result) => Task.Run(() =>
        {
            Form? box = null;
            Until(() => (box = OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != host && f != Form))) != null, 10, "message box");
            OnUi(() => box!.DialogResult = result);
        });
        public void Dispose() => OnUi(() => { Form.Close(); return 0; });
    }
}
