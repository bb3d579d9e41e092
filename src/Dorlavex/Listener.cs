/*
 * Runs a Fleck WebSocket server that sends each new client the interval value and turns its text
 * messages into events: session data, recording start or stop commands, or frame data. Start first
 * tears down any earlier server, then awaits in a loop with no exit, so its task stays pending.
 * Open sockets are kept in a locked list that Dispose empties as it disposes the server.
 */
using Fleck;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dorlavex
{
    public sealed class Listener : IDisposable
    {
        private WebSocketServer _server;
        private List<IWebSocketConnection> _allSockets = new List<IWebSocketConnection>();

        public event Action<Frame> OnFrame;
        public event Action OnStop;
        public event Action OnStart;
        public event Action OnStopRecording;
        public event Action OnStartRecording;
        public event Action<Session> OnSession;

        /// <summary>
        /// 웹소켓 서버 시작하고 프로그램이 종료될 때까지 루프 돌기
        /// </summary>
        public async Task Start(string ipAddress = "127.0.0.1", int port = 8087, int interval = 1000)
        {
            // Clears any earlier server so a second Start replaces it rather than running two.
            Dispose();

            _server = new WebSocketServer($"ws://{ipAddress}:{port}");
            _server.Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    lock (_allSockets) _allSockets.Add(socket);
                    // The interval goes out as the first message, before OnStart fires.
                    socket.Send(interval.ToString()); // 카메라 엔진으로 Interval Time 보내주고 시작
                    OnStart?.Invoke();
                };
                socket.OnClose = () =>
                {
                    lock (_allSockets) _allSockets.Remove(socket);
                    OnStop?.Invoke();
                };
                socket.OnMessage = message =>
                {
                    // 메시지 종류 즉, Session Data 인지 확인해서 실행하기
                    if (message.Contains("sessionName"))
                    {
                        Session session = JsonConvert.DeserializeObject<Session>(message);
                        if (session != null)
                            OnSession?.Invoke(session);
                    }
                    else if (message.Contains("StopRecording"))
                    {
                        OnStopRecording?.Invoke();
                    }
                    else if (message.Contains("StartRecording"))
                    {
                        OnStartRecording?.Invoke();
                    }
                    else
                    {
                        // Any other text is parsed as a frame, and a null result is still passed
                        // on.
                        Frame data = JsonConvert.DeserializeObject<Frame>(message);
                        OnFrame?.Invoke(data);
                    }
                };
            });

            // 죽지말고 계속 돌게 하기
            while (true)
            {
                await Task.Delay(interval).ConfigureAwait(false);
            }
        }

        public void Stop()
        {
            // OnStop also fires from each socket close, so handlers may see it more than once.
            OnStop?.Invoke();
            Dispose();
        }

        public void Dispose()
        {
            // The list field is never reassigned, so every lock uses the same object.
            lock (_allSockets) _allSockets.Clear();
            _server?.Dispose();
            _server = null;
        }
    }
    public class Session
    {
        public string SessionName { get; set; }
        public FileFormat FileFormat { get; set; }
        public double FrameRate { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double AspectX { get; set; }
        public double AspectY { get; set; }
        /// <summary>
        /// Stays 1 when the incoming JSON has no value for it.
        /// </summary>
        public int ReferenceNumber { get; set; } = 1;
    }

    public class ResolutionData
    {
        public Point2D Resolution { get; set; }
    }

    public class OpticalPointData
    {
        public string Name { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public enum FileFormat
    {
        CSV,
        TXT
    }
}
