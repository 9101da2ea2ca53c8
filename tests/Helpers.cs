/*
 * Shared plumbing for the tests: running built programs under mono and capturing their output,
 * starting EsdStub devices on fresh loopback addresses, making unique temp folders, polling a
 * condition, and sending raw commands to a device on port 80. Ui keeps one STA thread with a
 * message loop alive for the whole run, and tests marshal every window operation onto it through
 * Ui.Run. Parallel runs are turned off because tests share fixed ports such as 18090 and 18091,
 * the settings and log files beside the assemblies, and static fields of the programs under test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using EsdAadeStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Enterprise.Tests
{
    static class Helpers
    {
        public const string AesKey = "00112233445566778899AABBCCDDEEFF00112233445566778899AABBCCDDEEFF";
        static int nextEsd = 20;
        /// <summary>
        /// The folder of the test assembly; the programs are run from here and the tests write
        /// their settings and read their logs next to it.
        /// </summary>
        static readonly string bin = Path.GetDirectoryName(typeof(Helpers).Assembly.Location);

        // runs one of the built programs as its user does: mono, the arguments, what it prints
        public static string Run(string exe, params string[] args)
        {
            // Only the program path is quoted; the arguments are joined with single spaces, so any
            // argument that holds a space reaches the program split in two.
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, exe) + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = bin
            };
            using (Process p = Process.Start(psi))
            {
                // Standard output is read to its end before standard error, so the returned text
                // holds all of stdout followed by all of stderr, not their interleaving.
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        // an ESD stand-in of its own at the next loopback address, with its own serial
        public static EsdStub NewEsd(out string ip)
        {
            ip = "127.0.0." + Interlocked.Increment(ref nextEsd);
            return new EsdStub(ip).Start();
        }

        public static string TempDir(string name)
        {
            // The first eight hex digits of a new Guid keep folders with the same name apart, for
            // example abc- followed by eight hex digits.
            string dir = Path.Combine(Path.GetTempPath(), "enterprise-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            // Checks every 100 ms, at most seconds × 10 times (300 for the default 30 s), and
            // stops early once the condition holds.
            for (int i = 0; i < seconds * 10 && !condition(); i++) Thread.Sleep(100);
            // Checked once more so the result reflects the state after the last sleep, whether the
            // loop ended on success or on time.
            return condition();
        }

        // a raw ESD command, as a device tool would send it
        public static string EsdCommand(string ip, string command)
        {
            using (var tc = new TcpClient(ip, 80))
            {
                // A 0x03 byte ends the command on the wire.
                byte[] data = Encoding.ASCII.GetBytes(command + "\x03");
                tc.GetStream().Write(data, 0, data.Length);
                byte[] reply = new byte[512];
                // A single Read returns whatever the first received chunk holds, at most 512
                // bytes.
                return Encoding.ASCII.GetString(reply, 0, tc.GetStream().Read(reply, 0, reply.Length));
            }
        }
    }

    // one thread with a message loop for the program's windows
    static class Ui
    {
        /// <summary>
        /// Built on first use of Ui; the field initialiser blocks until the UI thread's control has
        /// a handle.
        /// </summary>
        static readonly Control control = Create();

        static Control Create()
        {
            Control created = null;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                created = new Control();
                // Reading Handle forces the window handle to be created on this thread, which
                // Invoke needs before it can marshal calls here.
                IntPtr handle = created.Handle;
                // Lets Create return only after the handle exists; without it the caller could
                // Invoke on a control with no handle.
                ready.Set();
                // Runs a message loop with no form, so it lasts until the background thread ends
                // with the process.
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            return created;
        }

        /// <summary>
        /// Invoke blocks the caller until f has run on the UI thread and hands back its result as
        /// object, hence the cast.
        /// </summary>
        public static T Run<T>(Func<T> f) { return (T)control.Invoke(f); }

        public static void Run(Action a) { control.Invoke(a); }
    }
}
