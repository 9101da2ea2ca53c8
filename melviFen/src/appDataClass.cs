/*
 * Holds process-wide mutable state in public static fields: file paths, server addresses, counters
 * and error details. Any code can read or overwrite them, and nothing here adds locking or
 * enforces an order of use.
 */
using System;
using System.Collections.Generic;


namespace melviFen
{
    public static class AppDataClass
    {
        public static string version = "ver. 20.03.10";

        public static string URLServer = "";
        public static string URLRedirect = "";
        public static string appPath = "";
        public static string parastFile;
        public static string headerFile;
        /// <summary>
        /// Must be set before configClass.saveConfig runs, because that method opens this path for
        /// writing.
        /// </summary>
        public static string setingsFile;
        public static string debugFileName;
        public static string debugFileName1;
        public static bool testMode = true;

        public static bool tcpListening;

        public static string systemIp = "";

        public static string snESD = "";
        public static int issuedZ = 0;
        public static int currentZ = 0;

        /// <summary>
        /// These are Int64, so these counts are not limited to the int range of issuedZ and
        /// currentZ.
        /// </summary>
        public static Int64 dailyCount = 0;
        public static Int64 totalCount = 0;

        public static string adminKey = "1234";
        public static string qrCodeURL = "https://wwww1.aade.gr/tameiakes/myweb/q1.php?SIG=";
        public static String eFilesSentFileName = "sentEFiles.txt";

        public static TimeSpan ESD_TimeSpan;

        /// <summary>
        /// Has no initializer, so it is null until some code assigns a list to it.
        /// </summary>
        public static List<byte> recTcpBytes;

        public static int appAction = 0;

        public static bool startedSignatire = false;

        public static string generalErrorNumber;
        public static string generalErrorMessaage;


    }
}
