/*
 * Tests Listener alone on ports 8091 and 8092: the interval sent on connect, OnStart and OnStop
 * around a client's life, restarting and stopping, routing of session, recording and frame
 * messages to their events, and Frame's ToString and equality. Each test uses its own Listener and
 * port.
 */
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dorlavex;
using Xunit;
using static MisaDex.Tests.Engine;

namespace MisaDex.Tests
{
    /// <summary>
    /// Loopback ports other than 8087, which DataAccess owns.
    /// </summary>
    public class ListenerTests
    {
        [Fact]
        public async Task EngineGetsTheIntervalAndConnectionEventsFire()
        {
            var listener = new Listener();
            var started = new TaskCompletionSource();
            var stopped = new TaskCompletionSource();
            listener.OnStart += () => started.TrySetResult();
            listener.OnStop += () => stopped.TrySetResult();
            _ = listener.Start("127.0.0.1", 8091, 250);

            using (var client = await Connect(8091))
            {
                var buffer = new byte[16];
                // The first message a client receives is the third Start argument as text, here
                // "250".
                var received = await client.ReceiveAsync(buffer, CancellationToken.None);
                Assert.Equal("250", Encoding.UTF8.GetString(buffer, 0, received.Count));
                await started.Task.WaitAsync(EventTimeout);
                await client.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                // Closing from the client side is what raises OnStop here.
                await stopped.Task.WaitAsync(EventTimeout);
            }

            // Start again replaces the running server on the same port; Stop fires OnStop and closes it.
            _ = listener.Start("127.0.0.1", 8091, 250);
            using var again = await Connect(8091);
            stopped = new TaskCompletionSource();
            listener.Stop();
            // Checked right after Stop with no wait, so OnStop fires synchronously, even while a
            // client is still connected.
            Assert.True(stopped.Task.IsCompleted);
            // Nothing listens on 8091 after Stop, so the handshake fails with WebSocketException.
            await Assert.ThrowsAsync<WebSocketException>(() => Connect(8091));
        }

        [Fact]
        public async Task MessagesAreRoutedToTheirEvents()
        {
            var listener = new Listener();
            var sessions = new List<Session>();
            var recording = new List<string>();
            var frame = new TaskCompletionSource<Frame>();
            listener.OnSession += sessions.Add;
            listener.OnStartRecording += () => recording.Add("start");
            listener.OnStopRecording += () => recording.Add("stop");
            listener.OnFrame += f => frame.TrySetResult(f);
            _ = listener.Start("127.0.0.1", 8092, 1000);

            using var client = await Connect(8092);
            // This session omits height and aspect values; it is expected to get ReferenceNumber 1
            // as the first session.
            await Send(client, "{\"sessionName\":\"Take\",\"fileFormat\":\"TXT\",\"frameRate\":30,\"width\":1280}");
            await Send(client, "StartRecording");
            await Send(client, "StopRecording");
            await Send(client, FrameJson(7, 1.5, 2, new OpticalPointData { Name = "Pupil", X = 3, Y = 4 }));
            // Messages are handled in order, so the frame comes last.
            var f = await frame.Task.WaitAsync(EventTimeout);
            listener.Stop();

            var session = Assert.Single(sessions);
            Assert.Equal(("Take", FileFormat.TXT, 30.0, 1280.0, 1), (session.SessionName, session.FileFormat, session.FrameRate, session.Width, session.ReferenceNumber));
            Assert.Equal(new[] { "start", "stop" }, recording);
            // Frame 7 built by FrameJson has timestamp 1007, rotations (7, -7, 0.5) and
            // translation (10, -20); point 1 is (1 + 7 + 0.12345, 2).
            Assert.Equal((7, 1007L, 7.0, -7.0, 0.5, 1.5, 10.0, -20.0), (f.Number, f.Timestamp, f.XRotation, f.YRotation, f.ZRotation, f.Scale, f.XTranslation, f.YTranslation));
            Assert.Equal((8.12345, 2.0), (f.Points[1].X, f.Points[1].Y));
            Assert.Equal(("Pupil", 3.0, 4.0), (f.OpticalPoints[0].Name, f.OpticalPoints[0].X, f.OpticalPoints[0].Y));
        }

        [Fact]
        public void FramePrintsItsPointsAndEqualsOnNumberAndTimestamp()
        {
            var points = new[] { new Point2D { X = 1.5, Y = 2 }, new Point2D { X = 3, Y = 4 } };
            var frame = new Frame(7, 1234, points, 1, 2, 3, 4, 5, 6, new OpticalPointData[0]);

            string text = frame.ToString();
            Assert.Contains("#: 7", text);
            Assert.Contains("Time: 1234", text);
            // Points are joined with a comma, CRLF and a tab in the text.
            Assert.Contains(points[0] + ",\r\n\t" + points[1], text);

            // Equality looks only at number and timestamp: null points and zero values still
            // compare equal.
            Assert.True(frame == new Frame(7, 1234, null, 0, 0, 0, 0, 0, 0, null));
            Assert.True(frame != new Frame(8, 1234, points, 1, 2, 3, 4, 5, 6, null));
            // Assert.NotEqual goes through Equals, so a timestamp of 1235 against 1234 is enough
            // to differ.
            Assert.NotEqual(frame, new Frame(7, 1235, points, 1, 2, 3, 4, 5, 6, null));
        }
    }
}
