using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace CrashDetector.Example
{
    /// <summary>
    /// Plays the serial monitor that hosts the detector: hands each line read from a serial
    /// capture, a serial device file or standard input to Dispatch on the UI thread.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            CrashDetector detector = new CrashDetector();
            if (args.Length > 1)
            {
                detector.BuildPath = args[1];
            }
            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            SynchronizationContext ui = new WindowsFormsSynchronizationContext();
            bool inputEnded = false;
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    string received = line;
                    ui.Post(_ => detector.Dispatch(received + "\r\n"), null);
                }
                ui.Post(_ => inputEnded = true, null);
            });
            reader.IsBackground = true;
            reader.Start();

            System.Windows.Forms.Timer exitCheck = new System.Windows.Forms.Timer();
            exitCheck.Interval = 200;
            exitCheck.Tick += (sender, e) =>
            {
                if (inputEnded && Application.OpenForms.Count == 0)
                {
                    Application.ExitThread();
                }
            };
            exitCheck.Start();
            Application.Run();
        }
    }
}
