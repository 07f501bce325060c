// Stand-in for the maker's build server (a licence server) that EmNet asks which builds a device
// serial number may use. It is not that server: it listens on 127.0.0.1 only, reads each HTTP
// request and always refuses it (403), so no build is ever enabled through it. Tests start it and
// point the "Comms/BuildServerUrl" setting at Url.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EmNetServer
{
    /// <summary>
    /// A small HTTP listener on 127.0.0.1 that refuses every request.
    /// </summary>
    public sealed class RefusingBuildServer : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private int _requestCount;

        /// <summary>
        /// Address to give the client, e.g. http://127.0.0.1:40123.
        /// </summary>
        public string Url { get; }

        /// <summary>
        /// Number of requests answered (each one refused).
        /// </summary>
        public int RequestCount => _requestCount;

        /// <summary>
        /// Path of the last request answered, e.g. /api/v1/enabled-builds.
        /// </summary>
        public string? LastPath { get; private set; }

        /// <summary>
        /// Starts listening on a free port of 127.0.0.1.
        /// </summary>
        public RefusingBuildServer()
        {
            _listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";
            _ = AcceptAsync();
        }

        private async Task AcceptAsync()
        {
            try
            {
                while (true)
                {
                    using var client = await _listener.AcceptTcpClientAsync();
                    await RefuseAsync(client);
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
        }

        private async Task RefuseAsync(TcpClient client)
        {
            try
            {
                using var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true);
                var requestLine = await reader.ReadLineAsync() ?? "";
                var contentLength = 0;
                string? line;
                while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync()))
                {
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    {
                        contentLength = int.Parse(line.Substring(15).Trim());
                    }
                }
                await reader.ReadBlockAsync(new char[contentLength], 0, contentLength);

                LastPath = requestLine.Split(' ').ElementAtOrDefault(1);
                var refusal = "{\"error\":\"refused\"}";
                var response = "HTTP/1.1 403 Forbidden\r\nContent-Type: application/json\r\nConnection: close\r\n" +
                               $"Content-Length: {refusal.Length}\r\n\r\n{refusal}";
                Interlocked.Increment(ref _requestCount);
                await stream.WriteAsync(Encoding.ASCII.GetBytes(response));
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
