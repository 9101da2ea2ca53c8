/*
 * Reads a command word from the command line and either hands "sale" to Command.Main, releases the
 * native library with destroy() for "stop", or starts the native library over IP or a serial port
 * for "start". Every path it handles itself prints a block of TIMESTAMP, ERROR, DIAGNOSTIC and
 * ACTION lines, with error codes 1 to 5 for bad arguments, 0 for success and EXCEPTION for
 * anything thrown. Parsed settings go into static fields, and the StringBuilder fields are passed
 * by ref to the imported EcrDll functions.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Drasaren
{
    class Program
    {
        /* variables declaration */
        static StringBuilder host;
        /// <summary>
        /// Parsed from args[3] with Convert.ToInt32, so a non-numeric value throws a
        /// FormatException that the catch block reports.
        /// </summary>
        static int ip_port;

        /* serial connection variables declaration */
        static StringBuilder com_port;
        /// <summary>
        /// The serial settings come from args[3] to args[6] as plain integers and go to comInit10
        /// unchanged, with no range check here.
        /// </summary>
        static int com_rate;
        static int com_parity;
        static int com_stop_bits;
        static int com_byte_size;

        /// <summary>
        /// Set to "C:\DrasarenDebug" when logging is on; for COM without logging it is set to an
        /// empty string, and for IP without logging it is not passed at all.
        /// </summary>
        static StringBuilder debug_dir;

        /* library function imports */
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern void init10(ref StringBuilder host, int port, bool flag);
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern void fullInit10(ref StringBuilder host, int port, bool flag, ref StringBuilder logDir);
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern void comInit10(ref StringBuilder port, int speed, int parity, int stopBits, int byteSize, bool flag, ref StringBuilder logDir);
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern void destroy();

        /* main program */
        static void Main(string[] args)
        {
            DateTime myDate = DateTime.Now;
            // The parts are not zero-padded, so day 5, month 3, hour 9, minute 7 and second 3 give
            // "5.3.<year>   9:7:3".
            String timestamp = myDate.Day.ToString()+"."+ myDate.Month.ToString()+"."+ myDate.Year.ToString()+"   "+ myDate.Hour.ToString() + ":" + myDate.Minute.ToString() + ":" + myDate.Second.ToString();

            // Any exception from parsing or from a native call ends here and prints the EXCEPTION
            // status block instead of crashing.
            try
            {
                /* argument check */
                if (args.Length == 0)
                {
                    Console.WriteLine("TIMESTAMP : " + timestamp);
                    Console.WriteLine("ERROR : 1");
                    Console.WriteLine("DIAGNOSTIC : Invalid command");
                    Console.WriteLine("ACTION : Aborting");
                    return;
                }
                // Equals is case-sensitive, so "Start" or "STOP" gets error 2.
                if (!args[0].Equals("start") && !args[0].Equals("stop") && !args[0].Equals("sale"))
                {
                    Console.WriteLine("TIMESTAMP : " + timestamp);
                    Console.WriteLine("ERROR : 2");
                    Console.WriteLine("DIAGNOSTIC : Unknown command");
                    Console.WriteLine("ACTION : Aborting");
                    return;
                }

                if (args[0].Equals("sale"))
                {
                    // The full args array goes to Command.Main, and the return skips the "ACTION :
                    // Terminating" line, so any status output for a sale is up to Command.
                    Command.Main(args);
                    return;
                }

                /* stop command */
                if (args[0].Equals("stop"))
                {
                    // After destroy() the start block is skipped because args[0] is "stop", and
                    // control reaches the Terminating line at the end.
                    destroy();
                    Console.WriteLine("TIMESTAMP : " + timestamp);
                    Console.WriteLine("ERROR : 0");
                    Console.WriteLine("DIAGNOSTIC : Cleared Drasaren resources");
                }

                /* start command */
                if (args[0].Equals("start"))
                {
                    /* check length of arguments */
                    if (args.Length < 5)
                    {
                        Console.WriteLine("TIMESTAMP : " + timestamp);
                        Console.WriteLine("ERROR : 3");
                        Console.WriteLine("DIAGNOSTIC : Invalid number of arguments in start command");
                        Console.WriteLine("ACTION : Aborting");
                        return;
                    }
                    if (!args[1].Equals("IP") && !args[1].Equals("COM"))
                    {
                        Console.WriteLine("TIMESTAMP : " + timestamp);
                        Console.WriteLine("ERROR : 4");
                        Console.WriteLine("DIAGNOSTIC : Invalid first argument in start command");
                        Console.WriteLine("ACTION : Aborting");
                        return;
                    }

                    /* start command with IP */
                    if (args[1].Equals("IP"))
                    {
                        /* initialize variables */
                        host = new StringBuilder(args[2]);
                        ip_port = Convert.ToInt32(args[3]);
                        debug_dir = new StringBuilder("C:\\DrasarenDebug");

                        /* check if there is argument for logging */
                        if (!args[4].Equals("0"))
                        {
                            fullInit10(ref host, ip_port, true, ref debug_dir);
                        }
                        else
                        {
                            init10(ref host, ip_port, false);
                        }
                        Console.WriteLine("TIMESTAMP : " + timestamp);
                        Console.WriteLine("ERROR : 0");
                        Console.WriteLine("DIAGNOSTIC : Initialised Drasaren IP interface");
                    }
                    /* start command with COM */
                    else
                    {
                        // The COM form is start, COM, port, rate, parity, stop bits, byte size and
                        // log flag, so seven arguments give error 5.
                        if (args.Length < 8)
                        {
                            Console.WriteLine("TIMESTAMP : " + timestamp);
                            Console.WriteLine("ERROR : 5");
                            Console.WriteLine("DIAGNOSTIC : Invalid number of arguments in start COM command");
                            Console.WriteLine("ACTION : Aborting");
                            return;
                        }

                        /* initialize variables */
                        com_port = new StringBuilder(args[2]);
                        com_rate = Convert.ToInt32(args[3]);
                        com_parity = Convert.ToInt32(args[4]);
                        com_stop_bits = Convert.ToInt32(args[5]);
                        com_byte_size = Convert.ToInt32(args[6]);
                        if (!args[7].Equals("0"))
                        {
                            debug_dir = new StringBuilder("C:\\DrasarenDebug");
                            comInit10(ref com_port, com_rate, com_parity, com_stop_bits, com_byte_size, true, ref debug_dir);
                        }
                        else
                        {
                            // When logging is off, an empty log directory is passed together with
                            // the false flag.
                            debug_dir = new StringBuilder("");
                            comInit10(ref com_port, com_rate, com_parity, com_stop_bits, com_byte_size, false, ref debug_dir);
                        }
                        Console.WriteLine("TIMESTAMP : " + timestamp);
                        Console.WriteLine("ERROR : 0");
                        Console.WriteLine("DIAGNOSTIC : Initialised Drasaren COM interface");
                    }
                }
                // Reached only after a successful stop or start, since every error path returns
                // earlier.
                Console.WriteLine("ACTION : Terminating");
            }
            /* exception if occured */
            catch (Exception e)
            {
                Console.WriteLine("TIMESTAMP : " + timestamp);
                Console.WriteLine("ERROR : EXCEPTION");
                // e.ToString() includes the exception type, message and stack trace.
                Console.WriteLine("DIAGNOSTIC : " + e.ToString());
                Console.WriteLine("ACTION : Exiting");
            }
        }
    }
}
