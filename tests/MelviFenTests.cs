/*
 * Drives the grsums window program end to end: each test writes its settings file, opens the
 * window on the shared UI thread, sends documents to its TCP listener framed by bytes 2 and 3,
 * clicks its buttons, then checks labels, files under the abc folders and what the class-wide
 * AadeStub received on port 18091. Each instance gets its own EsdStub address, temp folders and
 * listener port. Start must run before Sign or Click, which use the window it opens. Dispose
 * closes the window and stops the device.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using cyraFen;
using EsdAadeStub;
using melviFen;
using Xunit;

namespace Enterprise.Tests
{
    public class MelviFenTests : IDisposable
    {
        /// <summary>
        /// {0} takes the document type; the trailing YYYYMMDDHHmm is replaced by the program with
        /// twelve digits, as the _e check in the signing test shows.
        /// </summary>
        const string ELine = "123456789;;;{0};A;1;10.00;0.00;0.00;0.00;0.00;2.40;0.00;0.00;0.00;12.40;EUR;YYYYMMDDHHmm";
        /// <summary>
        /// Raised once per instance, so the first test listens on 18101 and every later window gets
        /// a port no earlier window used.
        /// </summary>
        static int nextPort = 18100;
        /// <summary>
        /// Started once for the whole class and shared; tests look in its Folder for what was sent.
        /// </summary>
        static readonly AadeStub aade = new AadeStub(18091, Helpers.AesKey, Helpers.TempDir("aade")).Start();
        readonly string ip, abc = Helpers.TempDir("abc"), encrypt = Helpers.TempDir("encrypt");
        readonly int port = Interlocked.Increment(ref nextPort);
        readonly EsdStub esd;
        grsums window;

        public MelviFenTests()
        {
            esd = Helpers.NewEsd(out ip);
        }

        public void Dispose()
        {
            if (window != null) Ui.Run(() => window.Close());
            esd.Stop();
        }

        // the settings file as the program keeps it, then the program started as Program starts it
        grsums Start(string sendGGPS = "1", string esdIp = null, string url = "http://127.0.0.1:18091/")
        {
            // Only one window is kept open; closing it first lets the new window read the freshly
            // written settings.
            if (window != null) Ui.Run(() => window.Close());
            File.WriteAllLines(Path.Combine(Path.GetDirectoryName(typeof(grsums).Assembly.Location), "Setings.xml"), new[]
            {
                "<mtxtPathabcFiles>" + abc + "</mtxtPathabcFiles>", "<mtxtPathEncrypt>" + encrypt + "</mtxtPathEncrypt>",
                "<mtxtRateA>6</mtxtRateA>", "<mtxtRateB>13</mtxtRateB>", "<mtxtRateC>24</mtxtRateC>", "<mtxtRateD>36</mtxtRateD>",
                "<mtxtURLServer>" + url + "</mtxtURLServer>", "<mtxtAESKey>" + Helpers.AesKey + "</mtxtAESKey>",
                "<mtxtTraining>0</mtxtTraining>", "<mtxtSendGGPS>" + sendGGPS + "</mtxtSendGGPS>", "<mtxtValidAESCode>1</mtxtValidAESCode>",
                "<mtxtEsdIP>" + (esdIp ?? ip) + "</mtxtEsdIP>", "<mtxtTCPIp>127.0.0.1</mtxtTCPIp>", "<mtxtPort>" + port + "</mtxtPort>"
            });
            // The connection to the device is kept in a static field; clearing it makes the new
            // window connect to the address in the new settings.
            newEsdFuncs.client = null;
            // Window creation and Show must run on the UI thread, which owns the window's message
            // loop.
            window = Ui.Run(() => { var w = new grsums(); w.Show(); return w; });
            return window;
        }

        string Shown(string name) { return Ui.Run(() => window.Controls[name].Text); }

        void Click(string name) { Ui.Run(() => ((Button)window.Controls[name]).PerformClick()); }

        string Sign(string type = "173")
        {
            // The receipt text, then the E line with the chosen type, each ending in CRLF.
            string request = "ΑΠΟΔΕΙΞΗ ΛΙΑΝΙΚΗΣ Α 1\r\nΣΥΝΟΛΟ 12,40\r\n" + string.Format(ELine, type) + "\r\n";
            using (var tc = new TcpClient("127.0.0.1", port))
            {
                // Byte 2 opens and byte 3 closes the request; the text between them is UTF-8.
                byte[] data = new byte[] { 2 }.Concat(Encoding.UTF8.GetBytes(request)).Concat(new byte[] { 3 }).ToArray();
                tc.GetStream().Write(data, 0, data.Length);
                var reply = new MemoryStream();
                int b;
                while ((b = tc.GetStream().ReadByte()) >= 0 && b != 3) reply.WriteByte((byte)b);
                return Encoding.UTF8.GetString(reply.ToArray()).TrimStart('\x02');
            }
        }

        string ZFolder(int z) { return Path.Combine(abc, esd.Serial, "Z" + z); }

        [Fact]
        public void StartShowsTheDeviceSerialAndCounters()
        {
            // Run before Start so the window reads the changed counters: last Z 1, current Z 2.
            Helpers.EsdCommand(ip, "x/2///");
            Start();
            Assert.Equal(esd.Serial, Shown("lblSerial"));
            Assert.Equal("1", Shown("lblLastZ"));
            Assert.Equal("2", Shown("lblCurrentZ"));
            Assert.Equal("0", Shown("lblDaily"));
            Assert.Equal("", Shown("lblError"));
            Assert.Contains("175-Πιστωτικό Λιανικής", Ui.Run(() => ((ListBox)window.Controls["lbParast"]).Items.Cast<string>().ToList()));
        }

        [Fact]
        public void DocumentSentOverTcpComesBackSigned()
        {
            Start();
            // [0] is the signature line and [1] the QR link built from the serial, the counter,
            // the first 40 hex characters and the total.
            string[] reply = Sign("175").Split('^');
            Assert.Matches("^[0-9A-F]{40} 0001 00000001 \\d{10} " + esd.Serial + "$", reply[0]);
            // For type 175 the total shows as -12.40.
            Assert.StartsWith(AppDataClass.qrCodeURL + esd.Serial + "00000001" + reply[0].Substring(0, 40) + "-12.40", reply[1]);
            string stem = Path.Combine(ZFolder(1), esd.Serial + esd.Clock.ToString("yyMMdd") + "00010001");
            Assert.Equal("ΑΠΟΔΕΙΞΗ ΛΙΑΝΙΚΗΣ Α 1\r\nΣΥΝΟΛΟ 12,40\r\n", File.ReadAllText(stem + "_a.txt", Encoding.GetEncoding("ISO-8859-7")));
            Assert.Equal(reply[0].Substring(0, 40), File.ReadAllText(stem + "_b.txt"));
            // For type 175 every amount in the stored E line is negated, and the program appends a
            // timestamp, counters and the 40-hex value.
            Assert.Matches("^123456789;;;175;A;1;-10.00;0.00;0.00;0.00;0.00;-2.40;0.00;0.00;0.00;-12.40;EUR;\\d{12};00001;00001;0001;;[0-9A-F]{40}$",
                File.ReadAllText(stem + "_e.txt"));
        }

        [Fact]
        public void IssueZWritesCDSAndSendsTheEncryptedSFile()
        {
            Start();
            Sign();
            // PerformClick runs inside Invoke, so the files checked below must already exist when
            // the click handler returns.
            Click("btIssueZ");
            string s = Directory.GetFiles(ZFolder(1), "*_s.txt").Single();
            Assert.Single(Directory.GetFiles(ZFolder(1), "*_c.txt"));
            Assert.Single(Directory.GetFiles(ZFolder(1), "*_d.txt"));
            Assert.True(File.Exists(Path.Combine(encrypt, Path.GetFileName(s))));
            Assert.Equal(File.ReadAllBytes(s), File.ReadAllBytes(Path.Combine(aade.Folder, Path.GetFileName(s))));
            Assert.Equal("1", Shown("lblLastZ"));
            Assert.Equal("", Shown("lblError"));
        }

        [Fact]
        public void InterimSendUploadsTheOpenDaysNewEFiles()
        {
            // Moving the device clock ahead before the first Z puts the signed document into the
            // Z2 folder.
            Helpers.EsdCommand(ip, "T/" + DateTime.Now.AddHours(3).ToString("ddMMyy/HHmmss"));
            Start();
            Click("btIssueZ");
            Sign();
            Click("btSendTmp");
            // The interim send writes an _s.tmp file, whose content must reach the AadeStub under
            // the same name.
            string tmp = Directory.GetFiles(ZFolder(2), "*_s.tmp").Single();
            string sent = File.ReadAllText(Path.Combine(aade.Folder, Path.GetFileName(tmp)));
            Assert.StartsWith("123456789;;;173;A;1;10.00", sent);
            Assert.Equal("", Shown("lblError"));
            // The sent list in Z2 must hold one entry, for the single E file.
            Assert.Single(File.ReadAllLines(Path.Combine(ZFolder(2), AppDataClass.eFilesSentFileName)));
            // The ten characters from index 11 of the file name are read as yyMMddHHmm and must
            // lie within 0 to 2 minutes before the device clock.
            DateTime named = DateTime.ParseExact(Path.GetFileName(tmp).Substring(11, 10), "yyMMddHHmm", null);
            Assert.InRange((esd.Clock - named).TotalMinutes, 0, 2);
        }

        [Fact]
        public void InterimSendAfterTheMissingZRecordsItsEFiles()
        {
            // With sending off, Z 1 is closed but not uploaded; after the restart with sending on,
            // the interim send must also deliver Z 1's S file.
            Start(sendGGPS: "0");
            Click("btIssueZ");
            Start();
            Sign();
            Click("btSendTmp");
            string s = Path.GetFileName(Directory.GetFiles(ZFolder(1), "*_s.txt").Single());
            Assert.True(File.Exists(Path.Combine(aade.Folder, s)), s);
            Assert.Single(File.ReadAllLines(Path.Combine(ZFolder(2), AppDataClass.eFilesSentFileName)));
        }

        [Fact]
        public void HeaderLinesGoToTheDevice()
        {
            Start();
            Click("btHeader");
            string[] lines = File.ReadAllLines(AppDataClass.headerFile);
            // The device header must equal the header file's lines joined with '/'.
            Assert.Equal(string.Join("/", lines), esd.Header);
        }

        [Fact]
        public void SettingsSavedInTheDialogAreReadBackAtTheNextStart()
        {
            Start();
            var menu = Ui.Run(() => window.MainMenuStrip.Items[0]);
            // Item 0 opens the Setings dialog; the menu stays disabled while the dialog is open.
            Ui.Run(() => menu.PerformClick());
            Setings dialog = Ui.Run(() => Application.OpenForms.OfType<Setings>().Single());
            Assert.False(Ui.Run(() => menu.Enabled));
            Ui.Run(() =>
            {
                // 150 is refused, so RateD keeps the 36 from the settings file.
                dialog.Controls["VatD"].Text = "150";
                ((Button)dialog.Controls["button3"]).PerformClick();
            });
            Assert.Equal("36", configClass.RateD);
            Ui.Run(() =>
            {
                dialog.Controls["tbURLServer"].Text = "http://127.0.0.1:18091/aade";
                dialog.Controls["VatD"].Text = "17";
                ((CheckedListBox)dialog.Controls["checkedListBox1"]).SetItemChecked(0, true);
                ((Button)dialog.Controls["button3"]).PerformClick();
                dialog.Close();
            });
            Assert.True(Ui.Run(() => menu.Enabled));
            // Clearing these statics makes the checks after the restart show values read back from
            // the saved file rather than values left in memory.
            configClass.urlServer = configClass.RateD = configClass.training = "";

            // Closing the old window and opening the new one in one UI call leaves no moment with
            // neither.
            window = Ui.Run(() => { window.Close(); var w = new grsums(); w.Show(); return w; });
            Assert.Equal("http://127.0.0.1:18091/aade", configClass.urlServer);
            Assert.Equal("17", configClass.RateD);
            Assert.Equal(abc, configClass.PathabcFiles);
            Assert.Equal("TST12345678", Shown("lblSerial"));
        }

        [Fact]
        public void DocumentTypesFileWithDeclarationAndRootIsReadWhole()
        {
            Start();
            string file = Path.Combine(abc, "types.xml");
            // The file has an XML declaration, a root element and blank lines; both entries must
            // be read in order.
            File.WriteAllLines(file, new[] { "<?xml version=\"1.0\" encoding=\"utf-8\"?>", "<parastatika>", "",
                "<parastatiko>", "<kodikos>173</kodikos>", "<perigrafh>Απόδειξη</perigrafh>", "<prosimo>+</prosimo>", "</parastatiko>", "",
                "<parastatiko>", "<kodikos>175</kodikos>", "<perigrafh>Πιστωτικό</perigrafh>", "<prosimo>-</prosimo>", "</parastatiko>", "</parastatika>" });
            parastTypes.readParastTypes(file);
            Assert.Equal(new[] { "173-Απόδειξη", "175-Πιστωτικό" }, parastTypes.getParastTypesAndDesc());
        }

        [Fact]
        public void UnknownDocumentTypeIsRefused()
        {
            Start();
            // Type 123 is not among the known types, so the document is refused and nothing is
            // written to Z1.
            Assert.StartsWith("0500^", Sign("123"));
            Assert.False(Directory.Exists(ZFolder(1)) && Directory.GetFiles(ZFolder(1)).Any());
        }

        [Fact]
        public void AadeErr4MakesTheMissingZSent()
        {
            // Z 1 is closed with sending off; issuing Z 2 afterwards must upload the S files of
            // both Z 1 and Z 2 and log a message containing [0].
            Start(sendGGPS: "0");
            Click("btIssueZ");
            Start();
            Sign();
            Click("btIssueZ");
            Assert.Contains(Ui.Run(() => ((ListBox)window.Controls["lbMessages"]).Items.Cast<string>().ToList()), m => m.Contains("[0]"));
            foreach (int z in new[] { 1, 2 })
            {
                string s = Path.GetFileName(Directory.GetFiles(ZFolder(z), "*_s.txt").Single());
                Assert.True(File.Exists(Path.Combine(aade.Folder, s)), s);
            }
            Assert.Equal("", Shown("lblError"));
        }

        [Fact]
        public void MissingZWithoutLocalFilesIsSentUnderItsOwnNumber()
        {
            // The device reports Z 1 as closed with no local files; issuing the next Z must still
            // send an S file for Z 1 named with 0001.
            Helpers.EsdCommand(ip, "x/2///");
            Start();
            Sign();
            Click("btIssueZ");
            string s = Directory.GetFiles(ZFolder(1), "*_s.txt").Single();
            Assert.EndsWith("0001_s.txt", s);
            Assert.True(File.Exists(Path.Combine(aade.Folder, Path.GetFileName(s))), s);
            Assert.Equal("", Shown("lblError"));
        }

        [Fact]
        public void AadeReplyWithoutAnErrorNumberIsAFailedSend()
        {
            var server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:18092/");
            server.Start();
            // Answers the first request with an HTML body and no error number, then ends; the
            // exception covers the listener being closed before any request arrives.
            new Thread(() =>
            {
                try
                {
                    HttpListenerContext ctx = server.GetContext();
                    byte[] body = Encoding.ASCII.GetBytes("<html><body>Service Unavailable</body></html>");
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
                catch (HttpListenerException) { }
            }) { IsBackground = true }.Start();
            try
            {
                Start(url: "http://127.0.0.1:18092/");
                Sign();
                Click("btIssueZ");
                Assert.Equal("1", Shown("lblLastZ"));
                // Only checks that a message beginning with the send-file text was listed.
                Assert.Contains(Ui.Run(() => ((ListBox)window.Controls["lbMessages"]).Items.Cast<string>().ToList()), m => m.StartsWith("Αποστολή αρχείου"));
            }
            finally { server.Close(); }
        }

        [Fact]
        public void UnreachableDeviceIsShown()
        {
            // No device listens at this address, so the window shows 0102 and signing answers
            // 0102^.
            Start(esdIp: "127.0.0.250");
            Assert.StartsWith("0102 ", Shown("lblError"));
            Assert.StartsWith("0102^", Sign());
            // A device that appears later is reached by the next signature without restarting the
            // window.
            EsdStub late = new EsdStub("127.0.0.250").Start();
            try { Assert.Matches("^[0-9A-F]{40} ", Sign()); }
            finally { late.Stop(); }

            var closing = new TcpListener(IPAddress.Parse("127.0.0.251"), 80);
            closing.Start();
            // Accepts one connection, reads up to 64 bytes and closes it, so the reader sees the
            // connection drop.
            new Thread(() => { using (TcpClient c = closing.AcceptTcpClient()) c.GetStream().Read(new byte[64], 0, 64); }) { IsBackground = true }.Start();
            try
            {
                configClass.esdIP = "127.0.0.251";
                newEsdFuncs.client = null;
                // Starts true so that a false result proves ReadIDDevice returned false rather
                // than leaving the value unset.
                bool read = true;
                var reading = new Thread(() => read = newEsdFuncs.ReadIDDevice()) { IsBackground = true };
                reading.Start();
                // ReadIDDevice runs on its own thread so a call that never returns fails the test
                // after 10 s instead of hanging it.
                Assert.True(reading.Join(10000), "no answer after the device closed the connection");
                Assert.False(read);
            }
            finally { closing.Stop(); }
        }
    }
}
