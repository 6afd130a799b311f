/*
 * Keeps counters, the last HTTP status and the last error under one lock, and writes them as JSON
 * to service-health.json under Store.Root. The write happens immediately, then every two seconds,
 * and once more on Dispose. Write failures are swallowed.
 */
using System.Net.Sockets;
using System.Text.Json;

namespace DorteRix.Kid;

// Redacted counters for support and troubleshooting. Only server-controlled
// HTTP status codes are stored; names, addresses, queries, and tokens are not.
internal sealed class ProxyHealth : IDisposable
{
    readonly object gate = new();
    readonly Dictionary<string, long> counts = [];
    readonly System.Threading.Timer timer;
    readonly DateTimeOffset started = DateTimeOffset.UtcNow;
    int httpStatus;
    string? lastError;
    DateTimeOffset? errorAt;
    /// <summary>
    /// A due time of zero writes the file as soon as the object is built; timer callbacks run on
    /// the thread pool, and the lock orders them against updates.
    /// </summary>
    public ProxyHealth() => timer = new(_ => Flush(), null, TimeSpan.Zero, TimeSpan.FromSeconds(2));
    public void Count(string name)
    {
        lock (gate) counts[name] = counts.GetValueOrDefault(name) + 1;
    }
    public void Http(int status)
    {
        lock (gate) httpStatus = status;
    }
    public void Error(string stage, Exception error)
    {
        lock (gate)
        {
            // Error("upstream", ex) increments the key upstream_errors.
            counts[stage + "_errors"] = counts.GetValueOrDefault(stage + "_errors") + 1;
            var chain = new List<string>();
            // For example, an HttpRequestException wrapping a refused socket connect is recorded
            // as upstream:HttpRequestException/SocketException:ConnectionRefused.
            for (var current = error; current is not null; current = current.InnerException)
                chain.Add(current is SocketException s ? "SocketException:" + s.SocketErrorCode : current.GetType().Name);
            lastError = stage + ":" + string.Join("/", chain);
            errorAt = DateTimeOffset.UtcNow;
        }
    }
    void Flush()
    {
        // Serializing under the lock keeps counts from changing while it is read.
        lock (gate)
        {
            try
            {
                var document = new { started, updated = DateTimeOffset.UtcNow, httpStatus, lastError, errorAt, counts };
                File.WriteAllText(Path.Combine(Store.Root, "service-health.json"), JsonSerializer.Serialize(document));
            }
            catch { /* diagnostics must never affect filtering */ }
        }
    }
    public void Dispose()
    {
        // The timer stops first, then a final flush records the latest counts.
        timer.Dispose();
        Flush();
    }
}
