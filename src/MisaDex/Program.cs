using System;
using MisaDex.Data;
using Newtonsoft.Json;

namespace MisaDex
{
    public static class Program
    {
        /// <summary>
        /// Listens for the camera engine, prints what it sends, and stops on Enter or the end of input.
        /// The first argument is the report folder; without it the Downloads folder is used.
        /// </summary>
        public static void Main(string[] args)
        {
            var dataAccess = new DataAccess();
            dataAccess.OnFrame += frame => Console.WriteLine(JsonConvert.SerializeObject(frame));
            dataAccess.OnSession += Console.WriteLine;
            dataAccess.OnStart += () => Console.WriteLine("Engine connected");
            dataAccess.OnStop += () => Console.WriteLine("Stopped");
            dataAccess.StartListener(args.Length > 0 ? args[0] : "");
            Console.WriteLine("Listening on ws://127.0.0.1:8087; press Enter to stop.");
            Console.ReadLine();
            dataAccess.StopListener();
        }
    }
}
