/*
 * Exercises the pelsaVia API against a fresh EsdStub per test: device queries, signing a receipt
 * with its E line, issuing a Z report whose upload to an AadeStub goes on in the background, CSV
 * reports by date range or Z range, and numbered error answers. Every call returns a string of the
 * form code^text, where 0 marks success and further fields are split on '^'. xUnit builds a new
 * instance for each test, so each gets its own device address and abc folder. Signing first
 * creates the Z1 folder that the Z report and the reports then read.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using EsdAadeStub;
using melteRel;
using Xunit;

namespace Enterprise.Tests
{
    public class MelteRelTests
    {
        /// <summary>
        /// Semicolon-separated fields: document type 173, net 10.00, 2.40 in the twelfth field and
        /// total 12.40; two of these lines give the 20.00, 4.80 and 24.80 totals expected in the
        /// date report.
        /// </summary>
        const string ELine = "123456789;;;173;A;7;10.00;0.00;0.00;0.00;0.00;2.40;0.00;0.00;0.00;12.40;EUR";
        const string Receipt = "ΑΠΟΔΕΙΞΗ ΛΙΑΝΙΚΗΣ Α 7\r\nΣΥΝΟΛΟ 12,40\r\n";
        readonly pelsaVia pos = new pelsaVia();
        readonly string ip, abc = Helpers.TempDir("abc");
        readonly EsdStub esd;

        public MelteRelTests()
        {
            esd = Helpers.NewEsd(out ip);
        }

        [Fact]
        public void StatusIsOk()
        {
            Assert.Equal("0^OK", pos.get_ESD_Status(ip));
        }

        [Fact]
        public void IdIsTheDeviceSerial()
        {
            Assert.Equal("0^" + esd.Serial, pos.get_ESD_Id(ip));
        }

        [Fact]
        public void DateTimeIsTheDeviceClock()
        {
            // Substring(2) drops the leading "0^"; the reply is read as ddMMyy/HHmmss and must lie
            // within 5 s of the stub's clock.
            DateTime clock = DateTime.ParseExact(pos.get_ESD_Date_Time(ip).Substring(2), "ddMMyy/HHmmss", null);
            Assert.InRange((clock - esd.Clock).TotalSeconds, -5, 5);
        }

        [Fact]
        public void LastZTimeIsTheTimeOfTheLastClosure()
        {
            string reply = pos.get_ESD_LastZ_Time(ip);
            string r0 = Helpers.EsdCommand(ip, "R/0");
            // The reply after "0^" must equal the sixth and seventh slash-separated fields of the
            // device's R/0 answer, joined again with '/'.
            Assert.Equal("0^" + string.Join("/", r0.Split('/').Skip(5).Take(2)), reply);
        }

        [Fact]
        public void SignatureWritesTheABEFiles()
        {
            // Fields after the code: [1] is written into the _b file, [2] is 40 uppercase hex
            // characters appended to the _e line, and [3] is the folder that ends in Z1.
            string[] reply = pos.get_Signature(ip, abc, Receipt, ELine).Split('^');
            Assert.Equal("0", reply[0]);
            string folder = Path.Combine(abc, esd.Serial, "Z1");
            // The three files share one stem: the serial, the device date as yyMMdd and fixed
            // digits, told apart by the _a, _b and _e suffixes.
            string stem = Path.Combine(folder, esd.Serial + esd.Clock.ToString("yyMMdd") + "00010001");
            // The receipt text is stored in the ISO-8859-7 code page, so it must be read back with
            // that encoding to compare equal.
            Assert.Equal(Receipt, File.ReadAllText(stem + "_a.txt", Encoding.GetEncoding("ISO-8859-7")));
            string b = File.ReadAllText(stem + "_b.txt");
            // reply[1] goes into the pattern as it stands, followed by the fixed counters, ten
            // digits and the serial.
            Assert.Matches("^" + reply[1] + " 0001 00000001 \\d{10} " + esd.Serial + "$", b);
            Assert.Equal(ELine + ";" + reply[2], File.ReadAllText(stem + "_e.txt"));
            Assert.Matches("^[0-9A-F]{40}$", reply[2]);
            Assert.EndsWith("Z1", reply[3]);
        }

        [Fact]
        public void ZReportWritesCDAndSendsTheSFileToAade()
        {
            string received = Helpers.TempDir("aade");
            var aade = new AadeStub(18090, Helpers.AesKey, received).Start();
            try
            {
                // The log sits beside the pelsaVia assembly and is deleted first so the wait below
                // only sees lines written by this test; File.Delete does not throw when the file
                // is missing.
                string log = Path.Combine(Path.GetDirectoryName(typeof(pelsaVia).Assembly.Location), "aade.log");
                File.Delete(log);
                Assert.StartsWith("0^", pos.get_Signature(ip, abc, Receipt, ELine));
                // Moves the device clock three hours ahead, so the time update done during the Z
                // report shows as the clock returning to within a minute of now.
                Helpers.EsdCommand(ip, "T/" + DateTime.Now.AddHours(3).ToString("ddMMyy/HHmmss"));

                // The call answers at once with its start message while the upload goes on in the
                // background; the C and D files are checked straight away, the upload only through
                // the log.
                Assert.Equal("0^Εκκίνηση διαδικασίας αποστολής", pos.issueZReport(ip, abc, "http://127.0.0.1:18090/", Helpers.AesKey));
                string z1 = Path.Combine(abc, esd.Serial, "Z1");
                Assert.Single(Directory.GetFiles(z1, "*_c.txt"));
                Assert.Single(Directory.GetFiles(z1, "*_d.txt"));

                // Done when the log mentions the ESD time update and its last line starts with
                // "0^"; on failure the log text is shown.
                Assert.True(Helpers.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("Updating ESD time")
                    && File.ReadAllLines(log).Last().StartsWith("0^")), File.Exists(log) ? File.ReadAllText(log) : "no aade.log");
                // The AadeStub stores each received file in the received folder; its name and
                // bytes must match the local S file.
                string sent = Directory.GetFiles(received).Single();
                string local = Directory.GetFiles(z1, "*_s.txt").Single();
                Assert.Equal(Path.GetFileName(local), Path.GetFileName(sent));
                Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(sent));
                Assert.Contains(ELine, File.ReadAllText(sent));
                // A file of the same name must also exist under Z1/encrypt.
                Assert.True(File.Exists(Path.Combine(z1, "encrypt", Path.GetFileName(local))));
                Assert.InRange((esd.Clock - DateTime.Now).TotalMinutes, -1, 1);
            }
            finally { aade.Stop(); }
        }

        [Fact]
        public void ZReportGoesOnPastAMissingZThatCantBeRebuilt()
        {
            // Uses port 18090 like the test above; stopping it in finally frees the port for the
            // next test.
            var aade = new AadeStub(18090, Helpers.AesKey, Helpers.TempDir("aade")).Start();
            try
            {
                string log = Path.Combine(Path.GetDirectoryName(typeof(pelsaVia).Assembly.Location), "aade.log");
                File.Delete(log);
                pos.get_Signature(ip, abc, Receipt, ELine);
                // In the counter test of MelviFenTests, this command makes the device show last Z
                // 1 and current Z 2.
                Helpers.EsdCommand(ip, "x/2///");
                Assert.Equal("0^Εκκίνηση διαδικασίας αποστολής", pos.issueZReport(ip, abc, "http://127.0.0.1:18090/", Helpers.AesKey));
                // The device is stopped once the Z report has started; the test expects the run to
                // end with the failure line for Z 2.
                esd.Stop();
                Assert.True(Helpers.WaitFor(() => File.Exists(log) && File.ReadAllLines(log).Last() == "Problem during upload if Z number2"),
                    File.Exists(log) ? File.ReadAllText(log) : "no aade.log");
                string[] lines = File.ReadAllLines(log);
                // The line straight after the Z 1 heading must report that its S file could not be
                // made, showing the run went on to Z 2.
                Assert.Equal("Error creating S File", lines[Array.IndexOf(lines, "Processing Z number 1") + 1]);
            }
            finally { aade.Stop(); }
        }

        [Fact]
        public void ReportByDatesListsTheEFilesWithTotals()
        {
            pos.get_Signature(ip, abc, Receipt, ELine);
            // The second document differs only in type, 175 instead of 173.
            pos.get_Signature(ip, abc, Receipt, ELine.Replace(";173;", ";175;"));
            string csv = Path.Combine(abc, "dates.csv"), today = DateTime.Now.ToString("yyyyMMdd");
            // With "00" as the type both documents are listed: two rows plus the totals line.
            Assert.Equal("0^OK", pos.getReportFmToDates(abc, esd.Serial, today, today, "00", csv));
            string[] lines = File.ReadAllLines(csv);
            Assert.Equal(3, lines.Length);
            // The first row may start with a byte-order mark; each row begins with the serial,
            // 0001 and then the E line's fields separated by commas.
            Assert.Contains(lines, l => l.TrimStart('\uFEFF').StartsWith(esd.Serial + ",0001,123456789,,,173,A,7,10.00"));
            // Both rows are added as given: 10.00 + 10.00 = 20.00, 2.40 + 2.40 = 4.80, 12.40 +
            // 12.40 = 24.80.
            Assert.Equal("Σύνολα ,,,,,,,,20.00,0.00,0.00,0.00,0.00,4.80,0.00,0.00,0.00,24.80", lines[2]);
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // Repeats the report under en-US so it must also succeed when the culture's number
                // and date rules differ; the old culture is restored in finally for later tests on
                // this thread.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                Assert.Equal("0^OK", pos.getReportFmToDates(abc, esd.Serial, today, today, "00", csv));
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void ReportByZNumbersKeepsTheDocumentType()
        {
            pos.get_Signature(ip, abc, Receipt, ELine);
            pos.get_Signature(ip, abc, Receipt, ELine.Replace(";173;", ";175;"));
            string csv = Path.Combine(abc, "z.csv");
            // Filtering Z 1 to 1 by type 175 leaves one row and a totals line of 10.00.
            Assert.Equal("0^OK", pos.getReportFmToZno(abc, esd.Serial, "1", "1", "175", csv));
            string[] lines = File.ReadAllLines(csv);
            Assert.Equal(2, lines.Length);
            Assert.Contains(",175,", lines[0]);
            Assert.StartsWith("Σύνολα ,,,,,,,,10.00", lines[1]);
        }

        [Fact]
        public void ErrorAnswers()
        {
            // Each call is given a single bad input: an E line of three fields, a date with month
            // 13, a Z number that is not a number, a Z range with no folders.
            Assert.StartsWith("901^", pos.get_Signature(ip, abc, Receipt, "1;2;3"));
            Assert.StartsWith("902^", pos.getReportFmToDates(abc, esd.Serial, "20261399", "20261201", "00", Path.Combine(abc, "r.csv")));
            Assert.StartsWith("903^", pos.getReportFmToZno(abc, esd.Serial, "one", "2", "00", Path.Combine(abc, "r.csv")));
            Assert.StartsWith("905^", pos.getReportFmToZno(abc, esd.Serial, "90", "99", "00", Path.Combine(abc, "r.csv")));
            Directory.CreateDirectory(Path.Combine(abc, esd.Serial));
            // A file named Z1 where the Z1 folder is expected makes the Z report fail with a
            // negative code and a message.
            File.WriteAllText(Path.Combine(abc, esd.Serial, "Z1"), "");
            Assert.Matches("^-\\d+\\^.+", pos.issueZReport(ip, abc, "http://127.0.0.1:18090/", Helpers.AesKey));
            // With the device clock 125 minutes behind, the Z report answers 903.
            Helpers.EsdCommand(ip, "T/" + DateTime.Now.AddMinutes(-125).ToString("ddMMyy/HHmmss"));
            Assert.StartsWith("903^", pos.issueZReport(ip, abc, "http://127.0.0.1:18090/", Helpers.AesKey));
            Helpers.EsdCommand(ip, "T/" + DateTime.Now.AddMinutes(-15).ToString("ddMMyy/HHmmss"));
            // With the clock 15 minutes behind, signing is refused with 904; the pattern takes 14
            // or 15 minutes since seconds pass before the check.
            Assert.Matches("^904\\^.* 1[45] λεπτά", pos.get_Signature(ip, abc, Receipt, ELine));
            // With the device gone, both a query and a signature answer with a negative code and a
            // message.
            esd.Stop();
            Assert.Matches("^-\\d+\\^.+", pos.get_ESD_Status(ip));
            Assert.Matches("^-\\d+\\^.+", pos.get_Signature(ip, abc, Receipt, ELine));
        }
    }
}
