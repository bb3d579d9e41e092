// Stand-in for the face-tracking camera engine (a device and its engine, not rebuilt): connects to
// the listener, prints the interval it receives, sends each non-empty input line as one text
// message, then closes. It makes no frames of its own; sample.txt beside it holds some.
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CameraEngine
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            using var socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri(args.Length > 0 ? args[0] : "ws://127.0.0.1:8087"), CancellationToken.None);
            var buffer = new byte[64];
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            Console.WriteLine("Interval: " + Encoding.UTF8.GetString(buffer, 0, result.Count));

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                    await socket.SendAsync(Encoding.UTF8.GetBytes(line), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
    }
}
