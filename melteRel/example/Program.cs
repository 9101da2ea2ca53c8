using System;
using System.IO;
using melteRel;

namespace melteRelExample
{
    // What a point-of-sale program does with melteRel: reads the ESD, signs one receipt,
    // reports the day's e-files, then closes the day and sends it to the AADE server.
    //   melteRelExample <ESD ip> <abc folder> <AADE url> <AES key, 64 hex digits>
    static class Program
    {
        /// <summary>
        /// Every status and report call below returns "code^text"; only a code of "0" means
        /// success.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("usage: melteRelExample <ESD ip> <abc folder> <AADE url> <AES key>");
                return;
            }
            string ip = args[0], abc = args[1];
            dllInterface esd = new pelsaVia();
            Console.WriteLine("get_ESD_Status: " + esd.get_ESD_Status(ip));
            Console.WriteLine("get_ESD_Id: " + esd.get_ESD_Id(ip));
            Console.WriteLine("get_ESD_Date_Time: " + esd.get_ESD_Date_Time(ip));
            // get_ESD_LastZ_Time is not declared on dllInterface, so the cast to pelsaVia is
            // needed to reach it.
            Console.WriteLine("get_ESD_LastZ_Time: " + ((pelsaVia)esd).get_ESD_LastZ_Time(ip));

            // e-line: issuer;recipient;country;type;series;number;net A..E;VAT A..D;total;currency
            string eLine = "123456789;;;173;A;1;10.00;0.00;0.00;0.00;0.00;2.40;0.00;0.00;0.00;12.40;EUR";
            string signed = esd.get_Signature(ip, abc, "ΑΠΟΔΕΙΞΗ ΛΙΑΝΙΚΗΣ Α 1\r\nΕΙΔΟΣ 1       12,40\r\nΣΥΝΟΛΟ         12,40\r\n", eLine);
            Console.WriteLine("get_Signature: " + signed);
            // Only a "0^" reply carries the ESD number, HMAC and folder path. Any other reply is
            // an error code and text.
            if (!signed.StartsWith("0^")) return;

            string[] parts = signed.Split('^');
            // Field 3 is the folder of the signed files, ending in "\Z<n>"; e.g. "C:\abc\S1\Z12"
            // gives z = "12".
            string z = parts[3].Substring(parts[3].LastIndexOf("\\Z") + 2);
            string today = DateTime.Now.ToString("yyyyMMdd");
            // get_ESD_Id replies "0^<serial>". The serial is the folder name under abc and the
            // prefix that the date report searches for.
            string serial = esd.get_ESD_Id(ip).Split('^')[1];
            Console.WriteLine("getReportFmToDates: " + esd.getReportFmToDates(abc, serial, today, today, "00", Path.Combine(abc, "report_dates.csv")));
            Console.WriteLine("getReportFmToZno: " + esd.getReportFmToZno(abc, serial, z, z, "173", Path.Combine(abc, "report_z.csv")));
            // Returns at once with "0^..."; the upload keeps the process alive on its own thread.
            Console.WriteLine("issueZReport: " + esd.issueZReport(ip, abc, args[2], args[3]));
        }
    }
}
