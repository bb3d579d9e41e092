/*
 * Test helpers that play the engine: Connect opens a ClientWebSocket to a loopback port, Send
 * sends a string as one complete text message, and SessionJson and FrameJson build the camelCase
 * session and frame messages the listener parses.
 */
using System;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dorlavex;
using Newtonsoft.Json;

namespace MisaDex.Tests
{
    /// <summary>
    /// Plays the camera engine's part over a real WebSocket.
    /// </summary>
    internal static class Engine
    {
        /// <summary>
        /// Bounds every wait on a listener event so a missing event fails the test instead of
        /// hanging it.
        /// </summary>
        public static readonly TimeSpan EventTimeout = TimeSpan.FromSeconds(10);

        public static async Task<ClientWebSocket> Connect(int port)
        {
            var client = new ClientWebSocket();
            await client.ConnectAsync(new Uri($"ws://127.0.0.1:{port}"), CancellationToken.None);
            return client;
        }

        public static Task Send(ClientWebSocket client, string message) =>
            client.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);

        /// <summary>
        /// Every session has 30 frames per second, a 1280 by 720 source and aspect values 1 and 2;
        /// only name and format vary.
        /// </summary>
        public static string SessionJson(string name, string format) =>
            $"{{\"sessionName\":\"{name}\",\"fileFormat\":\"{format}\",\"frameRate\":30,\"width\":1280,\"height\":720,\"aspectX\":1,\"aspectY\":2}}";

        /// <summary>
        /// Point k of frame n is (k + n + 0.12345, 2k).
        /// </summary>
        public static string FrameJson(int number, double scale, int points, params OpticalPointData[] opticalPoints) =>
            JsonConvert.SerializeObject(new Frame(number, 1000 + number,
                Enumerable.Range(0, points).Select(k => new Point2D { X = k + number + 0.12345, Y = 2 * k }).ToList(),
                number, -number, 0.5, scale, 10, -20, opticalPoints));
    }
}
