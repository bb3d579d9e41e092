/*
 * Drives DataAccess as the engine would: each test gets a new DataAccess, a temporary report
 * folder and a list collecting every OnFrame payload, starts the listener, plays messages through
 * Engine over a real WebSocket on port 8087, and checks events and the reports under "Tracking
 * Data". Play returns only once OnStop follows the client's close, so checks see every message
 * handled; Dispose stops the listener and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Dorlavex;
using MisaDex.Data;
using Xunit;
using static MisaDex.Tests.Engine;

namespace MisaDex.Tests
{
    /// <summary>
    /// DataAccess keeps static state and owns 127.0.0.1:8087, so these tests share one class and run
    /// one after another.
    /// </summary>
    public sealed class DataAccessTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly DataAccess _dataAccess = new DataAccess();
        private readonly List<object[]> _frames = new List<object[]>();

        /// <summary>
        /// Every test but the first needs this subscriber, because StartListener is expected to
        /// throw when OnFrame has none.
        /// </summary>
        public DataAccessTests() => _dataAccess.OnFrame += _frames.Add;

        public void Dispose()
        {
            _dataAccess.StopListener();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Connects as the engine, sends the messages, closes, and waits until DataAccess has handled them all.
        /// </summary>
        private async Task Play(params string[] messages)
        {
            var stopped = new TaskCompletionSource();
            // Subscribed before connecting so an OnStop raised on close cannot be missed;
            // TrySetResult ignores a second firing.
            Action onStop = () => stopped.TrySetResult();
            _dataAccess.OnStop += onStop;
            using (var client = await Connect(8087))
            {
                foreach (var message in messages)
                    await Send(client, message);
                await client.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            await stopped.Task.WaitAsync(EventTimeout);
            _dataAccess.OnStop -= onStop;
        }

        private string[] Report(string name) => File.ReadAllLines(Path.Combine(_folder, "Tracking Data", name));

        [Fact]
        public void StartingWithoutAFrameSubscriberOrOnATakenPortThrows()
        {
            // Assert.Throws matches the exact type, so this passes only for a plain Exception, not
            // a subclass.
            var exception = Assert.Throws<Exception>(() => new DataAccess().StartListener(_folder));
            Assert.Equal("OnFrame event is not subscribed", exception.Message);

            var other = new TcpListener(IPAddress.Loopback, 8087);
            other.Start();
            try
            {
                Assert.Throws<SocketException>(() => _dataAccess.StartListener(_folder));
            }
            finally
            {
                other.Stop();
            }
        }

        [Fact]
        public async Task SessionsAndScaledFramesReachTheCaller()
        {
            var sessions = new List<string>();
            bool started = false;
            _dataAccess.OnSession += sessions.Add;
            _dataAccess.OnStart += () => started = true;
            _dataAccess.StartListener(_folder);

            // Frame 5 has scale 2 and translation (10, -20), expected at indexes 0, 5, 6 and 7;
            // points sit at index 1, optical points at 8.
            await Play(SessionJson("Take", "CSV"), FrameJson(5, 2, 2, new OpticalPointData { Name = "Pupil", X = 128, Y = 72 }));

            Assert.True(started);
            // The engine sent camelCase keys, yet the string handed to OnSession is expected to
            // use SessionName.
            Assert.Contains("\"SessionName\":\"Take\"", Assert.Single(sessions));
            var frame = Assert.Single(_frames);
            Assert.Equal(9, frame.Length);
            Assert.Equal((5, 2.0, 10.0, -20.0), ((int)frame[0], (double)frame[5], (double)frame[6], (double)frame[7]));
            var point = ((Point2D[])frame[1])[1]; // (6.12345, 2) / (12.8, 7.2)
            Assert.Equal((0.478, 0.278), (point.X, point.Y));
            var optical = ((OpticalPointData[])frame[8])[0];
            // The optical point uses the same divisors, the session's 1280 and 720 over 100: 128 /
            // 12.8 = 10, 72 / 7.2 = 10.
            Assert.Equal((10.0, 10.0), (optical.X, optical.Y));
        }

        [Fact]
        public async Task RecordingWritesTheCsvReport()
        {
            _dataAccess.StartListener(_folder);
            var pupil = new OpticalPointData { Name = "Pupil", X = 1.23456, Y = 2 };
            var second = new OpticalPointData { Name = "Pupil", X = 9, Y = 9 };
            var brow = new OpticalPointData { Name = "Brow", X = 5, Y = 6 };

            // Frame 1 arrives before StartRecording, so only frames 8 and 9 are recorded, giving a
            // frame count of 2 and rows numbered 1 and 2.
            await Play(SessionJson("Take", "CSV"), FrameJson(1, 2, 68), "StartRecording",
                FrameJson(8, 2, 68, pupil, second, brow), FrameJson(9, 3, 68, pupil, second, brow), "StopRecording");

            var lines = Report("Take(1).csv");
            Assert.Equal("Rig Ixlavan Facial Performance Analysis,,,", lines[0]);
            Assert.Equal(new[] { ",Units Per Second:,30,", ",Source Width:,1280,", ",Source Height:,720,", ",Source Pixel Aspect Ratio:,1,",
                ",Comp Pixel Aspect Ratio:,2,", ",Reference Frame No:,1,", "Frame Count:,2,," }, lines[3..10]);
            // Landmark 8 holds the raw pixels of point 8, rounded: (8 + n + 0.12345, 16).
            int chin = Array.IndexOf(lines, "Take_Track Point   Chin #8,,,");
            // Frame 8 gives 8 + 8 + 0.12345 = 16.12345, rounded to 16.123, and frame 9 gives
            // 17.123, both with Y = 16.
            Assert.Equal(new[] { "Frame,X Pixels,Y Pixels", "1,16.123,16", "2,17.123,16" }, lines[(chin + 1)..(chin + 4)]);
            // Ten header lines precede 68 landmark blocks of four lines each (title, column heads,
            // two frame rows), so Scale Data sits at index 282.
            Assert.Equal(10 + 68 * 4, Array.IndexOf(lines, "Scale Data,,,"));
            // Only the first Pupil point per frame is expected, rounded to three places (1.23456
            // to 1.235); the one at (9, 9) is absent.
            Assert.Equal(new[] { "Scale Data,,,", "Frame,Scale", "1,2", "2,3", "Mask Position Data,,,", "Frame,X pixels,Y pixels", "1,10,-20", "2,10,-20",
                "Rotation Data,,,", "Frame,X Rot,Y Rot,Z Rot", "1,8,-8,0.5", "2,9,-9,0.5",
                "Take_Extra_point_TrackPoint Pupil,,,", "Frame,X Pixels,Y Pixels", "1,1.235,2", "2,1.235,2",
                "Take_Extra_point_TrackPoint Brow,,,", "Frame,X Pixels,Y Pixels", "1,5,6", "2,5,6" }, lines[(10 + 68 * 4)..]);
        }

        [Fact]
        public async Task TxtReportsAreTabSeparatedAndNumberedPerSession()
        {
            _dataAccess.StartListener(_folder);

            // A second StopRecording without a new start is expected to write Take(2) with the
            // same frame; the new session name restarts numbering at Next(1), even with nothing
            // recorded.
            await Play(SessionJson("Take", "TXT"), "StartRecording", FrameJson(1, 1, 68), "StopRecording", "StopRecording",
                SessionJson("Next", "TXT"), "StopRecording");

            Assert.Contains("Frame Count:\t1\t\t", Report("Take(1).txt"));
            Assert.Equal(Report("Take(1).txt"), Report("Take(2).txt"));
            Assert.Contains("Next_Track Point   Chin #8\t\t\t", Report("Next(1).txt"));
            Assert.Equal(3, Directory.GetFiles(Path.Combine(_folder, "Tracking Data")).Length);
        }

        [Fact]
        public void StopListenerFiresOnStop()
        {
            bool stopped = false;
            _dataAccess.OnStop += () => stopped = true;
            _dataAccess.StartListener(_folder);
            _dataAccess.StopListener();
            // The test expects OnStop to fire synchronously inside StopListener, even with no
            // engine connected.
            Assert.True(stopped);
        }
    }
}
