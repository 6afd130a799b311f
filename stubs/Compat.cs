// Stand-ins for the .NET 5+ members that DorteRix.Kid calls and that neither .NET Framework 4.8 (Mono)
// nor the Polyfill package has: SocketsHttpHandler with ConnectCallback, Dns.GetHostAddressesAsync with a
// token, TcpListener.AcceptTcpClientAsync with a token, Application.SetHighDpiMode and array ranges.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace System.Runtime.CompilerServices
{
    static class RuntimeHelpers
    {
        // What the compiler calls for array[range].
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length]; Array.Copy(array, offset, result, 0, length); return result;
        }
    }
}

namespace System.Windows.Forms
{
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
    static class HighDpi
    {
        /// <summary>
        /// Any mode except DpiUnaware becomes system-wide awareness here; .NET's
        /// Application.SetHighDpiMode sets per-monitor awareness for PerMonitor and PerMonitorV2.
        /// </summary>
        extension(Application)
        {
            // Windows' process-wide DPI awareness; other systems do no DPI scaling, so there is nothing to set.
            public static bool SetHighDpiMode(HighDpiMode mode) => mode != HighDpiMode.DpiUnaware && Environment.OSVersion.Platform == PlatformID.Win32NT && SetProcessDPIAware();
        }
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    }
}

namespace System.Net.Http
{
    public sealed class SocketsHttpConnectionContext(DnsEndPoint endPoint, HttpRequestMessage request)
    {
        public DnsEndPoint DnsEndPoint { get; } = endPoint;
        public HttpRequestMessage InitialRequestMessage { get; } = request;
    }

    // HTTP/1.1 over the stream that ConnectCallback returns, TLS validated against the request's host; one connection a request.
    public sealed class SocketsHttpHandler : HttpMessageHandler
    {
        /// <summary>
        /// This stub ignores AllowAutoRedirect, UseProxy and PooledConnectionLifetime, so it never
        /// follows redirects, uses a proxy or reuses connections; .NET's handler honours all three.
        /// </summary>
        public bool AllowAutoRedirect { get; set; }
        public bool UseProxy { get; set; }
        public TimeSpan PooledConnectionLifetime { get; set; }
        public Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<Stream>>? ConnectCallback { get; set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var uri = request.RequestUri!;
            var connect = ConnectCallback ?? throw new InvalidOperationException("ConnectCallback is required.");
            // The stream is always wrapped in TLS here, whatever the URI scheme, whereas .NET's
            // handler speaks plain TCP for http URIs.
            using var tls = new SslStream(await connect(new(new DnsEndPoint(uri.Host, uri.Port), request), ct), false);
            await tls.AuthenticateAsClientAsync(uri.Host).WaitAsync(ct);
            var body = request.Content == null ? [] : await request.Content.ReadAsByteArrayAsync();
            var head = new StringBuilder($"{request.Method} {uri.PathAndQuery} HTTP/1.1\r\nHost: {uri.Host}\r\nConnection: close\r\nContent-Length: {body.Length}\r\n");
            foreach (var header in request.Headers.Concat(request.Content?.Headers.Where(h => h.Key != "Content-Length") ?? []))
                head.Append($"{header.Key}: {string.Join(", ", header.Value)}\r\n");
            var bytes = Encoding.ASCII.GetBytes(head.Append("\r\n").ToString());
            await tls.WriteAsync(bytes, 0, bytes.Length, ct); await tls.WriteAsync(body, 0, body.Length, ct); await tls.FlushAsync(ct);
            using var received = new MemoryStream();
            await tls.CopyToAsync(received, 4096, ct);
            var all = received.ToArray();
            var end = IndexOf(all, "\r\n\r\n"u8.ToArray(), 0);
            if (end < 0) throw new HttpRequestException("Incomplete HTTP response.");
            var lines = Encoding.ASCII.GetString(all, 0, end).Split(["\r\n"], StringSplitOptions.None);
            var status = lines[0].Split(' ');
            var content = all.Skip(end + 4).ToArray();
            var fields = lines.Skip(1).Select(l => (Name: l.Substring(0, l.IndexOf(':')).Trim(), Value: l.Substring(l.IndexOf(':') + 1).Trim())).ToList();
            if (fields.Any(f => f.Name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) && f.Value.Contains("chunked"))) content = Dechunk(content);
            var response = new HttpResponseMessage((HttpStatusCode)int.Parse(status[1])) { RequestMessage = request, ReasonPhrase = string.Join(" ", status.Skip(2)), Content = new ByteArrayContent(content) };
            foreach (var (name, value) in fields)
                if (!name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) && !response.Headers.TryAddWithoutValidation(name, value)) response.Content.Headers.TryAddWithoutValidation(name, value);
            return response;
        }

        static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (var i = from; i <= data.Length - pattern.Length; i++) if (data.AsSpan(i, pattern.Length).SequenceEqual(pattern)) return i;
            return -1;
        }

        static byte[] Dechunk(byte[] data)
        {
            using var body = new MemoryStream();
            for (var p = 0; ;)
            {
                var line = IndexOf(data, "\r\n"u8.ToArray(), p);
                if (line < 0) throw new HttpRequestException("Invalid chunked HTTP response.");
                var size = Convert.ToInt32(Encoding.ASCII.GetString(data, p, line - p).Split(';')[0].Trim(), 16);
                if (size == 0) return body.ToArray();
                if (line + 2 + size > data.Length) throw new HttpRequestException("Invalid chunked HTTP response.");
                body.Write(data, line + 2, size); p = line + 2 + size + 2;
            }
        }
    }
}

namespace DorteRix.Kid
{
    static class Compat
    {
        extension(Dns)
        {
            public static Task<IPAddress[]> GetHostAddressesAsync(string host, CancellationToken ct) => Dns.GetHostAddressesAsync(host).WaitAsync(ct);
        }

        // Cancelling stops the listener, which ends the pending accept.
        public static async ValueTask<TcpClient> AcceptTcpClientAsync(this TcpListener listener, CancellationToken ct)
        {
            // Unlike .NET's token overload, which leaves the listener running after a cancelled
            // accept, this one leaves it stopped.
            using (ct.Register(listener.Stop))
                try { return await listener.AcceptTcpClientAsync(); }
                catch (Exception) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
        }
    }
}
