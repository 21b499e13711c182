/*
 * Parses the command line, builds the chosen optimizer and runs its RunSystem on a
 * BackgroundWorker while the main thread blocks until the worker finishes. The exit code is 1 for
 * a usage error or when the worker's completion reports an exception, and 0 otherwise.
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace HPSO
{
    public class Program
    {
        private const string Usage = "usage: HPSO <GPSO|LPSO|HPSO> <problem file> <output folder> [singlelocalsearch] [velocity]";

        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }
            // The switches belong to HPSO alone; any other extra word is a wrong word.
            bool singlelocalsearch = false, velocity = false;
            // Extra words start at index 3; a switch given to GPSO or LPSO falls to the else
            // branch and exits with 1, while a repeated HPSO switch is simply accepted again.
            for (int i = 3; i < args.Length; i++)
            {
                if (args[0] == "HPSO" && args[i] == "singlelocalsearch")
                    singlelocalsearch = true;
                else if (args[0] == "HPSO" && args[i] == "velocity")
                    velocity = true;
                else
                {
                    Console.Error.WriteLine(Usage);
                    return 1;
                }
            }
            BackgroundWorker worker = new BackgroundWorker();
            switch (args[0])
            {
                case "GPSO":
                    // Each constructor takes the output folder before the problem file, the
                    // reverse of the command-line order.
                    worker.DoWork += new GPSO(args[2], args[1], worker).RunSystem;
                    break;
                case "LPSO":
                    worker.DoWork += new LPSO(args[2], args[1], worker).RunSystem;
                    break;
                case "HPSO":
                    worker.DoWork += new HSPO(args[2], args[1], worker, singlelocalsearch, velocity).RunSystem;
                    break;
                default:
                    Console.Error.WriteLine(Usage);
                    return 1;
            }
            Exception error = null;
            ManualResetEvent completed = new ManualResetEvent(false);
            // BackgroundWorker catches an exception thrown in DoWork and passes it here as
            // e.Error; in a console program with no synchronization context this handler runs on a
            // pool thread, so the main thread's wait cannot block it.
            worker.RunWorkerCompleted += (sender, e) =>
            {
                error = e.Error;
                completed.Set();
            };
            // The handler is attached before starting so completion cannot be missed, and the
            // event stays set, so WaitOne returns even if the work has already finished.
            worker.RunWorkerAsync();
            completed.WaitOne();
            if (error != null)
            {
                Console.Error.WriteLine(error.Message);
                return 1;
            }
            return 0;
        }
    }
}
