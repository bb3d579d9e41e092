// Stand-in for the Fleck WebSocket server package, which no registry here serves: only the members
// that Dorlavex.Listener calls, speaking RFC 6455 through the framework's own WebSocket class.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck
{
    /// <summary>
    /// Real Fleck's connection interface has more members, among them OnError, OnBinary and Close;
    /// this stub keeps only these four, so failures and binary data raise no event here.
    /// </summary>
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }

        Action OnClose { get; set; }

        Action<string> OnMessage { get; set; }

        Task Send(string message);
    }

    public sealed class WebSocketServer : IDisposable
    {
        private readonly TcpListener _listener;

        /// <summary>
        /// location is "ws://ip:port".
        /// </summary>
        public WebSocketServer(string location)
        {
            // This stub never uses TLS, so a wss address is served as plain ws, unlike real Fleck,
            // which secures wss with a certificate.
            var uri = new Uri(location);
            _listener = new TcpListener(IPAddress.Parse(uri.Host), uri.Port);
        }

        /// <summary>
        /// Binds before it returns, then runs config for each accepted connection before OnOpen.
        /// </summary>
        public void Start(Action<IWebSocketConnection> config)
        {
            _listener.Start();
            _ = Accept(config);
        }

        private async Task Accept(Action<IWebSocketConnection> config)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return; // Disposed.
                }
                _ = new Connection().Run(client, config);
            }
        }

        public void Dispose() => _listener.Stop();

        private sealed class Connection : IWebSocketConnection
        {
            private WebSocket _socket;

            public Action OnOpen { get; set; }

            public Action OnClose { get; set; }

            public Action<string> OnMessage { get; set; }

            public Task Send(string message) =>
                _socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);

            public async Task Run(TcpClient client, Action<IWebSocketConnection> config)
            {
                using (client)
                {
                    var stream = client.GetStream();
                    // The client sends nothing more before the handshake is answered, so the reader
                    // holds no frame data.
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string key = null, line;
                    while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync().ConfigureAwait(false)))
                    {
                        if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                            key = line.Substring(18).Trim();
                    }
                    if (key == null)
                        return;
                    string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                        $"Sec-WebSocket-Accept: {accept}\r\n\r\n")).ConfigureAwait(false);

                    _socket = WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
                    config(this);
                    OnOpen?.Invoke();
                    try
                    {
                        var buffer = new byte[4096];
                        var message = new MemoryStream();
                        while (true)
                        {
                            var result = await _socket.ReceiveAsync(buffer, CancellationToken.None).ConfigureAwait(false);
                            if (result.MessageType == WebSocketMessageType.Close)
                            {
                                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
                                break;
                            }
                            message.Write(buffer, 0, result.Count);
                            if (!result.EndOfMessage)
                                continue;
                            // Binary messages are dropped here, where real Fleck hands them to
                            // OnBinary.
                            if (result.MessageType == WebSocketMessageType.Text)
                                OnMessage?.Invoke(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                            message.SetLength(0);
                        }
                    }
                    catch (Exception)
                    {
                        // The peer went away without a close, or a handler failed: the connection ends.
                    }
                    OnClose?.Invoke();
                }
            }
        }
    }
}
