/*
 * Runs the desktop front end for a signing device. It loads settings and document types, then
 * reads the device's serial number, Z counters and receipt counts into labels. It then accepts
 * point-of-sale connections on a TCP port and has each document signed through newEsdFuncs.
 * Buttons close the day (Issue_Z), send interim data and send a header, and the menu opens the
 * Setings dialog, which works on configClass through this form's properties. State is shared
 * through the static configClass and AppDataClass, and esdLock keeps device work on the UI thread
 * and on each client thread from overlapping. The constructor must set the file paths before
 * grsums_Load reads them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using cyraFen;

namespace melviFen
{
    public class grsums : Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem basParamMenu;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label lblSerial;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label lblLastZ;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label lblCurrentZ;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label lblDaily;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label lblTotal;
        private System.Windows.Forms.Label lblError;
        private System.Windows.Forms.ListBox lbParast;
        private System.Windows.Forms.ListBox lbMessages;
        private System.Windows.Forms.Button btIssueZ;
        private System.Windows.Forms.Button btSendTmp;
        private System.Windows.Forms.Button btHeader;

        /// <summary>
        /// Stays null if the TcpListener constructor throws in startListening; grsums_FormClosed
        /// checks for that before stopping it.
        /// </summary>
        private TcpListener tcpListener;
        /// <summary>
        /// Held around the newEsdFuncs calls for reading, signing, Z, interim send and header, so a
        /// sign request from a client thread cannot interleave with them. C# lock is reentrant, so
        /// grsums_Load may hold it while getDataEAFDSS takes it again on the same thread.
        /// </summary>
        private readonly object esdLock = new object();

        /// <summary>
        /// The five caption/value rows come from AddField at y 35 to 135, 25 pixels apart, and the
        /// window title ends with AppDataClass.version.
        /// </summary>
        private void InitializeComponent()
        {
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.basParamMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.label1 = new System.Windows.Forms.Label();
            this.lblSerial = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.lblLastZ = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.lblCurrentZ = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.lblDaily = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.lblTotal = new System.Windows.Forms.Label();
            this.lblError = new System.Windows.Forms.Label();
            this.lbParast = new System.Windows.Forms.ListBox();
            this.lbMessages = new System.Windows.Forms.ListBox();
            this.btIssueZ = new System.Windows.Forms.Button();
            this.btSendTmp = new System.Windows.Forms.Button();
            this.btHeader = new System.Windows.Forms.Button();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.basParamMenu });
            this.menuStrip1.Name = "menuStrip1";
            // 
            // basParamMenu
            // 
            this.basParamMenu.Name = "basParamMenu";
            this.basParamMenu.Text = "Βασικές Παράμετροι";
            this.basParamMenu.Click += new System.EventHandler(this.basParamMenu_Click);
            // 
            // labels and values
            // 
            this.AddField(this.label1, this.lblSerial, "lblSerial", "S/N ΕΑΦΔΣΣ", 35);
            this.AddField(this.label2, this.lblLastZ, "lblLastZ", "Τελευταίο Z", 60);
            this.AddField(this.label3, this.lblCurrentZ, "lblCurrentZ", "Τρέχον Z", 85);
            this.AddField(this.label4, this.lblDaily, "lblDaily", "Α/Α Αποδείξεων Ημέρας", 110);
            this.AddField(this.label5, this.lblTotal, "lblTotal", "Συγκεντρωτικός Α/Α", 135);
            // 
            // lblError
            // 
            this.lblError.Location = new System.Drawing.Point(12, 160);
            this.lblError.Name = "lblError";
            this.lblError.Size = new System.Drawing.Size(560, 20);
            this.lblError.ForeColor = System.Drawing.Color.DarkRed;
            // 
            // lbParast
            // 
            this.lbParast.Location = new System.Drawing.Point(380, 35);
            this.lbParast.Name = "lbParast";
            this.lbParast.Size = new System.Drawing.Size(192, 118);
            // 
            // lbMessages
            // 
            this.lbMessages.Location = new System.Drawing.Point(12, 185);
            this.lbMessages.Name = "lbMessages";
            this.lbMessages.HorizontalScrollbar = true;
            this.lbMessages.Size = new System.Drawing.Size(560, 134);
            // 
            // buttons
            // 
            this.btIssueZ.Location = new System.Drawing.Point(12, 330);
            this.btIssueZ.Name = "btIssueZ";
            this.btIssueZ.Size = new System.Drawing.Size(170, 27);
            this.btIssueZ.Text = "Έκδοση Z";
            this.btIssueZ.Click += new System.EventHandler(this.btIssueZ_Click);
            this.btSendTmp.Location = new System.Drawing.Point(207, 330);
            this.btSendTmp.Name = "btSendTmp";
            this.btSendTmp.Size = new System.Drawing.Size(170, 27);
            this.btSendTmp.Text = "Ενδιάμεση Αποστολή";
            this.btSendTmp.Click += new System.EventHandler(this.btSendTmp_Click);
            this.btHeader.Location = new System.Drawing.Point(402, 330);
            this.btHeader.Name = "btHeader";
            this.btHeader.Size = new System.Drawing.Size(170, 27);
            this.btHeader.Text = "Επικεφαλίδα ΕΑΦΔΣΣ";
            this.btHeader.Click += new System.EventHandler(this.btHeader_Click);
            // 
            // grsums
            // 
            this.ClientSize = new System.Drawing.Size(584, 370);
            this.Controls.Add(this.lblError);
            this.Controls.Add(this.lbParast);
            this.Controls.Add(this.lbMessages);
            this.Controls.Add(this.btIssueZ);
            this.Controls.Add(this.btSendTmp);
            this.Controls.Add(this.btHeader);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "grsums";
            this.Text = "ΕΑΦΔΣΣ " + AppDataClass.version;
            this.Load += new System.EventHandler(this.grsums_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.grsums_FormClosed);
            this.menuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Lays out one row: the caption at x 12 and the value at x 190 share the given y, and only
        /// the value label gets a Name. Both are added to Controls here, ahead of the controls
        /// InitializeComponent adds at its end.
        /// </summary>
        private void AddField(Label caption, Label value, string name, string text, int y)
        {
            caption.Location = new System.Drawing.Point(12, y);
            caption.Size = new System.Drawing.Size(170, 20);
            caption.Text = text;
            value.Location = new System.Drawing.Point(190, y);
            value.Size = new System.Drawing.Size(180, 20);
            value.Name = name;
            this.Controls.Add(caption);
            this.Controls.Add(value);
        }

        /// <summary>
        /// Every data file path is built from the folder of the assembly, not the working
        /// directory, so Setings.xml, Parastatika.xml and Header.txt must sit beside the program;
        /// grsums_Load needs these set before it runs.
        /// </summary>
        public grsums()
        {
            InitializeComponent();
            AppDataClass.appPath = Path.GetDirectoryName(typeof(grsums).Assembly.Location);
            AppDataClass.setingsFile = Path.Combine(AppDataClass.appPath, "Setings.xml");
            AppDataClass.parastFile = Path.Combine(AppDataClass.appPath, "Parastatika.xml");
            AppDataClass.headerFile = Path.Combine(AppDataClass.appPath, "Header.txt");
            AppDataClass.debugFileName = Path.Combine(AppDataClass.appPath, "debug.txt");
            AppDataClass.debugFileName1 = Path.Combine(AppDataClass.appPath, "debug1.txt");
        }

        // the members that the settings dialog (Setings) works with
        public string PathabcFiles { get { return configClass.PathabcFiles; } set { configClass.PathabcFiles = value; } }
        public string PathEncrypt { get { return configClass.PathEncrypt; } set { configClass.PathEncrypt = value; } }
        public string tcpPort { get { return configClass.tcpPort; } set { configClass.tcpPort = value; } }
        public string URLServer { get { return configClass.urlServer; } set { configClass.urlServer = value; } }
        public string AESKey { get { return configClass.AESKey; } set { configClass.AESKey = value; } }
        public string RateA { get { return configClass.RateA; } set { configClass.RateA = value; } }
        public string RateB { get { return configClass.RateB; } set { configClass.RateB = value; } }
        public string RateC { get { return configClass.RateC; } set { configClass.RateC = value; } }
        public string RateD { get { return configClass.RateD; } set { configClass.RateD = value; } }
        public string training { get { return configClass.training; } set { configClass.training = value; } }
        public string SendGGPS { get { return configClass.SendGGPS; } set { configClass.SendGGPS = value; } }
        public string ValidAESCode { get { return configClass.ValidAESCode; } set { configClass.ValidAESCode = value; } }
        public string CheckVatCalc { get { return configClass.CheckVatCalc; } set { configClass.CheckVatCalc = value; } }
        public string SNeafdss { get { return AppDataClass.snESD; } set { AppDataClass.snESD = value; } }
        /// <summary>
        /// Has no setter, and this form sets AppDataClass.testMode only in grsums_Load, so a change
        /// to training through its property shows in testmode only at the next start.
        /// </summary>
        public bool testmode { get { return AppDataClass.testMode; } }
        public string PreviousZ { get { return AppDataClass.issuedZ.ToString(); } }
        public string CurrentZ { get { return AppDataClass.currentZ.ToString(); } }
        /// <summary>
        /// The getter returns CurrentZ. The setter changes currentZ only for text int.TryParse
        /// accepts, so "15" sets 15 while "15a" or "" leaves it as it was.
        /// </summary>
        public string AAZnum
        {
            get { return CurrentZ; }
            set { int z; if (int.TryParse(value, out z)) AppDataClass.currentZ = z; }
        }
        public string DailyRexeipt { get { return AppDataClass.dailyCount.ToString(); } }
        public string TotalReceipts { get { return AppDataClass.totalCount.ToString(); } }
        public string LernType = "0";

        public void saveCfgData()
        {
            configClass.saveConfig();
        }

        /// <summary>
        /// Returns 0 only when ReadIDDevice and then get_Last_Z_Data both return true, else 1;
        /// &amp;&amp; skips the Z read when the ID read fails.
        /// </summary>
        public int getDataEAFDSS()
        {
            lock (esdLock)
            {
                return newEsdFuncs.ReadIDDevice() && newEsdFuncs.get_Last_Z_Data() ? 0 : 1;
            }
        }

        public byte[] ToByteArray(string hex)
        {
            return newEsdFuncs.StringToByteArray(hex);
        }

        // the total of the e-file beside an _a file, with the decimals asked for ("" when there is none)
        public string ReturnTotals(string aFile, int decimals)
        {
            // Example: "C:\abc\X_a.txt" maps to "C:\abc\X_e.txt", and an e-file ending
            // "...;12.4;EUR" with decimals 2 gives "12.40". Field 15 is read with the invariant
            // culture, so it must use a dot, and text that is not a number throws FormatException.
            string eFile = aFile.Replace("_a.txt", "_e.txt");
            string[] fields = File.Exists(eFile) ? File.ReadAllText(eFile).Split(';') : new string[0];
            return fields.Length > 15 ? Convert.ToDecimal(fields[15], CultureInfo.InvariantCulture).ToString("F" + decimals, CultureInfo.InvariantCulture) : "";
        }

        public void enableBasParamMenu()
        {
            basParamMenu.Enabled = true;
        }

        /// <summary>
        /// Reads Setings.xml line by line, not as XML. A setting counts only on a line that starts
        /// with "&lt;mtxt" at its first character and holds its closing tag. Example:
        /// "&lt;mtxtPort&gt;9100&lt;/mtxtPort&gt;" gives start 9, tag "mtxtPort" and value "9100".
        /// Indented lines, unknown tags and values split over lines are skipped, entities such as
        /// &amp;amp; are not decoded, and a missing file throws.
        /// </summary>
        private void readConfig()
        {
            foreach (string line in File.ReadAllLines(AppDataClass.setingsFile))
            {
                int start = line.IndexOf('>'), end = line.IndexOf("</");
                if (!line.StartsWith("<mtxt") || start < 0 || end < start)
                    continue;
                string value = line.Substring(start + 1, end - start - 1);
                switch (line.Substring(1, start - 1))
                {
                    case "mtxtPathabcFiles": configClass.PathabcFiles = value; break;
                    case "mtxtPathEncrypt": configClass.PathEncrypt = value; break;
                    case "mtxtPathReport": configClass.PathReport = value; break;
                    case "mtxtAFMekdoth": configClass.AFMekdoth = value; break;
                    case "mtxtRateA": configClass.RateA = value; break;
                    case "mtxtRateB": configClass.RateB = value; break;
                    case "mtxtRateC": configClass.RateC = value; break;
                    case "mtxtRateD": configClass.RateD = value; break;
                    case "mtxtURLServer": configClass.urlServer = value; break;
                    case "mtxtAESKey": configClass.AESKey = value; break;
                    case "mtxtTraining": configClass.training = value; break;
                    case "mtxtSendGGPS": configClass.SendGGPS = value; break;
                    case "mtxtValidAESCode": configClass.ValidAESCode = value; break;
                    case "mtxtCheckVatCalc": configClass.CheckVatCalc = value; break;
                    case "mtxtEsdIP": configClass.esdIP = value; break;
                    case "mtxtTCPIp": configClass.tcpIp = value; break;
                    case "mtxtPort": configClass.tcpPort = value; break;
                    case "mtxtTmpSendTime": configClass.tmpSendTime = value; break;
                    case "mtxtserverSyncUntil": configClass.serverSyncUntil = value; break;
                }
            }
        }

        private void grsums_Load(object sender, EventArgs e)
        {
            readConfig();
            // A training value of "1" switches test mode on; any other value switches it off.
            AppDataClass.testMode = configClass.training == "1";
            // The document types fill lbParast and must be read before listening starts, because
            // signDocument looks up each request's type in them.
            parastTypes.readParastTypes(AppDataClass.parastFile);
            newEsdFuncs.setIsoCodes();
            lbParast.Items.AddRange(parastTypes.getParastTypesAndDesc().ToArray());
            bool read;
            lock (esdLock)
            {
                // get_ESD_DateTime runs only when getDataEAFDSS returned 0. If either call fails,
                // the error label shows the error number and message held in AppDataClass.
                read = getDataEAFDSS() == 0 && newEsdFuncs.get_ESD_DateTime();
            }
            showEsdData(read ? "" : AppDataClass.generalErrorNumber + " " + AppDataClass.generalErrorMessaage);
            // Started last so that no client request is served before settings, document types and
            // iso codes are in place.
            startListening();
        }

        private void showEsdData(string error)
        {
            lblSerial.Text = AppDataClass.snESD;
            lblLastZ.Text = PreviousZ;
            lblCurrentZ.Text = CurrentZ;
            lblDaily.Text = DailyRexeipt;
            lblTotal.Text = TotalReceipts;
            lblError.Text = error;
        }

        private void grsums_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The flag goes false first so the accept loop ends. Stop makes the blocked
            // AcceptTcpClient throw SocketException, which the accept thread catches.
            AppDataClass.tcpListening = false;
            if (tcpListener != null)
                tcpListener.Stop();
        }

        // the point of sale's documents: one connection each, STX text ETX in, STX answer ETX back
        private void startListening()
        {
            try
            {
                // A bad tcpIp or tcpPort makes Parse or Convert throw; the message then goes to
                // lblError and the form runs without listening.
                tcpListener = new TcpListener(IPAddress.Parse(configClass.tcpIp), Convert.ToInt32(configClass.tcpPort));
                tcpListener.Start();
                AppDataClass.tcpListening = true;
            }
            catch (Exception ex)
            {
                lblError.Text = "TCP " + configClass.tcpIp + ":" + configClass.tcpPort + " " + ex.Message;
                return;
            }
            // Accepts on a background thread and gives each client a background thread of its own,
            // so a slow client holds up no other accept. Neither thread keeps the process alive
            // after the form closes.
            new Thread(() =>
            {
                try
                {
                    while (AppDataClass.tcpListening)
                    {
                        TcpClient tc = tcpListener.AcceptTcpClient();
                        new Thread(() => serveClient(tc)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Reads until client.status leaves 0. A Poll that reports readable with nothing available
        /// means the peer closed, and the return then skips both signing and the label refresh.
        /// Signing waits for esdLock, and BeginInvoke runs the refresh on the UI thread, keeping
        /// lblError's current text.
        /// </summary>
        private void serveClient(TcpClient tc)
        {
            using (tc)
            {
                try
                {
                    tcpClientclass client = new tcpClientclass(tc);
                    while (client.status == 0)
                    {
                        client.readDataFromStream();
                        if (client.status == 0 && tc.Client.Poll(0, SelectMode.SelectRead) && tc.Available == 0)
                            return;
                    }
                    lock (esdLock)
                    {
                        client.signature = signDocument(Encoding.UTF8.GetString(client.bytesTosign.ToArray()));
                    }
                    client.status = 2;
                    client.sendSigToClient();
                }
                catch (IOException) { }
                catch (SocketException) { }
            }
            BeginInvoke(new Action(() => showEsdData(lblError.Text)));
        }

        // the request is the document's text; its last line is its e-line
        private string signDocument(string request)
        {
            // Example: "LINE1\r\nLINE2\r\n<e-line>\r\n" loses its trailing CR/LF and splits on
            // '\n' into "LINE1\r", "LINE2\r" and the e-line. The text becomes "LINE1\r\nLINE2\r\n"
            // again, and a request of one line gives the text "\n".
            string[] lines = request.TrimEnd('\r', '\n').Split('\n');
            string eLine = lines[lines.Length - 1].Trim();
            string text = string.Join("\n", lines, 0, lines.Length - 1) + "\n";
            string[] fields = eLine.Split(';');
            // At least 17 fields are required (type at 3, total at 15, currency at 16). Fewer
            // fields, or a type FindParastIndex does not know, gives error 0500 in the
            // "number^message" form this method returns on failure.
            int pIndex = fields.Length > 16 ? parastTypes.FindParastIndex(fields[3]) : -1;
            if (pIndex < 0)
            {
                AppDataClass.generalErrorNumber = "0500";
                AppDataClass.generalErrorMessaage = "Άγνωστος τύπος παραστατικού: " + (fields.Length > 3 ? fields[3] : eLine);
                return AppDataClass.generalErrorNumber + "^" + AppDataClass.generalErrorMessaage;
            }
            // The ten amounts, fields 6 to 15, are passed through fixValues with the type index
            // and "0.00", and the rejoined fields replace the e-line the client sent.
            for (int i = 6; i <= 15; i++)
            {
                fields[i] = parastTypes.fixValues(fields[i], pIndex, "0.00");
            }
            newEsdFuncs.currAmount = fields[15];
            // The text goes to utf2iso as UTF-8 bytes. A result of 0 returns
            // newEsdFuncs.PAHPSAndQR; any other result returns the error fields in AppDataClass.
            if (newEsdFuncs.send_Sig_ESD(newEsdFuncs.utf2iso(Encoding.UTF8.GetBytes(text)), string.Join(";", fields), false) == 0)
            {
                return newEsdFuncs.PAHPSAndQR;
            }
            return AppDataClass.generalErrorNumber + "^" + AppDataClass.generalErrorMessaage;
        }

        /// <summary>
        /// Lists the server exchange from aadeComminication. An error is added only on failure with
        /// showMessage set: systemErrorCode and systemErrorDesc when the description is not empty,
        /// the general error otherwise. An empty error clears lblError.
        /// </summary>
        private void showAadeResult(bool ok)
        {
            lbMessages.Items.Clear();
            if (newEsdFuncs.aadeComminication != null)
                lbMessages.Items.AddRange(newEsdFuncs.aadeComminication.ToArray());
            string error = "";
            if (!ok && newEsdFuncs.showMessage)
            {
                error = newEsdFuncs.systemErrorDesc != "" ? newEsdFuncs.systemErrorCode + " " + newEsdFuncs.systemErrorDesc
                    : AppDataClass.generalErrorNumber + " " + AppDataClass.generalErrorMessaage;
                lbMessages.Items.Add(error);
            }
            showEsdData(error);
        }

        private void btIssueZ_Click(object sender, EventArgs e)
        {
            bool ok;
            lock (esdLock)
            {
                // Runs under esdLock so no document is signed while the day closes; unlike
                // btSendTmp_Click, this leaves showMessage as it was.
                ok = newEsdFuncs.Issue_Z();
            }
            showAadeResult(ok);
        }

        private void btSendTmp_Click(object sender, EventArgs e)
        {
            bool ok;
            lock (esdLock)
            {
                newEsdFuncs.showMessage = true;
                ok = newEsdFuncs.sendTmpData();
            }
            showAadeResult(ok);
        }

        private void btHeader_Click(object sender, EventArgs e)
        {
            // Example: header lines "SHOP" and "STREET 1" give "H/SHOP/STREET 1", and an empty
            // Header.txt gives "H/". After conversion by utf2iso, byte 3 (ETX) is appended.
            string command = "H/" + string.Join("/", File.ReadAllLines(AppDataClass.headerFile));
            byte[] bytes = newEsdFuncs.utf2iso(Encoding.UTF8.GetBytes(command)).Concat(new byte[] { 3 }).ToArray();
            bool ok;
            lock (esdLock)
            {
                ok = newEsdFuncs.SetHeadrData(bytes);
            }
            lbMessages.Items.Clear();
            lbMessages.Items.Add(ok ? "Η επικεφαλίδα στάλθηκε στην ΕΑΦΔΣΣ" : AppDataClass.generalErrorNumber + " " + AppDataClass.generalErrorMessaage);
        }

        private void basParamMenu_Click(object sender, EventArgs e)
        {
            // Disabled while the dialog is open so only one Setings exists; its FormClosed handler
            // enables the menu again. Show(this) keeps the dialog modeless, with this form as its
            // owner.
            basParamMenu.Enabled = false;
            Setings setings = new Setings(this);
            setings.FormClosed += (s, a) => enableBasParamMenu();
            setings.Show(this);
        }
    }
}
