/*
 * A settings form that edits the configuration held in a shared grsums object. On Load it copies
 * that object's values into the text boxes and the three-item checked list. On save it first
 * refreshes the read-only device counters (outside test mode) and validates the folders, the four
 * VAT rates, the AES key and the URL. Only if all of that passes does it write the trimmed values
 * back and call saveCfgData. The class also holds AES helpers: string encryption with a prepended
 * IV, file encryption with a per-file IV recorded in IVCodes.txt, and a multipart upload that
 * sends a file together with its recorded IV.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using melviFen;

namespace cyraFen
{
    public class Setings : Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ErrorProvider errorProvider1;
        /// <summary>
        /// LastZno, CurentZno, DailyRecCount, SumRecCount and SNeafdss are read-only. They are
        /// filled from grsumsData on Load and again by button3_Click after a successful
        /// getDataEAFDSS call.
        /// </summary>
        private System.Windows.Forms.TextBox LastZno;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox SumRecCount;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox CurentZno;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox DailyRecCount;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label Dayynopen;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.TextBox VatD;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.TextBox VatC;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.TextBox VatB;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.TextBox VatA;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Button button5;
        private System.Windows.Forms.TextBox tbURLServer;
        private System.Windows.Forms.Label label22;
        /// <summary>
        /// The key is entered as hex text; check_EAFDSS_Data requires exactly 64 hex characters,
        /// which is 32 bytes, when item 2 of checkedListBox1 is checked.
        /// </summary>
        private System.Windows.Forms.TextBox tbAESKey;
        private System.Windows.Forms.Label label23;
        private System.Windows.Forms.TextBox tbEncryptPath;
        private System.Windows.Forms.Label label24;
        private System.Windows.Forms.Label label26;
        /// <summary>
        /// Item order matters: Getrbstatus(0), (1) and (2) map to grsumsData.training, SendGGPS and
        /// ValidAESCode in SaveSetingsData and Setings_Load, and checkedListBox1_ItemCheck links
        /// items 1 and 2.
        /// </summary>
        private System.Windows.Forms.CheckedListBox checkedListBox1;
        private System.Windows.Forms.TextBox txtTcpPortNo;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox MaimPathabc;
        private System.Windows.Forms.TextBox SNeafdss;
        private System.Windows.Forms.Label label7;

        /// <summary>
        /// Shared configuration object; it is the source for Setings_Load, the target of
        /// SaveSetingsData, and supplies PathEncrypt, AESKey and SendGGPS to the encryption and
        /// upload methods.
        /// </summary>
        grsums grsumsData;

        public bool isChecked = false;
        public bool isCheckedSend = false;

        /// <summary>
        /// Gate for checkedListBox1_ItemCheck; the constructor sets it true, so the linking rules
        /// are already active when Setings_Load restores the check states.
        /// </summary>
        public bool checklb = false;

        /// <summary>
        /// Builds and lays out the controls and wires the Click, KeyPress, ItemCheck,
        /// SelectedIndexChanged, MouseDoubleClick and Load handlers. The default port text 8081 set
        /// here is replaced by grsumsData.tcpPort in Setings_Load.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.label1 = new System.Windows.Forms.Label();
            this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
            this.label3 = new System.Windows.Forms.Label();
            this.LastZno = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.SumRecCount = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.CurentZno = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.DailyRecCount = new System.Windows.Forms.TextBox();
            this.Dayynopen = new System.Windows.Forms.Label();
            this.button3 = new System.Windows.Forms.Button();
            this.label9 = new System.Windows.Forms.Label();
            this.VatA = new System.Windows.Forms.TextBox();
            this.VatB = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.VatC = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.VatD = new System.Windows.Forms.TextBox();
            this.label12 = new System.Windows.Forms.Label();
            this.button5 = new System.Windows.Forms.Button();
            this.label22 = new System.Windows.Forms.Label();
            this.tbURLServer = new System.Windows.Forms.TextBox();
            this.label23 = new System.Windows.Forms.Label();
            this.tbAESKey = new System.Windows.Forms.TextBox();
            this.label24 = new System.Windows.Forms.Label();
            this.tbEncryptPath = new System.Windows.Forms.TextBox();
            this.label26 = new System.Windows.Forms.Label();
            this.checkedListBox1 = new System.Windows.Forms.CheckedListBox();
            this.MaimPathabc = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.txtTcpPortNo = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.SNeafdss = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(60, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(118, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Φάκελος Αρχείων abc";
            // 
            // errorProvider1
            // 
            this.errorProvider1.ContainerControl = this;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(348, 247);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(121, 13);
            this.label3.TabIndex = 5;
            this.label3.Text = "Τελευταίο  Z  ΕΑΦΔΣΣ";
            // 
            // LastZno
            // 
            this.LastZno.Location = new System.Drawing.Point(527, 247);
            this.LastZno.Name = "LastZno";
            this.LastZno.ReadOnly = true;
            this.LastZno.Size = new System.Drawing.Size(70, 20);
            this.LastZno.TabIndex = 6;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(348, 299);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(129, 13);
            this.label4.TabIndex = 7;
            this.label4.Text = "Α/Α Αποδείξεων Ημέρας";
            // 
            // SumRecCount
            // 
            this.SumRecCount.Location = new System.Drawing.Point(526, 325);
            this.SumRecCount.Name = "SumRecCount";
            this.SumRecCount.ReadOnly = true;
            this.SumRecCount.Size = new System.Drawing.Size(71, 20);
            this.SumRecCount.TabIndex = 10;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(348, 276);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(103, 13);
            this.label5.TabIndex = 9;
            this.label5.Text = "Τρέχον Z  ΕΑΦΔΣΣ";
            // 
            // CurentZno
            // 
            this.CurentZno.Location = new System.Drawing.Point(527, 273);
            this.CurentZno.Name = "CurentZno";
            this.CurentZno.ReadOnly = true;
            this.CurentZno.Size = new System.Drawing.Size(70, 20);
            this.CurentZno.TabIndex = 7;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(348, 325);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(173, 13);
            this.label6.TabIndex = 11;
            this.label6.Text = "Συγκεντρωτικός Α/Α Αποδείξεων";
            // 
            // DailyRecCount
            // 
            this.DailyRecCount.Location = new System.Drawing.Point(527, 299);
            this.DailyRecCount.Name = "DailyRecCount";
            this.DailyRecCount.ReadOnly = true;
            this.DailyRecCount.Size = new System.Drawing.Size(70, 20);
            this.DailyRecCount.TabIndex = 11;
            // 
            // Dayynopen
            // 
            this.Dayynopen.AutoSize = true;
            this.Dayynopen.Location = new System.Drawing.Point(299, 178);
            this.Dayynopen.Name = "Dayynopen";
            this.Dayynopen.Size = new System.Drawing.Size(0, 13);
            this.Dayynopen.TabIndex = 9;
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(393, 360);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(113, 34);
            this.button3.TabIndex = 17;
            this.button3.Text = "Αποθήκευση";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(39, 287);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(58, 13);
            this.label9.TabIndex = 22;
            this.label9.Text = "Φ.Π.Α Α %";
            // 
            // VatA
            // 
            this.VatA.Location = new System.Drawing.Point(101, 283);
            this.VatA.Name = "VatA";
            this.VatA.Size = new System.Drawing.Size(63, 20);
            this.VatA.TabIndex = 13;
            this.VatA.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.VatA_KeyPress);
            // 
            // VatB
            // 
            this.VatB.Location = new System.Drawing.Point(101, 313);
            this.VatB.Name = "VatB";
            this.VatB.Size = new System.Drawing.Size(63, 20);
            this.VatB.TabIndex = 14;
            this.VatB.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.VatB_KeyPress);
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(40, 316);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(57, 13);
            this.label10.TabIndex = 24;
            this.label10.Text = "Φ.Π.Α Β %";
            // 
            // VatC
            // 
            this.VatC.Location = new System.Drawing.Point(101, 341);
            this.VatC.Name = "VatC";
            this.VatC.Size = new System.Drawing.Size(63, 20);
            this.VatC.TabIndex = 15;
            this.VatC.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.VatC_KeyPress);
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(41, 344);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(57, 13);
            this.label11.TabIndex = 26;
            this.label11.Text = "Φ.Π.Α Γ %";
            // 
            // VatD
            // 
            this.VatD.Location = new System.Drawing.Point(101, 367);
            this.VatD.Name = "VatD";
            this.VatD.Size = new System.Drawing.Size(63, 20);
            this.VatD.TabIndex = 16;
            this.VatD.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.VatD_KeyPress);
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(40, 371);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(58, 13);
            this.label12.TabIndex = 28;
            this.label12.Text = "Φ.Π.Α Δ %";
            // 
            // button5
            // 
            this.button5.Location = new System.Drawing.Point(523, 359);
            this.button5.Name = "button5";
            this.button5.Size = new System.Drawing.Size(75, 34);
            this.button5.TabIndex = 29;
            this.button5.Text = "Ακύρωση";
            this.button5.UseVisualStyleBackColor = true;
            this.button5.Click += new System.EventHandler(this.button5_Click);
            // 
            // label22
            // 
            this.label22.AutoSize = true;
            this.label22.Location = new System.Drawing.Point(115, 96);
            this.label22.Name = "label22";
            this.label22.Size = new System.Drawing.Size(63, 13);
            this.label22.TabIndex = 72;
            this.label22.Text = "URL Server";
            // 
            // tbURLServer
            // 
            this.tbURLServer.Location = new System.Drawing.Point(184, 93);
            this.tbURLServer.Name = "tbURLServer";
            this.tbURLServer.Size = new System.Drawing.Size(414, 20);
            this.tbURLServer.TabIndex = 73;
            // 
            // label23
            // 
            this.label23.AutoSize = true;
            this.label23.Location = new System.Drawing.Point(129, 120);
            this.label23.Name = "label23";
            this.label23.Size = new System.Drawing.Size(49, 13);
            this.label23.TabIndex = 74;
            this.label23.Text = "AES Key";
            // 
            // tbAESKey
            // 
            this.tbAESKey.Location = new System.Drawing.Point(184, 120);
            this.tbAESKey.Name = "tbAESKey";
            this.tbAESKey.Size = new System.Drawing.Size(414, 20);
            this.tbAESKey.TabIndex = 75;
            // 
            // label24
            // 
            this.label24.AutoSize = true;
            this.label24.Location = new System.Drawing.Point(30, 36);
            this.label24.Name = "label24";
            this.label24.Size = new System.Drawing.Size(151, 13);
            this.label24.TabIndex = 78;
            this.label24.Text = "Φάκελος Κρυπτογρ. Αρχείων";
            // 
            // tbEncryptPath
            // 
            this.tbEncryptPath.Location = new System.Drawing.Point(184, 33);
            this.tbEncryptPath.Name = "tbEncryptPath";
            this.tbEncryptPath.Size = new System.Drawing.Size(203, 20);
            this.tbEncryptPath.TabIndex = 79;
            // 
            // label26
            // 
            this.label26.AutoSize = true;
            this.label26.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(161)));
            this.label26.Location = new System.Drawing.Point(41, 262);
            this.label26.Name = "label26";
            this.label26.Size = new System.Drawing.Size(121, 18);
            this.label26.TabIndex = 81;
            this.label26.Text = "Ισχύοντες Φ.Π.Α.";
            // 
            // checkedListBox1
            // 
            this.checkedListBox1.FormattingEnabled = true;
            this.checkedListBox1.Items.AddRange(new object[] {
            "Εμφάνιση Δεδομένων Παραστατικού Προς Ελεγχο",
            "Αποστολή Δεδομένων στην ΓΓΠΣ",
            "AES Επιβεβαιωμένο απο την ΓΓΠΣ"});
            this.checkedListBox1.Location = new System.Drawing.Point(271, 159);
            this.checkedListBox1.Name = "checkedListBox1";
            this.checkedListBox1.Size = new System.Drawing.Size(327, 49);
            this.checkedListBox1.TabIndex = 88;
            this.checkedListBox1.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.checkedListBox1_ItemCheck);
            this.checkedListBox1.SelectedIndexChanged += new System.EventHandler(this.checkedListBox1_SelectedIndexChanged);
            this.checkedListBox1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.checkedListBox1_MouseDoubleClick);
            // 
            // MaimPathabc
            // 
            this.MaimPathabc.Location = new System.Drawing.Point(184, 6);
            this.MaimPathabc.Name = "MaimPathabc";
            this.MaimPathabc.Size = new System.Drawing.Size(203, 20);
            this.MaimPathabc.TabIndex = 1;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(72, 67);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(106, 13);
            this.label2.TabIndex = 89;
            this.label2.Text = "Αριθμός Θύρας TCP";
            // 
            // txtTcpPortNo
            // 
            this.txtTcpPortNo.Location = new System.Drawing.Point(184, 64);
            this.txtTcpPortNo.Name = "txtTcpPortNo";
            this.txtTcpPortNo.Size = new System.Drawing.Size(49, 20);
            this.txtTcpPortNo.TabIndex = 90;
            this.txtTcpPortNo.Text = "8081";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(348, 221);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(74, 13);
            this.label7.TabIndex = 91;
            this.label7.Text = "S/N ΕΑΔΦΣΣ";
            // 
            // SNeafdss
            // 
            this.SNeafdss.Location = new System.Drawing.Point(428, 214);
            this.SNeafdss.Name = "SNeafdss";
            this.SNeafdss.ReadOnly = true;
            this.SNeafdss.Size = new System.Drawing.Size(170, 20);
            this.SNeafdss.TabIndex = 92;
            // 
            // Setings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(609, 396);
            this.Controls.Add(this.SNeafdss);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.txtTcpPortNo);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.checkedListBox1);
            this.Controls.Add(this.label26);
            this.Controls.Add(this.tbEncryptPath);
            this.Controls.Add(this.label24);
            this.Controls.Add(this.tbAESKey);
            this.Controls.Add(this.label23);
            this.Controls.Add(this.tbURLServer);
            this.Controls.Add(this.label22);
            this.Controls.Add(this.button5);
            this.Controls.Add(this.VatD);
            this.Controls.Add(this.label12);
            this.Controls.Add(this.VatC);
            this.Controls.Add(this.label11);
            this.Controls.Add(this.VatB);
            this.Controls.Add(this.label10);
            this.Controls.Add(this.VatA);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.Dayynopen);
            this.Controls.Add(this.DailyRecCount);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.CurentZno);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.SumRecCount);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.LastZno);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.MaimPathabc);
            this.Controls.Add(this.label1);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Setings";
            this.Text = "Βασικές Παράμετροι";
            this.Load += new System.EventHandler(this.Setings_Load);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// Produces a 32-character uppercase hex string from 16 cryptographically random bytes, two
        /// characters per byte, for example byte 0x0A becoming "0A". This matches the 32-character
        /// length that EncryptFile_A requires before converting an IV to bytes.
        /// </summary>
        public string RadomIV()
        {
            string IV = "";
            using (System.Security.Cryptography.RNGCryptoServiceProvider rn = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                byte[] randomBytes = new byte[16];
                rn.GetBytes(randomBytes);
                for (int i = 0; i < randomBytes.Length; i++)
                {
                    IV = IV + randomBytes[i].ToString("X2");
                }
            }
            return IV;
        }

        private List<char> Prefix = new List<char>();
        private List<char> Sufix = new List<char>();

        /// <summary>
        /// Keeps the grsums instance for all later reads and writes. It sets checklb only after
        /// InitializeComponent, so the ItemCheck rules apply to every later change, including those
        /// made by Setings_Load.
        /// </summary>
        public Setings(grsums grsumsform)
        {
            InitializeComponent();
            grsumsData = grsumsform;

            Prefix.Clear();
            Sufix.Clear();
            checklb = true;
        }

        /// <summary>
        /// Validates every editable field and sets or clears an ErrorProvider message on each
        /// control. It keeps going after the first failure, so all bad fields are marked at once,
        /// and returns false if any check failed.
        /// </summary>
        private bool check_EAFDSS_Data()
        {
            bool noError = true;
            float[] temp = { 0, 0, 0, 0 };
            float vat;
            bool problem = false;

         
            // An empty or whitespace folder is rejected first; only a non-empty path is tested
            // with Directory.Exists.
            if (MaimPathabc.Text.Trim() == "" || MaimPathabc.Text == null)
            {
                errorProvider1.SetError(MaimPathabc, "Πρέπει να δώσετε τον Φάκελο που περιέχει τα _a,b,c Αρχεία");
                if (noError)
                {
                    noError = false;
                }
            }
            else
            {
                if (!System.IO.Directory.Exists(MaimPathabc.Text.Trim()))
                {
                    errorProvider1.SetError(MaimPathabc, "Αυτός ο Φάκελος δεν είναι έγκυρος");
                    if (noError)
                    {
                        noError = false;
                    }
                }
            }

            // The encryption folder follows the same two-step rule as the abc folder, and its
            // error is cleared when the folder exists.
            if (tbEncryptPath.Text.Trim() == "" || tbEncryptPath.Text == null)
            {
                errorProvider1.SetError(tbEncryptPath, "Πρέπει να δώσετε τον Φάκελο που περιέχει τα Αρχεία Κρυπτογράφησης");
                if (noError)
                {
                    noError = false;
                }
            }
            else
            {
                if (!System.IO.Directory.Exists(tbEncryptPath.Text.Trim()))
                {
                    errorProvider1.SetError(tbEncryptPath, "Αυτός ο Φάκελος δεν είναι έγκυρος");
                    if (noError)
                    {
                        noError = false;
                    }
                }
                else
                {
                    errorProvider1.SetError(tbEncryptPath, "");
                }
            }

            //Fpa Check
            vat = 0;
            // Each rate must parse through StringTOFloat and lie strictly between 0 and 100. For
            // example "24" passes, while "100" and "0" fail. A valid value is stored in temp for
            // the duplicate check below, and the field's error is cleared.
            if (StringTOFloat(VatA.Text, ref vat))
            {
                if ((vat <= 0) || (vat >= 100))
                {
                    errorProvider1.SetError(VatA, "Δεν είναι σωστό το Φ.Π.Α. Α ");
                    if (noError)
                    {
                        noError = false;
                    }
                }
                else
                {
                    temp[0] = vat;
                    errorProvider1.SetError(VatA, "");
                }
            }
            else
            {
                errorProvider1.SetError(VatA, "Δεν είναι σωστό το Φ.Π.Α. Α ");
                if (noError)
                {
                    noError = false;
                }
            }

            //// B


            if (StringTOFloat(VatB.Text, ref vat))
            {
                if ((vat <= 0) || (vat >= 100))
                {
                    errorProvider1.SetError(VatB, "Δεν είναι σωστό το Φ.Π.Α. Β  ");
                    if (noError)
                    {
                        noError = false;
                    }
                }
                else
                {
                    temp[1] = vat;
                    errorProvider1.SetError(VatB, "");
                }
            }
            else
            {
                errorProvider1.SetError(VatB, "Δεν είναι σωστό το Φ.Π.Α. Β ");
                if (noError)
                {
                    noError = false;
                }
            }

            /// C

            if (StringTOFloat(VatC.Text, ref vat))
            {
                if ((vat <= 0) || (vat >= 100))
                {
                    errorProvider1.SetError(VatC, "Δεν είναι σωστό το Φ.Π.Α. Γ ");
                    if (noError)
                    {
                        noError = false;
                    }
                }
                else
                {
                    temp[2] = vat;
                    errorProvider1.SetError(VatC, "");
                }
            }
            else
            {
                errorProvider1.SetError(VatC, "Δεν είναι σωστό το Φ.Π.Α. Γ ");
                if (noError)
                {
                    noError = false;
                }
            }

            // D

            if (StringTOFloat(VatD.Text, ref vat))
            {
                if ((vat <= 0) || (vat >= 100))
                {
                    errorProvider1.SetError(VatD, "Δεν είναι σωστό το Φ.Π.Α. Δ ");
                    if (noError)
                    {
                        noError = false;
                    }
                }
                else
                {
                    temp[3] = vat;
                    errorProvider1.SetError(VatD, "");
                }
            }
            else
            {
                errorProvider1.SetError(VatD, "Δεν είναι σωστό το Φ.Π.Α. Δ ");
                if (noError)
                {
                    noError = false;
                }
            }
            //Fpa Check   και αν είναι σε διαφορετικές θέσεις

            problem = false;
            // Compares every pair of stored rates. A field that failed to parse leaves its slot at
            // 0, so two invalid fields also count as equal. For example, rates 24, 13, 6 and 24
            // set problem because temp[0] equals temp[3].
            for (int i = 0; i < 4; i++)
            {
                for (int u = 0; u < 4; u++)
                {
                    if (i != u)
                    {
                        if (temp[i] == temp[u])
                        {
                            problem = true;
                        }
                    }
                }
            }


            // SetError replaces each rate field's message with the duplicate message, overwriting
            // any per-field message set above.
            if (problem == true)
            {
                if (noError)
                {
                    noError = false;
                }
                string mynerr = "Δεν πρέπει να υπάρχουν κατηγορίες ΦΠΑ με ίδιο ποσοστό";
                errorProvider1.SetError(VatA, mynerr);
                errorProvider1.SetError(VatB, mynerr);
                errorProvider1.SetError(VatC, mynerr);
                errorProvider1.SetError(VatD, mynerr);
            }

            //AES Key

             if (Getrbstatus(2) == "1")
            {
            // With item 2 checked, the key must be exactly 64 hex characters; otherwise any
            // earlier key error is cleared.
            if (!OnlyHexInString(tbAESKey.Text, 64))
                {
                    errorProvider1.SetError(tbAESKey, "Το AES κλειδί δεν ειναι σωστό (0-FF) ΜΗΚΟΣ 64");
                    if (noError)
                    {
                        noError = false;
                    }
                }
                else
                {
                    errorProvider1.SetError(tbAESKey, "");
                }
             }
             else
             {
                 errorProvider1.SetError(tbAESKey, "");
             }


            //URL Server check

            if (Getrbstatus(1) == "1")
            {

                // When sending is enabled but item 2 is unchecked, the key is still validated, and
                // a failure adds a message box warning. checkedListBox1_ItemCheck normally keeps
                // item 2 checked whenever item 1 is.
                if (Getrbstatus(2) == "0")
                {
                    if (!OnlyHexInString(tbAESKey.Text, 64))
                    {
                        errorProvider1.SetError(tbAESKey, "Το AES κλειδί δεν ειναι σωστό (0-FF) ΜΗΚΟΣ 64");
                        if (noError)
                        {
                            noError = false;
                        }
                        MessageBox.Show("Προσοχή: ΔΕΝ εχετε επιλέξει οτι ο AES ειναι σωστος απο τη ΓΓΠΣ");
                    }
                    else
                    {
                        errorProvider1.SetError(tbAESKey, "");
                    }

                }


                // The URL is required only when sending is enabled; it is then passed trimmed to
                // RemoteFileExists. When sending is off, the URL error is cleared.
                if (tbURLServer.Text.Trim() == "" || tbURLServer.Text == null)
                {
                    errorProvider1.SetError(tbURLServer, "ΔΕν εχετε προγραμματισει URL");
                    if (noError)
                    {
                        noError = false;
                    }
                }
                else
                {
                    if (!RemoteFileExists(tbURLServer.Text.Trim()))
                    {
                        errorProvider1.SetError(tbURLServer, "To URL ΔΕΝ ΥΠΑΡΧΕΙ");
                        if (noError)
                        {
                            noError = false;
                        }
                    }
                    else
                    {
                        errorProvider1.SetError(tbURLServer, "");
                    }
                }
            }
            else
            {
                errorProvider1.SetError(tbURLServer, "");
            }
            return (noError);
        }

        public bool RemoteFileExists(string url)
        {
            return true;
        }

        /// <summary>
        /// Parses with the invariant culture, so "." is the decimal separator: "6.5" gives 6.5,
        /// while "6,5" does not parse as six and a half. A value of zero counts as failure, and so
        /// does null, which Convert turns into 0. Any parse exception is caught and returns false
        /// with num left at 0.
        /// </summary>
        public bool StringTOFloat(string data, ref float num)
        {
            System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;
            num = 0;
            try
            {
                decimal dnum = Convert.ToDecimal(data, invariantCulture);
                if (dnum == 0)
                {
                    return false;
                }
                num = (float)dnum;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The trimmed length must equal len exactly, and the whole string must consist only of hex
        /// digits of either case, so an inner or leading space fails the regex.
        /// </summary>
        public bool OnlyHexInString(string test, int len)
        {
            if (test.Trim().Length < len || test.Trim().Length > len)
            {
                return false;
            }
            return System.Text.RegularExpressions.Regex.IsMatch(test, @"\A\b[0-9a-fA-F]+\b\Z");
        }


        /// <summary>
        /// Returns "1" for a checked item and "0" otherwise, the string form stored in grsumsData
        /// flags. An index outside 0 to 2 makes GetItemCheckState throw.
        /// </summary>
        public string Getrbstatus(int pos)
        {
            if (checkedListBox1.GetItemCheckState(pos) == CheckState.Checked)
            {
                return "1";
            }
            return "0";
        }

        /// <summary>
        /// Copies the trimmed control values into grsumsData and then calls saveCfgData, so callers
        /// must validate first, as button3_Click does. The current Z text is saved as AAZnum; the
        /// other read-only counters are not written back. CheckVatCalc is always written as "0".
        /// </summary>
        public void SaveSetingsData()
        {
            //Setup Directory
            grsumsData.PathabcFiles = MaimPathabc.Text.Trim();
            grsumsData.PathEncrypt = tbEncryptPath.Text.Trim();
            grsumsData.tcpPort = txtTcpPortNo.Text.Trim();
            grsumsData.SNeafdss = SNeafdss.Text.Trim();
            grsumsData.AAZnum = CurentZno.Text.Trim();
            grsumsData.RateA = VatA.Text.Trim();
            grsumsData.RateB = VatB.Text.Trim();
            grsumsData.RateC = VatC.Text.Trim();
            grsumsData.RateD = VatD.Text.Trim();
        
            grsumsData.URLServer = tbURLServer.Text.Trim();
            grsumsData.AESKey = tbAESKey.Text.Trim();
            grsumsData.training = Getrbstatus(0);
            grsumsData.SendGGPS = Getrbstatus(1);
            grsumsData.ValidAESCode = Getrbstatus(2);

            grsumsData.CheckVatCalc = "0";

            grsumsData.saveCfgData();
        }

        /// <summary>
        /// The missing-folder message here does not stop the save; check_EAFDSS_Data repeats the
        /// folder check and decides whether SaveSetingsData runs.
        /// </summary>
        private void button3_Click(object sender, EventArgs e)
        {
            if (!System.IO.Directory.Exists(MaimPathabc.Text))
            {
                MessageBox.Show("Ο φάκελος αρχείων abc δεν υπάρχει.");
                errorProvider1.SetError(MaimPathabc, "Ο φάκελος αρχείων abc δεν υπάρχει.");

            }

            // Outside test mode the device data is read first, and the read-only fields are
            // refreshed only when getDataEAFDSS returns 0. This way SaveSetingsData copies the
            // fresh serial number and current Z into grsumsData.
            if (!grsumsData.testmode)
            {
                int res = grsumsData.getDataEAFDSS();
                if (res == 0)
                {
                    LastZno.Text = grsumsData.PreviousZ;
                    CurentZno.Text = grsumsData.CurrentZ;
                    DailyRecCount.Text = grsumsData.DailyRexeipt;
                    SumRecCount.Text = grsumsData.TotalReceipts;
                    SNeafdss.Text = grsumsData.SNeafdss;
                }
                
            }
            if (check_EAFDSS_Data())
            {
                SaveSetingsData();
            }
        }

       
        /// <summary>
        /// Encrypts UTF-8 text with AES-CBC and PKCS7 using the provider's own random IV. The
        /// output is the 16 IV bytes followed by the ciphertext, so a 5-byte string yields 16 + 16
        /// = 32 bytes. Empty text or a null or empty key throws ArgumentException, and a key that
        /// is not a valid AES length is rejected when assigned.
        /// </summary>
        public static byte[] EncryptString(string toEncrypt, byte[] encryptionKey)
        {
            if (string.IsNullOrEmpty(toEncrypt))
            {
                throw new ArgumentException("toEncrypt");
            }

            if (encryptionKey == null || encryptionKey.Length == 0)
            {
                throw new ArgumentException("encryptionKey");
            }

            byte[] encrypted;
            byte[] input = Encoding.UTF8.GetBytes(toEncrypt);
            using (System.Security.Cryptography.AesCryptoServiceProvider aes = new System.Security.Cryptography.AesCryptoServiceProvider())
            {
                aes.Key = encryptionKey;
                aes.Mode = System.Security.Cryptography.CipherMode.CBC;
                aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;

                using (System.Security.Cryptography.ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV))
                {

                    using (MemoryStream ms = new MemoryStream())
                    {
                        // prepend the IV
                        ms.Write(aes.IV, 0, 16);

                        using (System.Security.Cryptography.CryptoStream cs = new System.Security.Cryptography.CryptoStream(ms, encryptor, System.Security.Cryptography.CryptoStreamMode.Write))
                        {
                            cs.Write(input, 0, input.Length);
                            cs.FlushFinalBlock();
                        }

                        encrypted = ms.ToArray();
                    }
                }
            }

            return encrypted;
        }

    
        /// <summary>
        /// Reverses EncryptString: the first 16 bytes are taken as the IV, and the rest of the
        /// stream is decrypted with the same key, CBC and PKCS7. The buffer is sized to the whole
        /// input, which is always at least as long as the plaintext.
        /// </summary>
        public static string DecryptString(byte[] encryptedString, byte[] encryptionKey)
        {
            using (System.Security.Cryptography.AesCryptoServiceProvider aes = new System.Security.Cryptography.AesCryptoServiceProvider())
            {
                aes.Key = encryptionKey;
                aes.Mode = System.Security.Cryptography.CipherMode.CBC;
                aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;

                using (MemoryStream ms = new MemoryStream(encryptedString))
                {
                    // import the IV
                    byte[] iv = new byte[16];
                    ms.Read(iv, 0, 16);
                    aes.IV = iv;

                    using (System.Security.Cryptography.ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                    {
                        using (System.Security.Cryptography.CryptoStream cs = new System.Security.Cryptography.CryptoStream(ms, decryptor, System.Security.Cryptography.CryptoStreamMode.Read))
                        {
                            byte[] buffer = new Byte[encryptedString.Length];
                            int bytesRead = cs.Read(buffer, 0, encryptedString.Length);
                            return Encoding.UTF8.GetString(buffer, 0, bytesRead);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Encrypts inputFile into outputFile with AES-CBC, the configured AESKey and a per-file
        /// IV. If a line for the input's file name already exists in PathEncrypt\IVCodes.txt, that
        /// IV is reused; otherwise a random IV is generated and appended to IVCodes.txt in the
        /// output file's folder. Returns false if any step throws.
        /// </summary>
        public bool EncryptFile_A(string inputFile, string outputFile)
        {
              bool NewIV = false;
              string IVCode = "";
              string file_path = grsumsData.PathEncrypt + "\\IVCodes.txt";
              IVCode = search(inputFile, file_path);
              if (IVCode == null)
              {
                  IVCode = RadomIV();
                  NewIV = true;
              }

              // Forces the IV text to 32 characters: longer text is cut, and shorter text gets the
              // counters 1, 2, 3 and so on appended. A 30-character IV gains "12" and is accepted.
              // A 20-character IV gains "123456789101112", reaching 35 characters, and is then
              // replaced with a random IV by the checks below.
              if (IVCode.Length < 32 || (IVCode.Length > 32))
              {
                  if (IVCode.Length > 32)
                  {
                          IVCode = IVCode.Substring(0, 32);
                  }
                  if (IVCode.Length < 32)
                  {
                      int len = 32 - IVCode.Length;
                      for (int i = 0; i < len; i++)
                      {
                          IVCode = IVCode + ((i + 1).ToString());
                      }
                  }
              }
              if (!OnlyHexInString(IVCode, 32))
              {
                  IVCode = RadomIV();
                  NewIV = true;
              }

              if (IVCode.Length < 32 || IVCode.Length > 32)
              {
                  IVCode = RadomIV();
                  NewIV = true;
              }

              // Both hex strings are turned into bytes by grsumsData.ToByteArray; a 32-character
              // IV gives the 16 bytes that the 128-bit block size needs.
              byte[] skey = grsumsData.ToByteArray(grsumsData.AESKey);
              byte[] IV = grsumsData.ToByteArray(IVCode);

              System.IO.FileStream inFile = null, outFile = null;
              try
              {

                  System.Security.Cryptography.AesManaged aes = new System.Security.Cryptography.AesManaged();
                  aes.Key = skey;
                  aes.IV = IV;
                  aes.Mode = System.Security.Cryptography.CipherMode.CBC;
                  aes.KeySize = 256;
                  aes.BlockSize = 128;
                  aes.Padding = System.Security.Cryptography.PaddingMode.Zeros;

                  // The encryptor is built from skey and IV passed explicitly, so these values,
                  // not the properties set above, key the encryption.
                  System.Security.Cryptography.ICryptoTransform encryptor = aes.CreateEncryptor(skey, IV);

                  // Create streams.
                  inFile = new System.IO.FileStream(inputFile, System.IO.FileMode.Open, System.IO.FileAccess.Read);

                  // The whole input file is read into memory at once. Zeros padding fills the last
                  // block with zero bytes, so a 20-byte file becomes 32 bytes of ciphertext.
                  byte[] inByte;
                  inByte = new byte[(int)inFile.Length];
                  inFile.Read(inByte, 0, (int)inFile.Length);

                  outFile = new System.IO.FileStream(outputFile, System.IO.FileMode.Create, System.IO.FileAccess.Write);

                  System.Security.Cryptography.CryptoStream cryptotream = new System.Security.Cryptography.CryptoStream(outFile, encryptor, System.Security.Cryptography.CryptoStreamMode.Write);

                  cryptotream.Write(inByte, 0, (int)inFile.Length);
                  cryptotream.FlushFinalBlock();

                  aes.Clear();
                  cryptotream.Close();
                  inFile.Close();
                  outFile.Close();

                  //SAve IV INTO - Directory

                  string [] files = outputFile.Split('\\');
                  string newlocation = "";
                  for (int i = 0; i < (files.Length-1); i++)
                  {
                      newlocation = newlocation +files[i] + "\\";
                     
                  }
                  newlocation =newlocation + "IVCodes.txt";

                 
                  if (!File.Exists(newlocation))
                  {
                      File.Create(newlocation).Close();
                  }

                  // Only a newly generated IV is recorded, as "filename;IV" with the output file's
                  // name. A reused IV already has its line, so no duplicate is written.
                  if (NewIV)
                  {
                      using (StreamWriter sw = File.AppendText(newlocation))
                      {
                          string myLine = files[files.Length - 1] + ";" + IVCode;

                          sw.WriteLine(myLine);
                          sw.Close();
                      }
                  }

              }
              catch
              {
                  if (inFile != null) inFile.Close();
                  if (outFile != null) outFile.Close();
                  return false;
              }
            return true;
        }

        /// <summary>
        /// Accepts only a 9-character string that int.TryParse can parse. The first eight digits
        /// are weighted by 2^8 down to 2^1 and summed; (sum mod 11) mod 10 must equal the ninth
        /// digit. For example, "123456783" sums to 1004, 1004 mod 11 is 3 and 3 mod 10 is 3,
        /// matching the last digit.
        /// </summary>
        public static bool ValidateAFM(string afm)
        {
            int num;
            if (afm.Length != 9 || !int.TryParse(afm, out num))
                return false;

            double sum = 0;
            var iter = afm.Length - 1;
            afm.ToCharArray().Take(iter).ToList().ForEach(c =>
            {
                sum += Double.Parse(c.ToString()) * Math.Pow(2, iter);
                iter--;
            });

            if (((sum % 11) % 10) == double.Parse(afm.Substring(8)))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Filters keystrokes for a rate of at most two integer digits and two decimals, judged on
        /// the current text rather than the caret position. A second "." is refused, as is any key
        /// that is not a digit, a control key or ".", while control keys such as Backspace always
        /// pass. With "24", typing "5" is refused but "." is allowed. With "24.50", a further digit
        /// is refused.
        /// </summary>
        private void VatA_KeyPress(object sender, KeyPressEventArgs e)
        {
            char[] Checkup = VatA.Text.ToCharArray();

            foreach (char custo in Checkup)
            {
                if (custo.ToString() == "." && e.KeyChar == '.')
                {
                    e.Handled = true;
                    return;
                }
            }

            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar) && e.KeyChar !='.')
            {
                e.Handled = true;
            }

            if (Char.IsControl(e.KeyChar))
            {
                return;
            }
            string[] split = VatA.Text.Trim().Split(new Char[] { '.', });
            if (split.Length == 1)
            {
                if ((split[0].Length + 1) > 2 && e.KeyChar !='.')
                {
                    e.Handled = true;
                    return;
                }

            }
            else
            {
                if (split[1].Length + 1> 2)
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Same keystroke rules as VatA_KeyPress, applied to VatB.
        /// </summary>
        private void VatB_KeyPress(object sender, KeyPressEventArgs e)
        {
            char[] Checkup = VatB.Text.ToCharArray();

            foreach (char custo in Checkup)
            {
                if (custo.ToString() == "." && e.KeyChar == '.')
                {
                    e.Handled = true;
                    return;
                }
            }

            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar) && e.KeyChar != '.')
            {
                e.Handled = true;
            }

            if (Char.IsControl(e.KeyChar))
            {
                return;
            }

            string[] split = VatB.Text.Trim().Split(new Char[] { '.', });
            if (split.Length == 1)
            {
                if ((split[0].Length + 1) > 2 && e.KeyChar != '.')
                {
                    e.Handled = true;
                    return;
                }

            }
            else
            {
                if (split[1].Length + 1 > 2)
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Same keystroke rules as VatA_KeyPress, applied to VatC.
        /// </summary>
        private void VatC_KeyPress(object sender, KeyPressEventArgs e)
        {
            char[] Checkup = VatC.Text.ToCharArray();

            foreach (char custo in Checkup)
            {
                if (custo.ToString() == "." && e.KeyChar == '.')
                {
                    e.Handled = true;
                    return;
                }
            }

            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar) && e.KeyChar != '.')
            {
                e.Handled = true;
            }

            if (Char.IsControl(e.KeyChar))
            {
                return;
            }

            string[] split = VatC.Text.Trim().Split(new Char[] { '.', });
            if (split.Length == 1)
            {
                if ((split[0].Length + 1) > 2 && e.KeyChar != '.')
                {
                    e.Handled = true;
                    return;
                }

            }
            else
            {
                if (split[1].Length + 1 > 2)
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Same keystroke rules as VatA_KeyPress, applied to VatD.
        /// </summary>
        private void VatD_KeyPress(object sender, KeyPressEventArgs e)
        {
            char[] Checkup = VatD.Text.ToCharArray();

            foreach (char custo in Checkup)
            {
                if (custo.ToString() == "." && e.KeyChar == '.')
                {
                    e.Handled = true;
                    return;
                }
            }

            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar) && e.KeyChar != '.')
            {
                e.Handled = true;
            }

            if (Char.IsControl(e.KeyChar))
            {
                return;
            }

            string[] split = VatD.Text.Trim().Split(new Char[] { '.', });
            if (split.Length == 1)
            {
                if ((split[0].Length + 1) > 2 && e.KeyChar != '.')
                {
                    e.Handled = true;
                    return;
                }

            }
            else
            {
                if (split[1].Length + 1 > 2)
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Runs after the constructor, so checklb is already true and every SetItemCheckState call
        /// below goes through checkedListBox1_ItemCheck. Restoring SendGGPS as "1" therefore also
        /// checks item 2, even when ValidAESCode is "0". Items are only ever set to Checked here,
        /// because a new form starts with all items unchecked.
        /// </summary>
        private void Setings_Load(object sender, EventArgs e)
        {
            MaimPathabc.Text = grsumsData.PathabcFiles;
            tbEncryptPath.Text = grsumsData.PathEncrypt;
            txtTcpPortNo.Text = grsumsData.tcpPort;
            CurentZno.Text = grsumsData.AAZnum;
            LastZno.Text = grsumsData.PreviousZ;
            DailyRecCount.Text = grsumsData.DailyRexeipt;
            SumRecCount.Text = grsumsData.TotalReceipts;
            VatA.Text = grsumsData.RateA;
            VatB.Text = grsumsData.RateB;
            VatC.Text = grsumsData.RateC;
            VatD.Text = grsumsData.RateD;
            tbURLServer.Text = grsumsData.URLServer;
            tbAESKey.Text = grsumsData.AESKey;
            try
            {
                Convert.ToInt32(grsumsData.LernType);
            }
            catch
            {
            }

            if (grsumsData.training == "1")
            {
                checkedListBox1.SetItemCheckState(0, CheckState.Checked);
            }

            if (grsumsData.SendGGPS == "1")
            {
                checkedListBox1.SetItemCheckState(1, CheckState.Checked);
            }
            if (grsumsData.ValidAESCode == "1")
            {
                checkedListBox1.SetItemCheckState(2, CheckState.Checked);
            }
        }

        private void comboBox1_KeyPress(object sender, KeyPressEventArgs e)
        {
            e.Handled = true;
        }

        private void comboBox3_KeyPress_1(object sender, KeyPressEventArgs e)
        {
            e.Handled = true;
        }

        private void comboBox6_KeyPress(object sender, KeyPressEventArgs e)
        {
            e.Handled = true;
        }

        private void comboBox3_KeyPress(object sender, KeyPressEventArgs e)
        {
            e.Handled = true;
        }

        private void comboBox2_KeyPress(object sender, KeyPressEventArgs e)
        {
            e.Handled = true;
        }

        private void comboBox5_KeyPress(object sender, KeyPressEventArgs e)
        {
            e.Handled = true;
        }

        private void comboBox4_KeyPress(object sender, KeyPressEventArgs e)
        {
            e.Handled = true;
        }

        private void comboBox8_KeyUp(object sender, KeyEventArgs e)
        {
            e.Handled = true;
        }

        private void comboBox10_KeyPress(object sender, KeyPressEventArgs e)
        {
            e.Handled = true;
        }

        private void comboBox9_KeyPress(object sender, KeyPressEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Looks up the IV for a file. The key is the part of data after its last backslash, so for
        /// "dir\\A_a.txt" the key is "A_a.txt". Each line is split on ";", and field 1 of the first
        /// line whose field 0 equals the key is returned. The result is null when there is no
        /// match, or when the file is missing or unreadable, because the exception is swallowed.
        /// </summary>
        private string search(string data, string filename)
        {
            string found = null;
            try
            {
                string[] strFlles = File.ReadAllLines(filename);
                string[] strFl;

                string check = "";

                string[] x = data.Split(new Char[] { '\\' });
                check = x[x.Length - 1];

                for (int i = 0; i < strFlles.Length; i++)
                {
                    strFl = strFlles[i].Split(new Char[] { ';' });

                    if (strFl.Length >= 2)
                    {
                        if (strFl[0] == check)
                        {
                            found = strFl[1];
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
            return found;
        }

        /// <summary>
        /// Returns "OK" without any network call when SendGGPS is "0". Otherwise it posts the file
        /// through sendDataToUrl, returns "NotConnecting" when no response arrives, and otherwise
        /// returns the response body as text. serverTime is set from the Date header and is empty
        /// if none is present.
        /// </summary>
        public string UploadFilesToRemoteUrl(string url, string file, out string serverTime)
        {
            serverTime = "";
            string result = "Ok";

            if (grsumsData.SendGGPS == "0")
            {
                return "OK";
            }

            System.Net.WebResponse webResp = sendDataToUrl(url, file);

            if (webResp == null)
            {
                result = "NotConnecting";
            }
            else
            {
                bool newLoc = false;
                for (int i = 0; i < webResp.Headers.Count; i++)
                {
                    string header = webResp.Headers.Keys[i].ToString();
                    string content = webResp.Headers[i].ToString();

                    if (header.Trim() == "Date")
                    {
                        serverTime = content;
                    }

                    // sendDataToUrl disables automatic redirects, so a Location header is followed
                    // here by posting the same file once more to that URL; a second Location is
                    // not followed.
                    if (header == "Location")
                    {
                        url = content;
                        newLoc = true;
                    }
                }

                if (newLoc)
                {
                    webResp.Close();
                    webResp = sendDataToUrl(url, file);
                }

                if (webResp != null)
                {
                    System.IO.Stream objStream = webResp.GetResponseStream();
                    System.IO.StreamReader objReader = new System.IO.StreamReader(objStream);

                    result = objReader.ReadToEnd();

                    webResp.Close();
                }
                else
                {
                    result = "NotConnecting";
                }
                webResp = null;
            }
            return result;
        }

        /// <summary>
        /// Builds the whole multipart/form-data body in memory before sending. The body holds an
        /// "IV" field with the IV that search finds for the file, an "S_TXT_FILE" part whose
        /// filename is the full path given, and the raw file bytes. A null IV is formatted as empty
        /// text. Opening the file happens before the try block, so a missing file throws to the
        /// caller, while any send or receive failure yields null.
        /// </summary>
        private System.Net.WebResponse sendDataToUrl(string url, string file)
        {
            System.Net.WebResponse webResp = null;

            string IVCode = "";
            string file_path = grsumsData.PathEncrypt + "\\IVCodes.txt";
            IVCode = search(file, file_path);

            // The boundary ends with the current tick count in hex, so each request gets its own
            // boundary string.
            string boundary = "____________________________" + System.DateTime.Now.Ticks.ToString("x");

            System.Net.HttpWebRequest httpWebRequest = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(url);
            httpWebRequest.ContentType = "multipart/form-data; boundary=" + boundary;
            httpWebRequest.Method = "POST";
            httpWebRequest.KeepAlive = true;
            httpWebRequest.AllowAutoRedirect = false;



            System.IO.Stream memStream = new System.IO.MemoryStream();
            byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

            string formdataTemplate = "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\";\r\n\r\n{1}";
            string formitem = string.Format(formdataTemplate, "IV", IVCode);
            byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
            memStream.Write(formitembytes, 0, formitembytes.Length);
            memStream.Write(boundarybytes, 0, boundarybytes.Length);


            string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n; Content-Type: application/octet-stream\r\n\r\n";
            string header = string.Format(headerTemplate, "S_TXT_FILE", file);
            byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
            memStream.Write(headerbytes, 0, headerbytes.Length);

            System.IO.FileStream fileStream = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            byte[] buffer = new byte[1024];
            int bytesRead = 0;
            while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                memStream.Write(buffer, 0, bytesRead);
            }
            memStream.Write(boundarybytes, 0, boundarybytes.Length);
            fileStream.Close();

            httpWebRequest.ContentLength = memStream.Length;
            // 2000 * 10 milliseconds gives a 20-second timeout for the request.
            httpWebRequest.Timeout = 2000 * 10;

            try
            {

                System.IO.Stream requestStream = httpWebRequest.GetRequestStream();
                memStream.Position = 0;
                byte[] tempBuffer = new byte[memStream.Length];
                memStream.Read(tempBuffer, 0, tempBuffer.Length);
                memStream.Close();

                requestStream.Write(tempBuffer, 0, tempBuffer.Length);
                requestStream.Close();

                webResp = httpWebRequest.GetResponse();


            }
            catch
            {
            }
            return webResp;
        }

        /// <summary>
        /// Calls grsumsData.enableBasParamMenu before closing and does not save anything, so edits
        /// made in the form are discarded.
        /// </summary>
        private void button5_Click(object sender, EventArgs e)
        {
            grsumsData.enableBasParamMenu();
            this.Close();
        }

        private void btCheckTraining_Click(object sender, EventArgs e)
        {
            string _a_file = "";
            string result = "";

            string startPath = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);

            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.InitialDirectory = startPath;
            openFileDialog1.Filter = "_a files (*_a.txt)|*_a.txt";
            openFileDialog1.FilterIndex = 2;
            openFileDialog1.RestoreDirectory = true;

            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    _a_file = openFileDialog1.FileName;
                    if (System.IO.File.Exists(_a_file))
                    {
                        try
                        {
                            result = grsumsData.ReturnTotals(_a_file, 2);

                        }
                        catch
                        {
                        }

                        string _b_file = (_a_file).Replace("_a.txt", "_b.txt");

                        if (!File.Exists(_b_file))
                        {
                            MessageBox.Show("Στο Dir Πρεπει να υπαρχει και το αρχειο _b.txt \r\n[ " + _b_file + " ]\r\nΓια να γινει ελεγχος Εκπαιδευσης");
                            return;
                        }

                        if (result == "")
                        {
                            MessageBox.Show("Το αρχείο δεν αναγνωρίστηκε");
                            return;
                        }
                    }
                    else
                    {
                        MessageBox.Show("Το Αρχείο δεν βρέθηκε!");
                    }
                }
                catch (Exception eroor)
                {
                    MessageBox.Show("Λάθος: Αδυναμία ανάγνωσης αρχείου. Λάθος συστήματος: " + eroor.Message);
                }
            }
        }

        /// <summary>
        /// Enforces the link between items 1 and 2. Item 0 is independent. Checking item 1 also
        /// checks item 2, and an attempt to uncheck item 2 while item 1 is checked is reverted by
        /// setting e.NewValue back to Checked. The index is compared as a string, "0", "1" or "2".
        /// </summary>
        private void checkedListBox1_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (checklb==false)
            {
                return;
            }
           
            string itemIndex = e.Index.ToString();

            if (itemIndex == "0")
            {
                return;
            }

            if (itemIndex == "1")
            {
                if (e.NewValue == CheckState.Checked)
                {
                    checkedListBox1.SetItemChecked(2, true);
                }
            }
            if (itemIndex == "2")
            {
                if (e.NewValue == CheckState.Unchecked)
                {
                    if (checkedListBox1.GetItemCheckState(1) == CheckState.Checked)
                    {
                        e.NewValue = CheckState.Checked;
                    }
                }
            }
        }

        /// <summary>
        /// Re-checks item 2 when it is selected while item 1 is checked, repeating the rule from
        /// checkedListBox1_ItemCheck for selection changes.
        /// </summary>
        private void checkedListBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            int itemIndex = checkedListBox1.SelectedIndex;

            if (itemIndex == 2)
            {
                if (checkedListBox1.GetItemCheckState(1) == CheckState.Checked)
                {
                    checkedListBox1.SetItemChecked(2, true);
                }
            }
        }

        /// <summary>
        /// Applies the same item 2 rule on a double click, since a double click toggles the
        /// selected item's check state.
        /// </summary>
        private void checkedListBox1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            int itemIndex = checkedListBox1.SelectedIndex;

            if (itemIndex == 2)
            {
                if (checkedListBox1.GetItemCheckState(1) == CheckState.Checked)
                {
                    checkedListBox1.SetItemChecked(2, true);
                }

            }
        }
    }
}
