/*
 * Receives frames and session events from a Listener, buffers tracked values in static lists
 * between recording start and stop, and writes them to one delimited file per recording.
 * Listener_OnSession stores the session that supplies the file name, format and header values.
 * OnStart_Recording clears the buffers and turns tracking on, and Listener_OnFrame appends rows
 * while tracking, then passes a rescaled object array to OnFrame subscribers. OnStop_Recording
 * writes the file, so a session must have arrived first. Buffers and counters are static, so all
 * instances share them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Dorlavex;
using MisaDex.Costura.DataClasses;
using CsvHelper;
using CsvHelper.Configuration;
using Newtonsoft.Json;

namespace MisaDex.Data
{
    public class DataAccess
    {

        /// <summary>
        /// Suffix in the output file name; it is reset to 1 by each new session and increased after
        /// each name is built, so recordings in one session give Name(1), Name(2) and so on.
        /// </summary>
        public static int fileNumber = 1;

        /// <summary>
        /// Gates buffering in Listener_OnFrame; it is set by recording start and cleared by
        /// recording stop and by listener stop.
        /// </summary>
        private static bool isTracking = false;

        /// <summary>
        /// Frame index stamped into every buffered row; it restarts at 1 for each recording,
        /// independent of Frame.Number.
        /// </summary>
        private static int frameNumber = 1;

        private static List<FrameData> _frameData;

        /// <summary>
        /// Track point names in output order; position i selects the i-th point of each frame, so
        /// this order must match the order of Frame.Points.
        /// </summary>
        private static IReadOnlyList<string> _facePoints = new List<string>() {
                              "Right Upper Cheek #0",
              "Right Upper Cheek2 #1",
              "Right Cheek #2",
              "Right Cheek2 #3",
              "Right Cheek3 #4",
              "Right Cheek4 #5",
              "Right Jaw #6",
              "Right Jaw2 #7",
              "Chin #8",
              "Left Jaw #9",
              "Left Jaw2 #10",
              "Left Cheek #11",
              "Left Cheek2 #12",
              "Left Cheek3 #13",
              "Left Cheek4 #14",
              "Left Cheek5 #15",
              "Left Upper Cheek #16",
              "Right Eyebrow Outer #17",
              "Right Eyebrow #18",
              "Right Eyebrow2  Middle #19",
              "Right Eyebrow3  1 #20",
              "Right  Eyebrow Inner #21",
              "Left Eyebrow  Inner #22",
              "Left Eyebrow2  1 #23",
              "Left Eyebrow Middle #24",
              "Left Eyebrow 2 #25",
              "Left Eyebrow Outer #26",
              "NoseBridge #27",
              "Nose 2 #28",
              "Nose 3 #29",
              "Nose Tip #30",
              "Right Nostril #31",
              "Right Nostril 1 #32",
              "MidNostril  #33",
              "Nostril L1 #34",
              "Left Nostril  #35",
              "Right Eye Outer   #36",
              "Right Eye Upper   #37",
              "Right Eye Upper2  #38",
              "Right Eye Inner  #39",
              "Right Eye Lower2  #40",
              "Right Eye Lower1  #41",
              "Left Eye Inner  #42",
              "Left Eye Upper1 #43",
              "Left Eye Upper2 #44",
              "Left Eye Outer #45",
              "Left Eye Lower2 #46",
              "Left Eye Lower1 #47",
              "Mouth Right #48",
              "Mouth Right Mid Upper #49",
              "Mouth RTop #50",
              "Mouth Top #51",
              "Mouth Left Top #52",
              "Mouth Left Mid Top #53",
              "Mouth Left #54",
              "Mouth LeftMid Lwr #55",
              "Mouth Left Lwr #56",
              "Mouth Bottom #57",
              "Mouth Right Lwr #58",
              "Mouth Right Mid Lwr #59",
              "Mouth Right Inner #60",
              "Mouth Right Inner1 #61",
              "Mouth Top Inner1 #62",
              "Mouth Left Inner #63",
              "Mouth Left Inner1 #64",
              "Mouth Left Inner Lwr #65",
              "Mouth Top Inner2 #66",
              "Mouth Right Inner Lwr #67"};

        private static List<OpticalFrameData> _opticalFrameData;

        private static List<RotationData> _rotationData;

        private static List<ScaleData> _scaleData;

        private static List<MaskData> _maskData;


        /// <summary>
        /// Full path of the next output file, set by fillPath just before writing.
        /// </summary>
        private static string _path;

        /// <summary>
        /// Folder passed to StartListener; when it is null or empty, the Downloads folder is used
        /// instead.
        /// </summary>
        private static string _customFolderPath;

        /// <summary>
        /// Holds the GUID passed to SHGetKnownFolderPath to look up the Downloads folder.
        /// </summary>
        public static class KnownFolder
        {
            public static readonly Guid Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        }

        Session _session;

        Listener listener;


        // Signature of the SHGetKnownFolderPath native method
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken,
            out string pszPath);

        /// <summary>
        /// Builds the output path from the base folder, a "Tracking Data" subfolder created on
        /// demand, and a name like "Demo(1).csv" for session "Demo", fileNumber 1 and format CSV;
        /// Path.GetFileName drops any directory part of the session name.
        /// </summary>
        void fillPath()
        {
          
            string path;
            // The Downloads path is fetched even when a custom folder overrides it below.
            SHGetKnownFolderPath(KnownFolder.Downloads, 0, IntPtr.Zero, out path);

            string downloadPath = Path.Combine(path, "Tracking Data");
            downloadPath = String.IsNullOrEmpty(_customFolderPath) ? downloadPath :  Path.Combine(_customFolderPath, "Tracking Data");
            if (!Directory.Exists(downloadPath))
            {
                Directory.CreateDirectory(downloadPath);
            }

            string fileName = Path.GetFileName(_session.SessionName + string.Format("({0})",fileNumber) + "." + _session.FileFormat.ToString().ToLower());
            _path = Path.Combine(downloadPath, fileName);

            fileNumber++;
        }

        /// <summary>
        /// Wires every listener event once; the private recording handlers are reached only through
        /// the listener.
        /// </summary>
        public DataAccess()
        {
            listener = new Listener();
            listener.OnFrame += Listener_OnFrame;
            listener.OnStop += Listener_OnStop;
            listener.OnStart += Listener_OnStart;
            listener.OnSession += Listener_OnSession;
            listener.OnStopRecording += OnStop_Recording;
            listener.OnStartRecording += OnStart_Recording;
        }


        /// <summary>
        /// Fresh lists drop the frames of the previous recording, and frame numbering restarts at
        /// 1.
        /// </summary>
        private void OnStart_Recording()
        {
            frameNumber = 1;
            isTracking = true;
            _frameData = new List<FrameData>();
            _rotationData = new List<RotationData>();
            _maskData = new List<MaskData>();
            _scaleData = new List<ScaleData>();
            _opticalFrameData = new List<OpticalFrameData>();
        }


        /// <summary>
        /// Writes the buffered recording: metadata rows, one block per face-point name, then scale,
        /// mask position and rotation tables, and one block per optical point name. StreamWriter
        /// replaces any existing file at _path.
        /// </summary>
        private void OnStop_Recording()
        {
            isTracking = false;
            fillPath();
            using (StreamWriter writer = new StreamWriter(_path))
            {
                var config = new CsvConfiguration(CultureInfo.InvariantCulture);
                // The CSV format gives commas; any other format gives tabs.
                config.Delimiter = _session.FileFormat == FileFormat.CSV ? "," : "\t";
                using (CsvWriter csv = new CsvWriter(writer, config) )
                {
                    // Free-form rows are RandomData records, so each line has four cells with
                    // unset ones left empty.
                    var headerRecord = new RandomData {
                        String1 = "Rig Ixlavan Facial Performance Analysis",
                    };
                    csv.WriteRecord(headerRecord);
                    csv.NextRecord(); 

                 headerRecord = new RandomData
                    {
                        String1 = "Generated by Rig Ixlavan Online Tracker",
                        String2 = "www.telrarix.com",
                    };
                    csv.WriteRecord(headerRecord);
                    csv.NextRecord();

                    headerRecord = new RandomData
                    {
                        String1 = "All rights reserved",
                    };
                    csv.WriteRecord(headerRecord);
                    csv.NextRecord();

                    headerRecord = new RandomData
                    {
                        String2 = "Units Per Second:",
                        String3 = _session.FrameRate.ToString(),
                    };
                    csv.WriteRecord(headerRecord);
                    csv.NextRecord();

                    headerRecord = new RandomData
                    {
                        String2 = "Source Width:",
                        String3 = _session.Width.ToString(),
                    };
                    csv.WriteRecord(headerRecord);
                    csv.NextRecord();

                   headerRecord = new RandomData {
                        String2 = "Source Height:",
                        String3 = _session.Height.ToString(),
                    };
                    csv.WriteRecord(headerRecord);
                    csv.NextRecord();

                     headerRecord = new RandomData
                    {
                        String2 = "Source Pixel Aspect Ratio:",
                        String3 = _session.AspectX.ToString(),
                    };
                    csv.WriteRecord(headerRecord);
                    csv.NextRecord();
                    
                    headerRecord = new RandomData
                    {
                        String2 = "Comp Pixel Aspect Ratio:",
                        String3 = _session.AspectY.ToString(),
                    };
                    csv.WriteRecord(headerRecord);
                    csv.NextRecord();

                     headerRecord = new RandomData
                    {
                        String2 = "Reference Frame No:",
                        String3 = _session.ReferenceNumber.ToString(),
                    };
                    csv.WriteRecord(headerRecord);
                    csv.NextRecord();

                    // One scale row is buffered per tracked frame, so this count equals the number
                    // of recorded frames.
                    headerRecord = new RandomData
                    {
                        String1 = "Frame Count:",
                        String2 = _scaleData.Count().ToString(),
                    };
                    csv.WriteRecord(headerRecord);
                    csv.NextRecord();

                    for (int i = 0; i < _facePoints.Count; i++)
                    {
                        string point = _facePoints[i];

                        headerRecord = new RandomData
                        {
                            String1 = _session.SessionName + "_Track Point   " + point,
                        };
                        csv.WriteRecord(headerRecord);
                        csv.NextRecord();

                        csv.WriteHeader<FrameData>();
                        csv.NextRecord();

                        // GroupBy keeps frames in first-seen order and each group's points in
                        // arrival order, so index i picks this face point; every frame must have
                        // at least as many points as there are names, or the indexer throws.
                        foreach (var frame in _frameData.GroupBy(f => f.Number))
                        {
                            var d = frame.ToList()[i];
                            csv.WriteRecord(d);
                            csv.NextRecord();
                        }
                    }

                    headerRecord = new RandomData
                    {
                        String1 = "Scale Data"
                    };
                    csv.WriteRecord(headerRecord);
                    csv.NextRecord();

                    csv.WriteHeader<ScaleData>();
                    csv.NextRecord();

                    // The scale, mask and rotation tables each have one row per frame, written in
                    // buffered order.
                    csv.WriteRecords(_scaleData);

                    headerRecord = new RandomData
                    {
                        String1 = "Mask Position Data"
                    };
                    csv.WriteRecord(headerRecord);
                    csv.NextRecord();

                    csv.WriteHeader<MaskData>();
                    csv.NextRecord();

                    csv.WriteRecords(_maskData);

                    headerRecord = new RandomData
                    {
                        String1 = "Rotation Data"
                    };
                    csv.WriteRecord(headerRecord);
                    csv.NextRecord();

                    csv.WriteHeader<RotationData>();
                    csv.NextRecord();

                    csv.WriteRecords(_rotationData);


                    // Optical points are grouped by name in first-seen order; a name absent from
                    // some frames just has fewer rows.
                    foreach (var optical in _opticalFrameData.GroupBy(o => o.Name))
                    {
                        headerRecord = new RandomData
                        {
                            String1 = _session.SessionName + "_Extra_point_TrackPoint " + optical.Key,
                        };
                        csv.WriteRecord(headerRecord);
                        csv.NextRecord();

                        csv.WriteHeader<FrameData>();
                        csv.NextRecord();

                        foreach (var frame in optical.GroupBy(o => o.Number))
                        {
                            // Only the first point with this name in each frame is written,
                            // converted to FrameData so its columns match the face-point blocks.
                            var d = frame.Select(f => new FrameData() { Number = f.Number, X = f.X, Y = f.Y }).First();
                            csv.WriteRecord(d);
                            csv.NextRecord();
                        }
                    }



                }

            }

        }

        /// <summary>
        /// OnFrame must have a subscriber before this call, or it throws; the buffers are reset
        /// here so frames tracked before a recording start land in empty lists.
        /// </summary>
        public void StartListener(string path)
        {
            if (listener == null)
            {
                throw new Exception("Listener is not initialized");
            }

            if (OnFrame == null)
            {
                throw new Exception("OnFrame event is not subscribed");
            }

            _customFolderPath = path;

            _frameData = new List<FrameData>();
            _rotationData = new List<RotationData>();
            _maskData = new List<MaskData>();
            _scaleData = new List<ScaleData>();
            _opticalFrameData = new List<OpticalFrameData>();

            // The listener is bound to the local loopback address on port 8087. Start binds before
            // its first wait, so a port that is taken has already faulted the task here.
            var started = listener.Start("127.0.0.1", 8087, 1000);
            // A task that has already faulted is rethrown synchronously with its original
            // exception; a task still running is not awaited.
            if (started.IsFaulted) started.GetAwaiter().GetResult();
        }

        public void StopListener()
        {
            if (listener == null)
            {
                throw new Exception("Listener is not initialized");
            }

            listener.Stop();
        }

        void Listener_OnStart()
        {
            if (OnStart != null) OnStart();
        }

        /// <summary>
        /// Each new session restarts file numbering and replaces the stored session; subscribers
        /// get it as JSON, or an empty string when the session is null.
        /// </summary>
        void Listener_OnSession(Session obj)
        {
            fileNumber = 1;
            _session = obj;

            string json = "";
            if (obj != null)
            {
                json = JsonConvert.SerializeObject(obj);
            }


            if (OnSession != null) OnSession(json);
        }

        /// <summary>
        /// Stops buffering without writing a file; only the recording stop handler writes.
        /// </summary>
        void Listener_OnStop()
        {
            isTracking = false;

            if (OnStop != null) OnStop();
        }

        /// <summary>
        /// Buffers rows only while tracking, rounding each value to three decimals, then rescales
        /// the points for subscribers.
        /// </summary>
        void Listener_OnFrame(Frame obj)
        {

            if (isTracking)
            {
                // Every point of the frame gets the same frameNumber, which is how the writer
                // later regroups them per frame.
                _frameData.AddRange(obj.Points.Select(f => new FrameData
                {
                    Number = frameNumber,
                    X = Math.Round(f.X, 3),
                    Y = Math.Round(f.Y, 3)
                }));

                _opticalFrameData.AddRange(obj.OpticalPoints.Select(f => new OpticalFrameData
                {
                    Number = frameNumber,
                    X = Math.Round(f.X, 3),
                    Y = Math.Round(f.Y, 3),
                    Name = f.Name
                }));

                _rotationData.Add(new RotationData { Number = frameNumber, X = Math.Round(obj.XRotation, 3), Y = Math.Round(obj.YRotation, 3), Z = Math.Round(obj.ZRotation, 3) });

                _scaleData.Add(new ScaleData { Number = frameNumber, Scale = Math.Round(obj.Scale, 3) });

                _maskData.Add(new MaskData { Number = frameNumber, X = Math.Round(obj.XTranslation, 3), Y = Math.Round(obj.YTranslation, 3) });

                frameNumber++;

            }

            // Rescaling runs after buffering, so saved rows keep the unscaled coordinates; with X
            // 640, Y 360 and Scale 1 the result is 100 and 100, and a Scale of zero gives infinite
            // or NaN values.
            foreach (var point in obj.Points)
            {
                point.X = Math.Round(point.X / (6.4 * obj.Scale), 3);
                point.Y = Math.Round(point.Y / (3.6 * obj.Scale), 3);

            }

            foreach (var point in obj.OpticalPoints)
            {
                point.X = Math.Round(point.X / (6.4 * obj.Scale), 3);
                point.Y = Math.Round(point.Y / (3.6 * obj.Scale), 3);
            }

            // Subscribers read values by position: number, points, three rotations, scale, two
            // translations, then optical points; the timestamp is not passed.
            object[] result = {
                obj.Number,
                obj.Points.ToArray(),
                obj.XRotation,
                obj.YRotation,
                obj.ZRotation,
                obj.Scale,
                obj.XTranslation,
                obj.YTranslation,
                obj.OpticalPoints.ToArray()
            };

            if (OnFrame != null) OnFrame(result);
        }

        public event Action<object[]> OnFrame;

        public event Action OnStop;

        public event Action OnStart;

        public event Action<string> OnSession;
    }
}
