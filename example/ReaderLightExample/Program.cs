using System;
using System.IO;
using System.Threading;
using Dradevik.Melrilin.ReaderLight;
using Subsembly.SmartCard;

namespace ReaderLightExample
{
    /// <summary>
    /// Reads a driver card from the stand-in terminal and saves its .DDD, as a download tool does
    /// usage: ReaderLightExample.exe [CARD_IMAGE] [OUT_DIR]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            string image = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "driver-card.ddd");
            string outDir = args.Length > 1 ? args[1] : Directory.GetCurrentDirectory();
            int exitCode = 2;
            ManualResetEvent done = new ManualResetEvent(false);

            CardReader reader = new CardReader();
            reader.CardReadStep += delegate(int step, string text)
            {
                Console.WriteLine("{0}: {1}", step, text);
                if (step == -1)
                {
                    exitCode = 1;
                    done.Set();
                }
            };
            reader.NewCardDataReady += delegate(string filename, MemoryStream data)
            {
                string path = Path.Combine(outDir, filename);
                File.WriteAllBytes(path, data.ToArray());
                Console.WriteLine(path);
                exitCode = 0;
                done.Set();
            };

            CardTerminalManager.Singleton.InsertCard(image);       // the card holder's part: put the card into the terminal

            if (!done.WaitOne(TimeSpan.FromSeconds(30)))
                Console.WriteLine("timeout");
            return exitCode;
        }
    }
}
