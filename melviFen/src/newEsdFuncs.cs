/*
 * Drives a networked signing device over a TCP text protocol and turns its replies into signature
 * files, encrypted S files and uploads. Commands are ASCII strings ending in 0x03 sent by
 * sendCommandToESD, which connects on demand and blocks on three ManualResetEvents until the
 * asynchronous socket callbacks finish. It stores the reply in response and classifies its leading
 * hex error field. send_Sig_ESD passes a document and its e-line through the device and writes _a,
 * _b and _e files into a per-Z folder. Issue_Z issues a Z, writes _c and _d files, assembles and
 * AES-encrypts an _s file and posts it to configClass.urlServer; sendTmpData does the same for _e
 * files not yet sent. Shared state (last reply, counters, file names, error description) lives in
 * static fields, so calls must not overlap and results must be read right after the call that set
 * them.
 */
using cyraFen;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;


namespace melviFen
{
    public static class newEsdFuncs
    {
        /// <summary>
        /// Error state of the last operation. sendCommandToESD clears both at its start, and the
        /// classifiers and callbacks overwrite them. The file, encryption and upload paths use
        /// negative codes: -2 to -5, and -10 for server replies.
        /// </summary>
        public static int systemErrorCode;
        public static string systemErrorDesc;
        /// <summary>
        /// Result of a successful send_Sig_ESD: the full B signature line, a caret, then the QR
        /// code text.
        /// </summary>
        public static string PAHPSAndQR;
        public static string currAmount;
        /// <summary>
        /// Text of the last device reply, with fields separated by '/'. The first three fields are
        /// hex error, device and application status; later fields depend on the command. Parsers
        /// index into it right after the command that produced it, before another command replaces
        /// it.
        /// </summary>
        public static string response;
        /// <summary>
        /// File names without folder, built for the current document (A, B, E), for the last issued
        /// Z (C, D, S) and for the temporary upload file. All start with the device serial followed
        /// by a date.
        /// </summary>
        public static string strTargetA;
        public static string strTargetB;
        public static string strTargetE;
        public static string strTargetC;
        public static string strTargetD;
        public static string strTargetS;
        public static string strTargetSTmp;
        /// <summary>
        /// Date and time fields from the latest signature or Z reply, in the ddMMyy and HHmmss
        /// layout that set_timeSpan parses. The name builders reorder the date pairs to yyMMdd with
        /// Substring(4,2), (2,2), (0,2).
        /// </summary>
        public static string bDate;
        public static string bTime;
        /// <summary>
        /// bSignature comes from the document pass and eSignature from the e-line pass. cSignature
        /// and dSignature come from an R/n Z reply; createSFile also reloads dSignature from the _d
        /// file.
        /// </summary>
        public static string bSignature;
        public static string eSignature;
        public static string cSignature;
        public static string dSignature;
        /// <summary>
        /// Built by CreateBSignatureString from the same reply fields as bSignature.
        /// </summary>
        public static string fullBSignature;
        /// <summary>
        /// Full path of the S or S.tmp file written last; encryptSFile is called with it right
        /// after createSFile or createSTmp.
        /// </summary>
        public static string lastSCreatedFullPath;
        public static string lastEncrypted;
        public static string serverTime;
        /// <summary>
        /// Last Z number the server reported as received (server code 4). sendmissingZ parses it
        /// with int.Parse, so it must hold digits before that call.
        /// </summary>
        public static string lastZSent;
        /// <summary>
        /// Unsent _e files of the current Z. getEkremEfiles rebuilds the list, createSTmp writes
        /// the files out, and addSentToEkrem records them as sent.
        /// </summary>
        public static List<string> tmpEfilesToSend;
        /// <summary>
        /// Log of upload steps and server error texts; Issue_Z and sendTmpData reset it at their
        /// start.
        /// </summary>
        public static List<string> aadeComminication;
     

        /// <summary>
        /// Byte translation table filled by setIsoCodes. Until it runs every entry is zero, so
        /// getIsoBytes would drop every byte.
        /// </summary>
        public static byte[] win1253toiso = new byte[256];
        /// <summary>
        /// Shared socket to the device. Null means not connected, and sendCommandToESD then
        /// reconnects; the callbacks set it to null after a failed connect or a closed receive.
        /// </summary>
        public static Socket client = null;
        public static NetworkStream ns = null;
        public static string encryptedFile = "";

        /// <summary>
        /// The three leading hex fields of the last reply, parsed by processResponseForErrors and
        /// cast to byte, which keeps only their low eight bits.
        /// </summary>
        public static byte bErrorCode;
        public static byte bDevStatus;
        public static byte bAppStatus;
        /// <summary>
        /// Set true on entering Issue_Z and false when configClass.SendGGPS turns sending off.
        /// </summary>
        public static bool showMessage = false;
        /// <summary>
        /// Outcome written by the socket callbacks and read by sendCommandToESD after each WaitOne
        /// returns.
        /// </summary>
        public static bool lastResult;
        public static int readTimeOut;
        /// <summary>
        /// Set by getIsoBytes when it drops a byte above 31; nothing in this class resets it.
        /// </summary>
        public static bool miEpitreptoiFound = false;

        /// <summary>
        /// Returns the folder PathabcFiles\serial\Z{issuedZ}\, creating it if needed. The '###0'
        /// format prints the number without padding, so issuedZ 7 gives folder Z7.
        /// </summary>
        public static string getIssuedZTxtPath()
        {
            string zTxtPath = string.Empty;
            string currentPath;

            zTxtPath = configClass.PathabcFiles + @"\" + AppDataClass.snESD + @"\";
            currentPath = zTxtPath + @"Z" + AppDataClass.issuedZ.ToString("###0") + @"\";

            if (!Directory.Exists(currentPath))
            {
                Directory.CreateDirectory(currentPath);
            }

            return currentPath;
        }

        /// <summary>
        /// Same folder rule as getIssuedZTxtPath but for any Z number; the file writers and readers
        /// for a given Z use this layout.
        /// </summary>
        private static string getZTxtPath(int z)
        {
            string zTxtPath = string.Empty;
            string currentPath;

            zTxtPath = configClass.PathabcFiles + @"\" + AppDataClass.snESD + @"\";
            currentPath = zTxtPath + @"Z" + z.ToString("###0") + @"\";

            if (!Directory.Exists(currentPath))
            {
                Directory.CreateDirectory(currentPath);
            }

            return currentPath;
        }

        /// <summary>
        /// True when the reply's first field is 0E.
        /// </summary>
        private static bool checkForBusy(string resp)
        {
            if (resp.Split('/')[0] == "0E")
                return true;

            return false;
        }

        /// <summary>
        /// Polls with the status command '?' up to 999 times. It stops with true at the first reply
        /// that sendCommandToESD accepts and whose first field is not 0E, and with false after the
        /// limit. There is no delay between attempts, so the total wait depends only on how fast
        /// the device answers.
        /// </summary>
        private static bool waitUntilNotBusy()
        {
            bool retVal = false;
            int i = 0;
            byte[] commandStatus = getCommandBytes("?");

            while (true)
            {
                i++;

                if (i < 1000)
                {
                    if (sendCommandToESD(commandStatus))
                    {
                        if (response.Split('/')[0] != "0E")
                        {
                            retVal = true;
                            break;
                        }
                    }
                }
                else
                {
                    break;
                }
            }
            return retVal;
        }

        private static void checkForIssueZ(string resp)
        {
        }

        /// <summary>
        /// In test mode it only sets the test serial. Otherwise it succeeds when the '?' command
        /// gets an error-free reply.
        /// </summary>
        private static bool getStatus()
        {
            if (AppDataClass.testMode)
            {
                AppDataClass.snESD = "TST12345678";
                return true;
            }
            else
            {
                if (sendCommandToESD(getCommandBytes("?")))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The reply to command 'a' carries the device serial in its fourth field; the folders,
        /// file names and QR code all use this serial.
        /// </summary>
        public static bool ReadIDDevice()
        {
            if (AppDataClass.testMode)
            {
                AppDataClass.snESD = "TST12345678";
                return true;
            }
            else
            {
                bool retVal = sendCommandToESD(getCommandBytes("a"));
                if (retVal)
                {
                    AppDataClass.snESD = response.Split('/')[3];
                }

                return retVal;
            }
        }

        /// <summary>
        /// Reads the last Z record with 'R/0'. Fields 3 to 8 give the total and daily counters,
        /// date, time and the C and D signatures, and field 10 gives the issued Z number. The Z
        /// being filled is issuedZ + 1. Test mode sets fixed counters instead.
        /// </summary>
        public static bool get_Last_Z_Data()
        {
            if (!AppDataClass.testMode)
            {
                bool retVal = sendCommandToESD(getCommandBytes("R/0"));
                if (retVal)
                {
                    string[] replies = response.Split('/');
                    AppDataClass.totalCount = Int64.Parse(replies[3]);
                    AppDataClass.dailyCount = Int64.Parse(replies[4]);
                    bDate = replies[5];
                    bTime = replies[6];
                    cSignature = replies[7];
                    dSignature = replies[8];
                    AppDataClass.issuedZ = int.Parse(replies[10]);
                    AppDataClass.currentZ = AppDataClass.issuedZ + 1;
                }

                return retVal;
            }
            else
            {
                AppDataClass.snESD = "TST12345678";
                AppDataClass.issuedZ = 1;
                AppDataClass.currentZ = AppDataClass.issuedZ + 1;
                AppDataClass.dailyCount = 1;
                AppDataClass.totalCount = 1;
                return true;
            }
        }

        /// <summary>
        /// Command 't' returns the device date and time in fields 3 and 4; set_timeSpan stores
        /// their offset from the local clock.
        /// </summary>
        public static bool get_ESD_DateTime()
        {
            if (!AppDataClass.testMode)
            {
                bool success = sendCommandToESD(getCommandBytes("t"));
                if (success)
                {

                    string[] replies = response.Split('/');
                    set_timeSpan(replies[3], replies[4]);
                }

                return success;
            }
            else
            { return true; }
        }

        /// <summary>
        /// Parses date plus time as ddMMyyHHmmss and stores device time minus local time; a reply
        /// in any other layout throws FormatException. Example: a device clock 90 seconds ahead of
        /// the PC gives an ESD_TimeSpan of +90 s.
        /// </summary>
        public static void set_timeSpan(string dt, string tm)
        {
            CultureInfo provider = CultureInfo.InvariantCulture;
            DateTime dt2 = DateTime.Now;

            DateTime dt1 = DateTime.ParseExact(dt + tm, @"ddMMyyHHmmss", provider);
            AppDataClass.ESD_TimeSpan = dt1 - dt2;
        }

        /// <summary>
        /// Estimates the device's current time by adding the stored offset to the local clock,
        /// formatted yyMMddHHmm. The estimate is only as fresh as the last set_timeSpan call.
        /// </summary>
        public static string get_ESD_Time_From_Timespan()
        {
            return (DateTime.Now + AppDataClass.ESD_TimeSpan).ToString("yyMMddHHmm");
        }

        /// <summary>
        /// Runs two signing passes, each closed with '}'. The document bytes are sent after '{/0',
        /// or after '{/1' when reload is true; the e-line is sent after '{/2'. The reply to the
        /// first '}' supplies the counters, date and B signature, and fixeline writes them into the
        /// e-line before it is signed, so the order cannot change. Returns 0 on success and 1 on
        /// failure.
        /// </summary>
        public static int send_Sig_ESD(byte[] sigBytes, string eLine, bool reload)
        {
            byte[] commBytes;

            if (!AppDataClass.testMode)
            {
                if (!reload)
                {
                    commBytes = getCommandBytes("{/0");
                }
                else
                {
                    commBytes = getCommandBytes("{/1");
                }

                if (sendCommandToESD(commBytes))
                {
                    if (getBytesSignature(sigBytes))
                    {
                        commBytes = getCommandBytes("}");
                        if (sendCommandToESD(commBytes))
                        {
                            // Must run on the reply to the first '}' while response still holds
                            // it; it fills bDate, bTime and the counters that fixeline uses.
                            getSigDataAndMakeFileNames();
                            eLine = fixeline(eLine);
                            // The device signs the e-line without semicolons, while
                            // getESigAndMakeABE stores the version with them. The text is
                            // converted from UTF-8 through utf2iso before it is sent.
                            string eLineTmp = eLine.Replace(";", "");
                            byte[] eBytesIso = utf2iso(Encoding.UTF8.GetBytes(eLineTmp));

                            commBytes = getCommandBytes("{/2");

                            if (sendCommandToESD(commBytes))
                            {
                                if (getBytesSignature(eBytesIso))
                                {
                                    commBytes = getCommandBytes("}");
                                    if (sendCommandToESD(commBytes))
                                    {
                                        // A disk write failure here falls through to return 1
                                        // without sending cancel; every failing device step above
                                        // sends cancel first.
                                        if (getESigAndMakeABE(eLine, reload, sigBytes))
                                        {
                                            PAHPSAndQR = fullBSignature + "^" + getQRCode();
                                            return 0;
                                        }
                                    }
                                    else { cancel(); }
                                }
                                else { cancel(); }
                            }
                            else { cancel(); }
                        }
                        else { cancel(); }
                    }
                    else { cancel(); }
                }
                else { cancel(); }
                return 1;
            }
            else
            {
                // Test mode returns a fixed B signature and QR text without contacting the device.
                bSignature = "TESTTESTTESTTESTTESTTESTTESTTESTTESTTEST";
                PAHPSAndQR = bSignature + "^" + getQRCode();
                return 0;
            }
        }

        /// <summary>
        /// Sends '^' to abort the receipt in progress. It returns 1 in both outcomes; only a
        /// successful '^' sets general error number -1 and its message.
        /// </summary>
        private static int cancel()
        {
            byte[] commandBytes = getCommandBytes("^");
            if (sendCommandToESD(commandBytes))
            {
                AppDataClass.generalErrorNumber = "-1";
                AppDataClass.generalErrorMessaage = "Απόδειξη σε εξέλιξη. Ακύρωση τρέχουσας, επαναλάβατε την αποστολή";
                return 1;
            }
            return 1;
        }

        /// <summary>
        /// Concatenates qrCodeURL, serial, totalCount padded to 8 digits, bSignature and currAmount
        /// with no separators; for example, totalCount 123 becomes 00000123. currAmount is a
        /// string, so the 0.00 format leaves it unchanged, and callers must supply it already
        /// formatted.
        /// </summary>
        private static string getQRCode()
        {
            string retVal = "";
            retVal = AppDataClass.qrCodeURL + AppDataClass.snESD;
            retVal = retVal + String.Format("{0:00000000}", (AppDataClass.totalCount));
            retVal = retVal + bSignature;
            retVal = retVal + String.Format("{0:0.00}", currAmount);
            return retVal;
        }

        /// <summary>
        /// Takes the Win32 error code from the exception or from its inner exception; socket
        /// exceptions derive from Win32Exception. For other exceptions systemErrorCode keeps its
        /// earlier value, while the message always goes to systemErrorDesc.
        /// </summary>
        private static void setErrorVars(Exception ex)
        {
            Win32Exception win32ex = ex as Win32Exception;
            if (win32ex == null)
                win32ex = ex.InnerException as Win32Exception;

            if (win32ex != null)
                systemErrorCode = win32ex.ErrorCode;

            systemErrorDesc = ex.Message;
        }

        /// <summary>
        /// Appends the 0x03 byte that ends each command and encodes with the system default code
        /// page. For example, 'R/0' becomes the bytes of R/0 followed by 0x03.
        /// </summary>
        private static byte[] getCommandBytes(string command)
        {
            string comm = command + "\x03";

            return Encoding.Default.GetBytes(comm);
        }

        /// <summary>
        /// Reads the stream in 2048-byte blocks while more data is available, then decodes the
        /// result as ASCII and trims NUL characters from both ends.
        /// </summary>
        private static string GetResponse(NetworkStream stream)
        {
            byte[] resBuffer = new byte[2048];

            using (var ms = new MemoryStream())
            {
                do
                {
                    stream.Read(resBuffer, 0, resBuffer.Length);
                    ms.Write(resBuffer, 0, resBuffer.Length);
                }
                while (stream.DataAvailable);

                return Encoding.ASCII.GetString(ms.ToArray(), 0, (int)ms.Length).Trim('\0');
            }
        }

        /// <summary>
        /// Parses the first three hex fields; then, if the reply does not start with 00, classifies
        /// it in fixed order: fatal (0200, message includes the serial), administrator (0300),
        /// other (0400). Returns 1 for any non-00 reply, even when no class matches, and 0
        /// otherwise. A reply with fewer than three fields or a non-hex field throws before
        /// classification.
        /// </summary>
        private static int processResponseForErrors()
        {
            int retVal = 0;
            string[] result;

            result = response.Split('/');
            bErrorCode = (byte)int.Parse(result[0], System.Globalization.NumberStyles.HexNumber);
            bDevStatus = (byte)int.Parse(result[1], System.Globalization.NumberStyles.HexNumber);
            bAppStatus = (byte)int.Parse(result[2], System.Globalization.NumberStyles.HexNumber);

            if (ESDHasError(response))
            {
                if (LoockForFatal())
                {
                    AppDataClass.generalErrorNumber = "0200";
                    AppDataClass.generalErrorMessaage = "Απαιτείται επέμβαση τεχνικού:" + systemErrorDesc + "SerNo:" + AppDataClass.snESD;
                }
                else
                {
                    if (LookForAdmin(response))
                    {
                        AppDataClass.generalErrorNumber = "0300";
                        AppDataClass.generalErrorMessaage = "Απαιτείται επέμβαση διαχειριστή:" + systemErrorDesc;
                    }
                    else
                    {
                        if (CheckOtherErrors(response))
                        {
                            if (systemErrorCode == (int)cmderr.CMDERR_INPROGRESS)
                            {
                                AppDataClass.generalErrorNumber = "0400";
                                AppDataClass.generalErrorMessaage = "Η ΕΑΦΔΣΣ είναι σε διαδικασία έκδοσης απόδειξης:" + systemErrorDesc;
                            }
                            else
                            {
                                AppDataClass.generalErrorNumber = "0400";
                                AppDataClass.generalErrorMessaage = "Απαιτείται ενέργεια:" + systemErrorDesc;
                            }
                        }
                    }
                }
                retVal = 1;
            }

            return retVal;
        }

        /// <summary>
        /// Matches bErrorCode against the fatal values of err and puts the matching message in
        /// systemErrorDesc, or an empty string when nothing matches. systemErrorCode is set to -1
        /// in both cases.
        /// </summary>
        private static bool LoockForFatal()
        {
            bool retVal = false;
            string errorMessage = "";

            systemErrorCode = -1;

            switch (bErrorCode)
            {
                case (byte)err.ERR_FM_NOTFOUND:
                case (byte)err.ERR_FM_OFFLINE:
                case (byte)err.ERR_FM_FAILURE:              // FM not working
                case (byte)err.ERR_FM_MALFUNCTION:        // FM malfunction
                    retVal = true;
                    errorMessage = @"Η ΦΜ δεν λειτουργεί." + Environment.NewLine + "Επικοινωνία με την τεχνική υποστήριξη";
                    break;

                case (byte)err.ERR_MALFUNCTION:           // EAFDSS malfunction
                    retVal = true;
                    errorMessage = @"Η ΕΑΦΔΣΣ χρειάζεται συντήρηση" + Environment.NewLine + "Επικοινωνία με την τεχνική υποστήριξη";
                    break;

                case (byte)err.ERR_FULL:                      // FM full
                    retVal = true;
                    errorMessage = @"Η ΦΜ γέμισε." + Environment.NewLine + "Επικοινωνία με την τεχνική υποστήριξη";
                    break;

                case (byte)err.ERR_LOBAT:                  // internal battery low
                    retVal = true;
                    errorMessage = @"Πρόβλημα στην εσωτερική μπαταρία" + Environment.NewLine + "Επικοινωνία με την τεχνική υποστήριξη";
                    break;

                case (byte)err.ERR_RTCERROR:
                    retVal = true;
                    errorMessage = @"Εσωτερικό πρόβλημα RTC" + Environment.NewLine + "Επικοινωνία με την τεχνική υποστήριξη";
                    break;

                default: break;
            }

            systemErrorDesc = errorMessage;
            return retVal;
        }

        /// <summary>
        /// ADMIN PROBLEMS
        /// </summary>
        private static bool LookForAdmin(string replyStr)
        {
            bool retVal = false;
            int iValue = 0;
            string errStr = "";

            string[] instring = replyStr.Split('/');
            if (instring.Length < 3)
            {
                retVal = true;
            }
            else
            {
                systemErrorCode = -1;
                iValue = Convert.ToInt32(instring[0], 16);
                switch (iValue)
                {
                    case (Int32)err.ERR_KEYOPEN:
                        retVal = true;
                        errStr = @"Η ΕΑΦΔΣΣ χρησιμοποιείται από το πληκτρολόγιο." + "\r\nΑφού τελειώσει, πατήστε OK.";
                        break;

                    case (Int32)err.ERR_NEEDPAPER:
                        retVal = true;
                        errStr = @"Τέλος χαρτιού στην ΕΑΦΔΣΣ." + "\r\nΠροσθέστε χαρτί και πιέστε OK";
                        break;

                    case (Int32)err.ERR_RECEIPTOPEN:
                        retVal = true;
                        errStr = @"Ανοικτή ημέρα. Εκδόστε Ζ.." + "\r\nΕπαναλαβατε τη διαδικασία.";
                        break;

                    case (Int32)err.ERR_BUSY:
                        retVal = true;
                        errStr = @"Ανοικτή ημέρα. Εκδόστε Ζ.." + "\r\nΕπαναλαβατε τη διαδικασία.";
                        break;

                    case (Int32)err.ERR_INVALIDMODE:
                        retVal = true;
                        errStr = @"Ανοικτή ημέρα. Εκδόστε Ζ.." + "\r\nΕπαναλαβατε τη διαδικασία.";
                        break;

                    case (Int32)err.ERR_INVCAT:
                        retVal = true;
                        errStr = @"Ανοικτή ημέρα. Εκδόστε Ζ.." + "\r\nΕπαναλαβατε τη διαδικασία.";
                        break;

                    case (Int32)err.ERR_NETWORKRECCREATED:
                        retVal = true;
                        errStr = @"Η συσκευή βρίσκεται σε διαδικασία εκτύπωσης";
                        break;

                    default:
                        break;
                }
            }

            systemErrorDesc = errStr;
            return retVal;
        }

        /// <summary>
        /// Catch-all classifier that returns true for every code except ERR_SUCCESS, so
        /// processResponseForErrors assigns 0400 to anything neither fatal nor administrative.
        /// Unknown codes get a generic message; three codes get 'ERROR:' followed by the name of a
        /// cmderr value.
        /// </summary>
        private static bool CheckOtherErrors(string data)
        {
            bool retVal = false;
            string errStr = "";

            string[] instring = data.Split('/');
            if (instring.Length < 3)
            {
                retVal = true;
            }
            else
            {
                int iValue = Convert.ToInt32(instring[0], 16);
                systemErrorCode = -1;
                retVal = true;
                switch (iValue)
                {
                    case (Int32)err.ERR_SUCCESS:
                        return false;

                    case (Int32)err.ERR_CMDPARSE:
                        errStr = "ERROR:" + cmderr.CMDERR_INPROGRESS;
                        break;

                    case (Int32)err.ERR_RECEIPTSTAT:
                        errStr = "ERROR:" + cmderr.CMDERR_RCVROPEN;
                        break;

                    case (Int32)err.ERR_NOTRESET:
                        errStr = "ERROR:" + cmderr.CMDERR_NORESET;
                        break;

                    case (Int32)err.ERR_INVALIDZ:
                        retVal = true;
                        errStr = @"Ανοικτή ημέρα" + "\r\n Απαιταίται έκδοση Ζ";
                        break;

                    default:
                        errStr = @"Μη αναμενόμενη απάντηση από την ΕΑΦΔΣΣ";
                        break;
                }
            }

            systemErrorDesc = errStr;
            return retVal;
        }

        /// <summary>
        /// Success means the reply text starts with '00'; any other first two characters count as
        /// an error. A reply shorter than two characters makes Substring throw.
        /// </summary>
        private static bool ESDHasError(string esdRep)
        {
            bool retVal;

            if (esdRep.Substring(0, 2) == "00")
            {
                retVal = false;
            }
            else
            {
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Public entry for callers that build their own command bytes. Returns true only when the
        /// reply is error-free; otherwise the error number and message are left in AppDataClass.
        /// </summary>
        public static bool SetHeadrData(byte[] commandBytes)
        {
            bool retVal = sendCommandToESD(commandBytes);
            if (retVal)
            {
                if (processResponseForErrors() > 0)
                {
                    return false;
                }

                return true;
            }

            return retVal;
        }

        /// <summary>
        /// Connects if needed, then sends and receives, blocking each time on the matching event
        /// until its callback has set lastResult. Returns true only when the exchange completes and
        /// the reply starts with 00. A socket failure leaves error 0102 in AppDataClass; a device
        /// error leaves its classification. Exceptions thrown inside Connect, such as an unparsable
        /// esdIP, reach the caller.
        /// </summary>
        private static bool sendCommandToESD(byte[] commandBytes)
        {
            
            // Cleared first so the error fields describe only this command.
            systemErrorCode = 0;
            systemErrorDesc = "";
            if (client == null)
            {
                Connect();
                // Blocks until ConnectCallback runs; lastResult then holds the connect outcome.
                connectDone.WaitOne();
                if (!lastResult)
                {
                    return lastResult;
                }
            }

                Send(commandBytes);
                sendDone.WaitOne();

                if (lastResult)
                {
                    // Only the first chunk that arrives is taken as the reply; a reply split
                    // across several reads is not joined.
                    Receive();
                    receiveDone.WaitOne();

                    if (lastResult)
                    {
                        // A reply that arrived but does not start with 00 still counts as a
                        // failure.
                        if (processResponseForErrors() == 0)
                        {
                            return true;
                        }
                        return false;
                    }
                    else
                    {
                        return lastResult;
                    }
                }
                else
                {
                    return lastResult;
                }
        }

        /// <summary>
        /// Sends data to the device as commands made of '@/' plus up to 450 raw bytes, without the
        /// 0x03 terminator, and stops at the first failed chunk. Example: 1000 bytes go as 450, 450
        /// and 100; exactly 900 go as 450 and 450. Data of 450 bytes or fewer goes as one chunk,
        /// which is also appended to debugFileName1. Empty input sends just '@/'.
        /// </summary>
        private static bool getBytesSignature(byte[] signBytes)
        {
            int signBytesLenth = signBytes.Length;
            int portion = 450;
            int pointer = 0;
            byte[] tmpSignArray;
            byte[] header = System.Text.Encoding.ASCII.GetBytes("@/");

            bool retVal = false;


            if (signBytesLenth >= portion + 1)
            {
                while (pointer + portion < signBytesLenth)
                {
                    tmpSignArray = new byte[portion + 2];

                    header.CopyTo(tmpSignArray, 0);
                    Array.Copy(signBytes, pointer, tmpSignArray, 2, portion);
                    retVal = sendCommandToESD(tmpSignArray);

                    if (retVal)
                    {
                        pointer = pointer + portion;
                    }
                    else
                    {
                        return false;
                    }
                }

                signBytesLenth = signBytesLenth - pointer;

                tmpSignArray = new byte[signBytesLenth + 2];

                header.CopyTo(tmpSignArray, 0);
                Array.Copy(signBytes, pointer, tmpSignArray, 2, signBytesLenth);
                retVal = sendCommandToESD(tmpSignArray);
            }
            else
            {
                tmpSignArray = new byte[signBytesLenth + 2];

                header.CopyTo(tmpSignArray, 0);

                Array.Copy(signBytes, 0, tmpSignArray, 2, signBytesLenth);

                FileStream fs = new FileStream(AppDataClass.debugFileName1, FileMode.Append);

                for (int i = 0; i < tmpSignArray.Length; i++)
                {
                    fs.WriteByte(tmpSignArray[i]);
                }
                fs.Close();

                retVal = sendCommandToESD(tmpSignArray);
            }

            tmpSignArray = null;
            header = null;

            return retVal;
        }

        /// <summary>
        /// Reads the reply to the document '}': counters, date, time, B signature and, in field 9,
        /// a Z number that is raised to at least currentZ. Names are serial + yyMMdd + Z (4 digits)
        /// + daily count (4 digits) + suffix; for example, daily count 7 in Z 15 ends in
        /// 00150007_a.txt, and _b and _e are made by replacing _a. The clock offset is also
        /// resynced from the same fields.
        /// </summary>
        private static void getSigDataAndMakeFileNames()
        {
            string[] series = response.Split('/');

            AppDataClass.totalCount = Int64.Parse(series[3]);
            AppDataClass.dailyCount = Int64.Parse(series[4]);
            bDate = series[5];
            bTime = series[6];
            bSignature = series[7];
            int wCursor = int.Parse(series[9]);

            if (wCursor < AppDataClass.currentZ)
                wCursor = AppDataClass.currentZ;

            CreateBSignatureString();
            strTargetA = string.Format("{0}{1}{2}{3}{4:0000}{5:0000}_a.txt", AppDataClass.snESD, bDate.Substring(4, 2), bDate.Substring(2, 2), bDate.Substring(0, 2), wCursor, AppDataClass.dailyCount);
            strTargetB = strTargetA.Replace("_a", "_b");
            strTargetE = strTargetA.Replace("_a", "_e");
            set_timeSpan(series[5], series[6]);
        }

        /// <summary>
        /// Formats 'sig daily total yyMMddHHmm serial'. Example: daily 7 and total 123 give 'sig
        /// 0007 00000123 yyMMddHHmm serial'; the seconds of bTime are left out.
        /// </summary>
        private static void CreateBSignatureString()
        {
            fullBSignature = String.Format("{0} {1:0000} {2:00000000} {3}{4}{5}{6}{7} {8}",
                bSignature, AppDataClass.dailyCount, AppDataClass.totalCount,
                bDate.Substring(4, 2), bDate.Substring(2, 2), bDate.Substring(0, 2),
                bTime.Substring(0, 2), bTime.Substring(2, 2), AppDataClass.snESD);
        }

        /// <summary>
        /// Replaces the placeholder YYYYMMDDHHmm with the signature's date (four-digit year) and
        /// time. It then inserts the daily count (5 digits), total count (5 digits) and current Z
        /// (4 digits), each followed by ';'. Example: 'A;YYYYMMDDHHmm;X' with counts 3 and 120 and
        /// Z 15 gives 'A;20yyMMddHHmm;00003;00120;0015;;X'. If the placeholder is missing,
        /// Substring throws.
        /// </summary>
        private static string fixeline(string eline)
        {
            string eLinez = "";
            string diagr = "";

            int idx = eline.IndexOf("YYYYMMDDHHmm");
            diagr = eline.Substring(idx + 12);
            eLinez = eline.Substring(0, idx);
            eLinez = eLinez + "20" + bDate.Substring(4, 2) + bDate.Substring(2, 2) + bDate.Substring(0, 2);
            eLinez = eLinez + bTime.Substring(0, 2) + bTime.Substring(2, 2) + ";";
            eLinez = eLinez + AppDataClass.dailyCount.ToString("D5") + ";";
            eLinez = eLinez + AppDataClass.totalCount.ToString("D5") + ";";
            eLinez = eLinez + AppDataClass.currentZ.ToString("D4") + ";";
            eLinez = eLinez + diagr;

            return eLinez;
        }

        /// <summary>
        /// Takes the e-line signature from field 7 of the reply to the second '}' and writes three
        /// files into the current Z folder. _a holds the signed document bytes; _b holds the B
        /// signature, overwritten or, on reload, appended as a new line; _e holds the e-line plus
        /// ';' and the e signature. Any IO exception returns false with error 0101.
        /// </summary>
        private static bool getESigAndMakeABE(string eline, bool isReload, byte[] signedBytes)
        {
            eSignature = response.Split('/')[7];

            string zTxtPath = getZTxtPath(AppDataClass.currentZ);

            try
            {
                string currPathName = zTxtPath + strTargetA;
                File.WriteAllBytes(currPathName, signedBytes);

                currPathName = zTxtPath + strTargetB;
                if (!isReload)
                {
                    File.WriteAllText(currPathName, bSignature);
                }
                else
                {
                    StreamWriter sw = new StreamWriter(currPathName, true);
                    sw.WriteLine(bSignature);
                    sw.Close();
                }

                currPathName = zTxtPath + strTargetE;
                string eLinez = eline + ";" + eSignature;
                File.WriteAllText(currPathName, eLinez);
                return true;
            }
            catch (Exception ex)
            {
                setErrorVars(ex);
                AppDataClass.generalErrorNumber = "0101";
                AppDataClass.generalErrorMessaage = @"Πρόβλημα κατά την εγγραφή στον σκληρό δίσκο.";
                return false;
            }
        }

        /// <summary>
        /// Issues a Z with 'x/2///', waits until replies stop starting with 0E, then re-reads the
        /// last Z with 'R/0' so the counters and issuedZ describe the new Z. It writes the C and D
        /// files, builds and encrypts the S file and, if sending is on and a URL is set, uploads
        /// it. Server code 4 triggers sendmissingZ; other server errors or 'NotConnecting' return
        /// false with the reason in systemErrorDesc.
        /// </summary>
        public static bool Issue_Z()
        {

            showMessage = true;

            aadeComminication = new List<string>();

            if (sendCommandToESD(getCommandBytes("x/2///")))
            {
                if (waitUntilNotBusy())
                {
                    if (sendCommandToESD(getCommandBytes("R/0")))
                    {
                        string[] replies = response.Split('/');
                        AppDataClass.totalCount = Int64.Parse(replies[3]);
                        AppDataClass.dailyCount = Int64.Parse(replies[4]);
                        bDate = replies[5];
                        bTime = replies[6];
                        cSignature = replies[7];
                        dSignature = replies[8];
                        AppDataClass.issuedZ = int.Parse(replies[10]);
                        AppDataClass.currentZ = AppDataClass.issuedZ + 1;

                        if (makeCandDfiles())
                        {
                            if (createSFile(AppDataClass.issuedZ))
                            {
                                encryptedFile = encryptSFile(lastSCreatedFullPath);

                                if (encryptedFile.Trim() != "")
                                {
                                    if (encryptedFile.Trim() != "")
                                    {
                                        // SendGGPS '0' turns sending off: the files stay on disk,
                                        // showMessage is cleared and false is returned.
                                        if (configClass.SendGGPS != "0")
                                        {
                                            if (configClass.urlServer.Trim() != "")
                                            {
                                                aadeComminication.Add("Αποστολή αρχείου:" + encryptedFile + " στην ΑΑΔΕ.");

                                                string resText = UploadFilesToRemoteUrl(configClass.urlServer, encryptedFile);

                                                if (resText == "NotConnecting")
                                                {
                                                    systemErrorCode = -5;
                                                    systemErrorDesc = "Δεν υπάρχει επικοινωνία με την ΑΑΔΕ";
                                                    return false;
                                                }
                                                else
                                                {
                                                    if (resText == "OK")
                                                    {
                                                        // The config is saved after a successful upload
                                                        // because the upload may have changed
                                                        // configClass.tmpSendTime from the RepeatPostAfter
                                                        // header.
                                                        configClass.saveConfig();
                                                        return true;
                                                    }
                                                    else
                                                    {
                                                        if (processAADEError(resText))
                                                        {
                                                            return false;
                                                        }
                                                        else
                                                        {
                                                            if (sendmissingZ())
                                                            {
                                                                return true;
                                                            }
                                                            else
                                                            { return false; }
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                systemErrorCode = -5;
                                                systemErrorDesc = "Δεν έχει ορισθεί URL Server";
                                                return false;
                                            }
                                        }
                                        else
                                        {
                                            showMessage = false;
                                            return false;
                                        }
                                    }
                                    else
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                        return false;
                    }
                    return false;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Names are serial + yyMMdd + HHmm + issuedZ (4 digits); for example, issuedZ 14 ends in
        /// 0014_c.txt. Both signatures go to the issued Z folder, and an IO exception returns false
        /// with the system error fields set.
        /// </summary>
        private static bool makeCandDfiles()
        {
            strTargetC = String.Format("{0}{1}{2}{3}{4}{5}{6:0000}_c.txt", AppDataClass.snESD, bDate.Substring(4, 2), bDate.Substring(2, 2), bDate.Substring(0, 2), bTime.Substring(0, 2), bTime.Substring(2, 2), AppDataClass.issuedZ);
            strTargetD = strTargetC.Replace("_c", "_d");
            strTargetS = strTargetC.Replace("_c", "_s");

            string zTxtPath = getIssuedZTxtPath();

            try
            {
                File.WriteAllText(zTxtPath + strTargetC, cSignature);
                File.WriteAllText(zTxtPath + strTargetD, dSignature);
                return true;
            }
            catch (Exception ex)
            {
                setErrorVars(ex);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the C and D files of an earlier Z from the device's 'R/n' record. Date and time
        /// are locals here, but cSignature and dSignature are the shared fields, so afterwards they
        /// hold that Z's values. If the command fails, the empty date makes Substring throw outside
        /// the try block; createSFile's catch turns that into false.
        /// </summary>
        private static bool makeCandDfilesForZ(int wClosureNo)
        {
            string bDate = "";
            string bTime = "";

            string cmdStr = String.Format("R/{0}", wClosureNo);
       
            string strTargetC = "";
            string strTargetD = "";
            string strTargetS = "";
            if (sendCommandToESD(getCommandBytes(cmdStr)))
            {
                string[] series = response.Split('/');
                bDate = series[5];
                bTime = series[6];
                cSignature = series[7];
                dSignature = series[8];
            }

            strTargetC = String.Format("{0}{1}{2}{3}{4}{5}{6:0000}_c.txt", AppDataClass.snESD, bDate.Substring(4, 2), bDate.Substring(2, 2), bDate.Substring(0, 2), bTime.Substring(0, 2), bTime.Substring(2, 2), wClosureNo);
            strTargetD = strTargetC.Replace("_c", "_d");
            strTargetS = strTargetC.Replace("_c", "_s");

            string zTxtPath = getZTxtPath(wClosureNo);

            try
            {
                File.WriteAllText(zTxtPath + strTargetC, cSignature);
                File.WriteAllText(zTxtPath + strTargetD, dSignature);
                return true;
            }
            catch (Exception ex)
            {
                setErrorVars(ex);
                return false;
            }
        }

        /// <summary>
        /// Builds the S file of Z zNumber from its folder: each _e file followed by a newline, then
        /// the first line of the _d file. A missing _d file is first recreated from the device. If
        /// it is still missing, files[0] throws and the method returns false.
        /// </summary>
        private static bool createSFile(int zNumber)
        {
            string sFileName = "";
            
            try
            {
                string zTxtPath = getZTxtPath(zNumber);
                string[] files = System.IO.Directory.GetFiles(zTxtPath, "*_d.txt");

                if (files.Count() == 0)
                {
                    makeCandDfilesForZ(zNumber);
                    files = System.IO.Directory.GetFiles(zTxtPath, "*_d.txt");
                }
                string dFileName = files[0];
                StreamReader sr = new StreamReader(dFileName);
                dSignature = sr.ReadLine();
                sr.Close();
                files = System.IO.Directory.GetFiles(zTxtPath, "*_e.txt");
                byte[] buffer;
                string[] sFiles = System.IO.Directory.GetFiles(zTxtPath, "*_s.txt");

                if (sFiles.Length != 0)
                {
                    // Drops the last 10 characters, which are the 4-digit Z number and '_s.txt',
                    // and writes zNumber back in their place, keeping the serial and date of the
                    // existing name.
                    sFileName = sFiles[0].Substring(0, sFiles[0].Length - 10) + zNumber.ToString("0000") + "_s.txt";
                }
                else
                {
                    sFileName = dFileName.Replace("_d.txt", "_s.txt");
                }

                // Recorded before writing so that encryptSFile can pick up the path.
                lastSCreatedFullPath = sFileName;
                FileStream outFile = new FileStream(sFileName, FileMode.Create, FileAccess.Write);

                foreach (string fpath in files)
                {
                    buffer = File.ReadAllBytes(fpath);
                    outFile.Write(buffer, 0, buffer.Length);
                    buffer = Encoding.ASCII.GetBytes(Environment.NewLine);
                    outFile.Write(buffer, 0, buffer.Length);
                }

                buffer = Encoding.ASCII.GetBytes(dSignature);
                outFile.Write(buffer, 0, buffer.Length);
                outFile.Close();

                return true;
            }
            catch (Exception ex)
            {
                setErrorVars(ex);
                return false;
            }
        }

        /// <summary>
        /// Uploads each Z after lastZSent and before currentZ, one S file per Z; for example,
        /// lastZSent '7' with currentZ 11 sends Z 8, 9 and 10. It stops at the first build failure
        /// or non-OK reply, while an encryption failure skips that Z without stopping. Returns true
        /// only when the last upload answered OK. With nothing to send, retSt stays empty, goes to
        /// processAADEError and gives false.
        /// </summary>
        private static bool sendmissingZ()
        {
            bool retVal = false;

            // int.Parse throws when lastZSent is null or not a number, so server code 4 must have
            // set it first.
            int lastZ = int.Parse(lastZSent);
            string retSt = "";
            for (int x = lastZ+1; x < AppDataClass.currentZ; x++)
            {
                
                if (createSFile(x))
                {
                    encryptedFile = encryptSFile(lastSCreatedFullPath);

                    if (encryptedFile.Trim() != "")
                    {
                        aadeComminication.Add("Αποστολή αρχείου:" + encryptedFile + " στην ΑΑΔΕ.");
                        retSt = UploadFilesToRemoteUrl(configClass.urlServer, encryptedFile);
                        if (retSt != "OK")
                        {
                            processAADEError(retSt);
                            break;
                        }
                    }
                }
                else
                {
                    systemErrorCode = -2;
                    systemErrorDesc = "Δεν δημιουργήθηκε το αρχεία _s.txt";
                    break;
                }
            }



         
            // 'NotConnecting' sets code -5; any other non-OK reply is interpreted again by
            // processAADEError.
            if (retSt == "NotConnecting")
            {
                systemErrorCode = -5;
                systemErrorDesc = "Δεν υπάρχει επικοινωνία με την ΑΑΔΕ";
            }
            else
            {
                if (retSt != "OK")
                {
                    processAADEError(retSt);
                }
                else
                {
                    retVal = true;
                }
            }
           
           
            return retVal;
        }

        /// <summary>
        /// Uploads the current Z's _e files not yet sent, as an _s.tmp file. The steps mirror
        /// Issue_Z: encrypt and post; on server code 4, send the missing Z numbers, then rebuild
        /// and post the tmp file once more. On OK the posted paths are added to the sent list so
        /// the next call skips them. The config is saved after each reply that reached the server,
        /// to keep tmpSendTime.
        /// </summary>
        public static bool sendTmpData()
        {
            string retSt = "";

            aadeComminication = new List<string>();

            // Must run first, because createSTmp and addSentToEkrem both use the list it builds.
            getEkremEfiles();
            if (createSTmp())
            {
                if (configClass.SendGGPS != "0")
                {
                    if (configClass.urlServer.Trim() != "")
                    {
                        encryptedFile = encryptSFile(lastSCreatedFullPath);
                        if (encryptedFile.Trim() != "")
                        {
                            aadeComminication.Add("Αποστολή αρχείου:" + encryptedFile + " στην ΑΑΔΕ.");

                            retSt = UploadFilesToRemoteUrl(configClass.urlServer, encryptedFile);
                            if (retSt == "NotConnecting")
                            {
                                systemErrorCode = -5;
                                systemErrorDesc = "Δεν υπάρχει επικοινωνία με την ΑΑΔΕ";
                                return false;
                            }
                            else
                            {
                                configClass.saveConfig();
                                if (retSt == "OK")
                                {
                                    addSentToEkrem();
                                    return true;
                                }
                                else
                                {
                                    if (processAADEError(retSt))
                                    {
                                        return false;
                                    }
                                    else
                                    {
                                        if (sendmissingZ())
                                        {
                                            // After the missing Z files are accepted, the tmp file
                                            // is rebuilt with a new time-based name and hash and
                                            // posted again.
                                            if (createSTmp())
                                            {
                                                encryptedFile = encryptSFile(lastSCreatedFullPath);
                                                if (encryptedFile.Trim() == "")
                                                {
                                                    return false;
                                                }
                                                aadeComminication.Add("Αποστολή αρχείου:" + encryptedFile + " στην ΑΑΔΕ.");
                                                retSt = UploadFilesToRemoteUrl(configClass.urlServer, encryptedFile);
                                                configClass.saveConfig();
                                                if (retSt == "OK")
                                                {
                                                    addSentToEkrem();
                                                    return true;
                                                }
                                                else
                                                {
                                                    processAADEError(retSt);
                                                    return false;
                                                }

                                            }
                                            else
                                            {
                                                return false;
                                            }
                                        }
                                        else
                                        { return false; }
                                    }
                                }
                            }
                        }
                        else { return false; }
                    }
                    else
                    {
                        systemErrorCode = -5;
                        systemErrorDesc = "Δεν έχει ορισθεί URL Server";
                        return false;
                    }
                }
                else
                {
                    showMessage = false;
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Names the file from the device time estimate: serial + yyMMddHHmm + current Z (4 digits)
        /// + _s.tmp. It writes each unsent _e file with a newline, collects the text after each
        /// file's last ';', and appends the issued Z's D signature to that list. The file ends with
        /// the uppercase hex SHA-1 of those pieces decoded from hex. Any exception, including a
        /// missing _d file, returns false.
        /// </summary>
        private static bool createSTmp()
        {
            string zTxtPath = getZTxtPath(AppDataClass.currentZ);
            byte[] buffer;
            string fullSig = "";

            try
            {
                string esdtimespan = get_ESD_Time_From_Timespan();
                string dateTimePart = esdtimespan.Substring(0, 6);
           
                string timePart = esdtimespan.Substring(6);

                strTargetSTmp = string.Format("{0}{1}{2}{3}{4}{5}{6:0000}_s.tmp", AppDataClass.snESD, dateTimePart.Substring(0, 2), dateTimePart.Substring(2, 2), dateTimePart.Substring(4, 2), timePart.Substring(0, 2), timePart.Substring(2, 2), AppDataClass.currentZ);

                StringBuilder pahpsBuilder = new StringBuilder();

                // The assignment inside the constructor call sets lastSCreatedFullPath for
                // encryptSFile.
                FileStream outFile = new FileStream(lastSCreatedFullPath = zTxtPath + strTargetSTmp, FileMode.Create, FileAccess.Write);

                if (tmpEfilesToSend.Count > 0)
                {
                    foreach (string fpath in tmpEfilesToSend)
                    {
                        buffer = File.ReadAllBytes(fpath);
                        outFile.Write(buffer, 0, buffer.Length);
                        pahpsBuilder.Append(getPahpsFromByteArray(buffer));
                        buffer = Encoding.ASCII.GetBytes(Environment.NewLine);
                        outFile.Write(buffer, 0, buffer.Length);
                    }
                }
                // The D signature of the issued Z, not of the current one, closes the hashed list.
                pahpsBuilder.Append(getIssuedZDFromFile());
                fullSig = Sha1_Hash(pahpsBuilder.ToString());

                buffer = Encoding.ASCII.GetBytes(fullSig);
                outFile.Write(buffer, 0, buffer.Length);
                outFile.Close();
                pahpsBuilder = null;

                return true;
            }
            catch (Exception ex)
            {
                setErrorVars(ex);
                return false;
            }
        }

        /// <summary>
        /// Hex-decodes the input, hashes the bytes with SHA-1 and returns 40 uppercase hex
        /// characters; input that is not even-length hex throws.
        /// </summary>
        private static string Sha1_Hash(string input)
        {
            using (SHA1Managed sha1 = new SHA1Managed())
            {
                var hash = sha1.ComputeHash(StringToByteArray(input));
                var sb = new StringBuilder(hash.Length * 2);

                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("X2"));
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Reads each pair of characters at an even offset as one hex byte; for example, 'A0FF'
        /// gives 0xA0, 0xFF. An odd length fails on the last Substring, and non-hex characters make
        /// Convert.ToByte throw.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        /// <summary>
        /// Finds the last ';', scanning down to index 1, and returns the bytes after it as ASCII,
        /// placed in a 40-byte buffer. A shorter tail leaves trailing NUL characters, a longer tail
        /// throws IndexOutOfRangeException, and without a ';' the copy starts at index 1.
        /// </summary>
        private static string getPahpsFromByteArray(byte[] bArray)
        {
            byte[] semiColon = Encoding.ASCII.GetBytes(";");
            int idxOfColons = 0;

            for (int i = bArray.Length - 1; i > 0; i--)
            {
                if (bArray[i] == semiColon[0])
                {
                    idxOfColons = i;
                    break;
                }
            }

            byte[] pahpsBytes = new byte[40];
            int pIdx = 0;

            for (int i = idxOfColons + 1; i < bArray.Length; i++)
            {
                pahpsBytes[pIdx] = bArray[i];
                pIdx++;
            }

            string pAhpS = Encoding.ASCII.GetString(pahpsBytes);

            return pAhpS;
        }

        /// <summary>
        /// Reads the first line of the first _d file in the issued Z folder. It does not create the
        /// folder, so a missing folder or file throws.
        /// </summary>
        private static string getIssuedZDFromFile()
        {
            string zTxtPath = configClass.PathabcFiles + @"\" + AppDataClass.snESD + @"\Z" + AppDataClass.issuedZ.ToString("###0") + @"\";
            string[] dFiles = System.IO.Directory.GetFiles(zTxtPath, "*_d.txt");
            string dFileSig = "";
            StreamReader sr = new StreamReader(dFiles[0]);
            dFileSig = sr.ReadLine();
            sr.Close();
            return dFileSig;
        }

        /// <summary>
        /// Lists the current Z's _e files whose full path is not already in the sent list file,
        /// comparing trimmed, lower-cased paths. The list is rebuilt on each call; exceptions are
        /// swallowed, keeping whatever had been collected.
        /// </summary>
        private static void getEkremEfiles()
        {
            string zTxtPath = configClass.PathabcFiles + @"\" + AppDataClass.snESD + @"\Z" + AppDataClass.currentZ.ToString("###0") + @"\";
            string sentFile = zTxtPath + AppDataClass.eFilesSentFileName;

            tmpEfilesToSend = new List<string>();

            try
            {
                List<string> alradySent;


                if (File.Exists(sentFile))
                {
                    alradySent = new List<string>(File.ReadAllLines(sentFile));
                }
                else
                {
                    alradySent = new List<string>();
                }

                foreach (string efileFullN in System.IO.Directory.GetFiles(zTxtPath, "*_e.txt"))
                {
                    bool isInList = false;

                    foreach (string fname in alradySent)
                    {
                        if (efileFullN.ToLower().Trim() == fname.ToLower().Trim())
                        {
                            isInList = true;
                            break;
                        }
                    }

                    if (!isInList)
                    {
                        tmpEfilesToSend.Add(efileFullN);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends each path in tmpEfilesToSend as one line of the sent list, the format
        /// getEkremEfiles reads back.
        /// </summary>
        private static void addSentToEkrem()
        {
            string zTxtPath = configClass.PathabcFiles + @"\" + AppDataClass.snESD + @"\Z" + AppDataClass.currentZ.ToString("###0") + @"\";
            string sentFile = zTxtPath + AppDataClass.eFilesSentFileName;
            StreamWriter sw;

            if (File.Exists(sentFile))
            {
                sw = new StreamWriter(sentFile, true);
            }
            else
            {
                sw = new StreamWriter(sentFile);
            }

            foreach (string usedFiles in tmpEfilesToSend)
            {
                sw.WriteLine(usedFiles);
            }
            sw.Close();

        }

        /// <summary>
        /// Stops with code -3 when ValidAESCode is '0'. Otherwise it writes the encrypted copy
        /// under PathEncrypt with the same file name and returns its path; an encryption failure
        /// gives code -4. Both failures return the initial empty string, which callers test with
        /// Trim().
        /// </summary>
        private static string encryptSFile(string sFilename)
        {
            string retVal = "";
            if (configClass.ValidAESCode == "0")
            {
                systemErrorCode = -3;
                systemErrorDesc = "O Κωδικός AES δεν είναι έγκυρος";
                return retVal;
            }

            int idx = sFilename.LastIndexOf('\\');
            // The substring starts at the last backslash and keeps it, so PathEncrypt is joined
            // without adding a separator.
            string fileName = sFilename.Substring(idx);

            string encryptedFile = configClass.PathEncrypt + fileName;
            if (EncryptFile_A(sFilename, encryptedFile))
            {
                return encryptedFile;
            }
            else
            {
                systemErrorCode = -4;
                systemErrorDesc = "Δεν έγινε κρυπτογράφηση του αρχείου";
                return retVal;
            }
        }

        /// <summary>
        /// Encrypts with AES in CBC mode, 128-bit blocks and zero padding, using the hex key AESKey
        /// and a hex IV. The IV is first looked up by file name in PathEncrypt\IVCodes.txt, so a
        /// file encrypted again under the same name reuses it. Otherwise a random IV is made and
        /// recorded after encryption. Zero padding rounds the output up to a multiple of 16 bytes;
        /// for example, 100 bytes become 112. Any exception returns false.
        /// </summary>
        private static bool EncryptFile_A(string inputFile, string outputFile)
        {
            bool isNew = false;
            string IVCode;
            string fileName = configClass.PathEncrypt + @"\IVCodes.txt";
            IVCode = search(inputFile, fileName);

            if (IVCode == null)
            {
                IVCode = RadomIV();
                isNew = true;
            }


            // Brings the IV to 32 characters: longer values are cut, shorter ones get the digits
            // 1, 2, 3 and so on appended; for example, a 30-character IV gains '12'.
            if ((IVCode.Length < 32) || (IVCode.Length > 32))
            {
                if (IVCode.Length > 32)
                {
                    IVCode = IVCode.Substring(0, 32);
                }
                if (IVCode.Length < 32)
                {
                    int numchars = 32 - IVCode.Length;
                    for (int x = 0; x < numchars; x++)
                    {
                        IVCode = IVCode + (x + 1).ToString();
                    }
                }
            }

            // After that, a value that is still not 32 hex characters is replaced by the fixed IV
            // below.
            if (!OnlyHexInString(IVCode, 32))
            {
                IVCode = "F58C4C04D6E5F1BA779EABFB5F7BFBD6";
            }
            if ((IVCode.Length < 32) || (IVCode.Length > 32))
            {
                IVCode = "F58C4C04D6E5F1BA779EABFB5F7BFBD6";
            }
            
            byte[] mykey = ToByteArray(configClass.AESKey);

            byte[] mywiv = ToByteArray(IVCode);

            try
            {
                AesManaged aes = new AesManaged();

                aes.Key = mykey;
                aes.IV = mywiv;

                aes.Mode = CipherMode.CBC;
                aes.KeySize = 256;
                aes.BlockSize = 128;
                aes.Padding = PaddingMode.Zeros;

                // The encryptor is built from mykey and mywiv passed in directly.
                ICryptoTransform cryto = aes.CreateEncryptor(mykey, mywiv);

                FileStream inFile = new FileStream(inputFile, FileMode.Open, FileAccess.Read);
                byte[] inByte = new byte[inFile.Length];
                inFile.Read(inByte, 0, (int)inFile.Length);
                FileStream outFile = new FileStream(outputFile, FileMode.Create, FileAccess.Write);
                CryptoStream encStream = new CryptoStream(outFile, cryto, CryptoStreamMode.Write);
                encStream.Write(inByte, 0, (int)inFile.Length);
                encStream.FlushFinalBlock();
                aes.Clear();
                encStream.Close();
                inFile.Close();
                outFile.Close();

                // Rebuilds the output folder from the path parts to find its IVCodes.txt; each
                // record is a 'filename;IV' line, the layout that search reads.
                string[] dirs = outputFile.Split('\\');
                string outdir = "";
                for (int i = 0; i < dirs.Length - 1; i++)
                {
                    outdir = outdir + dirs[i] + "\\";
                }
                outdir = outdir + "IVCodes.txt";
                if (!File.Exists(outdir))
                {
                    FileStream ff = File.Create(outdir);
                    ff.Close();
                }


                if (isNew)
                {
                    using (StreamWriter sw = File.AppendText(outdir))
                    {
                        // Only a newly generated IV is recorded; a reused one is already in the
                        // file.
                        string newData = dirs[dirs.Length - 1] + ";" + (IVCode);
                        sw.WriteLine(newData);
                        sw.Close();
                    }
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the IV from the first 'name;IV' line whose name equals the last path part of
        /// data. Returns null when no line matches or the file cannot be read.
        /// </summary>
        private static string search(string data, string filename)
        {
            string retIV = null;
            try
            {
                
                string[] allLines = File.ReadAllLines(filename);
                string[] sLine;
                string fname = "";
                string[] names = data.Split('\\');
                fname = names[names.Length - 1];
                for (int l = 0; l < allLines.Length; l++)
                {
                    sLine = allLines[l].Split(';');
                    if (sLine.Length >= 2)
                    {
                        if (sLine[0] == fname)
                        {
                            retIV = sLine[1];
                            break;
                        }
                    }
                }
            }
            catch { }
            return retIV;
        }

        /// <summary>
        /// Makes 16 random bytes and writes them as 32 uppercase hex characters. A zero byte is
        /// replaced by 132 (hex 84), so no byte of the result is written as '00'.
        /// </summary>
        private static string RadomIV()
        {
            string retVal = "";
            byte[] randomBytes = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
            }
            int sValue;
            for (int x = 0; x < 16; x++)
            {
                sValue = randomBytes[x];

                if (sValue == 0)
                {
                    sValue = 132;
                }

                retVal += sValue.ToString("X2");
            }

            return retVal;
        }

        /// <summary>
        /// True when the trimmed text has exactly len characters and the whole string is hex
        /// digits; the regex anchors make any other character fail the match.
        /// </summary>
        private static bool OnlyHexInString(string test, int len)
        {
            if ((test.Trim().Length < len) || (test.Trim().Length > len))
            {
                return false;
            }

            return System.Text.RegularExpressions.Regex.IsMatch(test, @"\A\b[0-9a-fA-F]+\b\Z");
        }

        /// <summary>
        /// Decodes hex in the same way as StringToByteArray: a 64-character key gives 32 bytes and
        /// a 32-character IV gives 16.
        /// </summary>
        private static byte[] ToByteArray(string HexString)
        {
            int NumberChars = HexString.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(HexString.Substring(i, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// Posts the encrypted file and returns the response body, or 'NotConnecting' when no
        /// response is obtained. The headers are scanned first. Date goes to serverTime, and
        /// Location causes one repost to that URL. RepeatPostAfter sets configClass.tmpSendTime to
        /// '0', or to now plus the value plus one minute as yyMMddHHmm; for example, '5' gives six
        /// minutes from now.
        /// </summary>
        private static string UploadFilesToRemoteUrl(string url, string file)
        {
            serverTime = "";
            string resString = @"Ok";

            // Redirects are handled here because sendDataToUrl turns automatic redirects off.
            WebResponse response1 = sendDataToUrl(url, file);

            if (response1 == null)
            {
                resString = "NotConnecting";
            }
            else
            {
                bool locationFound = false;

                for (int i = 0; i < response1.Headers.Count; i++)
                {
                    string key = response1.Headers.Keys[i].ToString();
                    string pval = response1.Headers[i].ToString();

                    if (key.Trim() == "Date")
                    {
                        serverTime = pval;
                    }

                    if (key == "Location")
                    {
                        url = pval;
                        locationFound = true;
                    }

                    if (key == "RepeatPostAfter")
                    {
                        if (pval == "0")
                        {
                            configClass.tmpSendTime = "0";
                        }
                        else
                        {
                            // double.Parse throws on a non-numeric header value, and nothing in
                            // this method catches it.
                            double dDiff = double.Parse(pval) + 1;

                            System.DateTime dt = System.DateTime.Now;

                            dt = dt.AddMinutes(dDiff);

                            configClass.tmpSendTime = dt.ToString("yyMMddHHmm");
                        }
                    }
                }

                // The repost sends the same file again; the headers of the second response are not
                // scanned.
                if (locationFound)
                {
                    response1.Close();
                    response1 = sendDataToUrl(url, file);
                }

                if (response1 != null)
                {
                    StreamReader respString = new StreamReader(response1.GetResponseStream());
                    resString = respString.ReadToEnd();
                    response1.Close();
                }
                else
                {
                    resString = "NotConnecting";
                }

                response1 = null;
            }
            return resString;
        }

        /// <summary>
        /// Builds a multipart/form-data body in memory. It holds an 'IV' field with the IV recorded
        /// for this file name, then a boundary, then the S_TXT_FILE part whose filename is the full
        /// path, then the file bytes and a closing boundary. The request times out after 20
        /// seconds. Any exception yields null, including the WebException that GetResponse raises
        /// for HTTP error statuses.
        /// </summary>
        private static WebResponse sendDataToUrl(string url, string file)
        {
            WebResponse result = null;
            string IVCode = "";

            string fileName = configClass.PathEncrypt + @"\IVCodes.txt";
            IVCode = search(file, fileName);

            string boundary = "____________________________" + DateTime.Now.Ticks.ToString("x");

            var webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.ContentType = "multipart/form-data; boundary=" + boundary;
            webRequest.Method = "POST";
            webRequest.KeepAlive = true;
            webRequest.AllowAutoRedirect = false;


            Stream memStream = new System.IO.MemoryStream();

            var boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");


            string formdataTemplate = "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\";\r\n\r\n{1}";
            string headerTemplate3 = string.Format(formdataTemplate, "IV", IVCode);

            byte[] headerbytes3 = System.Text.Encoding.UTF8.GetBytes(headerTemplate3);
            memStream.Write(headerbytes3, 0, headerbytes3.Length);
            memStream.Write(boundarybytes, 0, boundarybytes.Length);


            var headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n" +
            "; Content-Type: application/octet-stream\r\n\r\n";
            string headerN = string.Format(headerTemplate, "S_TXT_FILE", file);

            byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(headerN);


            memStream.Write(headerbytes, 0, headerbytes.Length);
            FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);
            var buffer = new byte[1024];

            int value;

            while ((value = fs.Read(buffer, 0, buffer.Length)) > 0)
            {
                memStream.Write(buffer, 0, value);
            }

            memStream.Write(boundarybytes, 0, boundarybytes.Length);
            fs.Close();
            webRequest.ContentLength = memStream.Length;

            webRequest.Timeout = 20000;

            try
            {
                Stream requestStream = webRequest.GetRequestStream();
                memStream.Position = 0;
                byte[] tempBuffer = new byte[memStream.Length];

                memStream.Read(tempBuffer, 0, tempBuffer.Length);
                memStream.Close();

                requestStream.Write(tempBuffer, 0, tempBuffer.Length);
                requestStream.Close();

                result = webRequest.GetResponse();
            }
            catch
            {
            }


            return result;
        }

        /// <summary>
        /// Reads the number in the second ';' field of the server reply. For example, 'X;4;12' sets
        /// lastZSent to '12' and returns false, which tells callers to run sendmissingZ. Codes 1 to
        /// 3 and 5 to 7 set code -10 and return true; codes 3 and 4 also need a third field. An
        /// unparsable or unknown number keeps the previous description and returns true, and the
        /// description is logged in each case.
        /// </summary>
        private static bool processAADEError(string errorStr)
        {
            bool rvVal = true;
            string[] serror = errorStr.Split(';');
            int errorNo;
            int.TryParse(serror.Length > 1 ? serror[1] : "", out errorNo);
            switch (errorNo)
            {

                case 1:
                    systemErrorCode = -10;
                    systemErrorDesc = "Το Ονομα αρχειου [ " + encryptedFile + " ] " + "\r\nΔεν ειναι Σωστό για τον Server της ΑΑΔΕ";
                    rvVal = true;
                    break;

                case 2:
                    systemErrorCode = -10;
                    systemErrorDesc = "Ο Σειριακός Αριθμος της ΕΑΦΔΣΣ [ " + AppDataClass.snESD + " ] Δεν ειναι καταχωρημένος στην ΑΑΔΕ";
                    rvVal = true;
                    break;

                case 3:
                    systemErrorCode = -10;
                    systemErrorDesc = "Το Z No[" + serror[2] + "] Υπαρχει στο Server του ΑΑΔΕ";
                    rvVal = true;
                    break;

                case 4:
                    systemErrorCode = -10;
                    systemErrorDesc = "Το τελευταίο Z που έχει υποβληθεί έχει νούμερο[" + serror[2] + "]";
                    lastZSent = serror[2];
                    rvVal = false;
                    break;

                case 5:
                    systemErrorCode = -10;
                    systemErrorDesc = "Πιθανό λάθος, στην κωδικοποίηση/κρυπτογράφηση";
                    rvVal = true;
                    break;

                case 6:
                    systemErrorCode = -10;
                    systemErrorDesc = "Δεν συμφωνούν οι υπογραφές με το d.txt ή d.tmp";
                    rvVal = true;
                    break;

                case 7:
                    systemErrorCode = -10;
                    systemErrorDesc = "Πολύ γρήγορη αποστολή δεδομένων, επαναλάβατε";
                    rvVal = true;
                    break;
            }

            aadeComminication.Add(systemErrorDesc);
            return rvVal;
        }

        /// <summary>
        /// Fills the translation table; a zero entry marks a byte that getIsoBytes drops. Below 32,
        /// all bytes map to zero except 9, 10, 12, 13 and 26, which keep their value. Bytes 32 to
        /// 126 map to themselves. In the upper half most bytes keep their value, and a few are
        /// remapped or zeroed.
        /// </summary>
        public static void setIsoCodes()
        {
            for (int z = 0; z < 9; z++) { win1253toiso[z] = 0; }
            win1253toiso[9] = 9;
            win1253toiso[10] = 10;
            win1253toiso[11] = 0;
            win1253toiso[12] = 12;
            win1253toiso[13] = 13;
            for (int z = 14; z < 26; z++) { win1253toiso[z] = 0; }
            win1253toiso[26] = 26;
            for (int z = 27; z < 32; z++) { win1253toiso[z] = 0; }
            for (int z = 32; z < 127; z++) { win1253toiso[z] = (byte)z; }
            win1253toiso[127] = 0;
            win1253toiso[128] = 164;
            for (int z = 129; z < 139; z++) { win1253toiso[z] = 0; }
            win1253toiso[140] = 60;
            for (int z = 141; z < 150; z++) { win1253toiso[z] = 0; }
            win1253toiso[150] = 45;
            win1253toiso[151] = 45;
            for (int z = 152; z < 155; z++) { win1253toiso[z] = 0; }
            win1253toiso[155] = 47;
            for (int z = 156; z < 161; z++) { win1253toiso[z] = 0; }
            win1253toiso[161] = 181;
            win1253toiso[162] = 182;
            for (int z = 163; z < 173; z++) { win1253toiso[z] = (byte)z; }
            win1253toiso[173] = 0;
            for (int z = 174; z < 210; z++) { win1253toiso[z] = (byte)z; }
            win1253toiso[210] = 0;
            for (int z = 211; z < 255; z++) { win1253toiso[z] = (byte)z; }
            win1253toiso[255] = 0;
        }

        /// <summary>
        /// Maps each byte through the table and drops those whose entry is zero, so the output can
        /// be shorter than the input. A dropped byte above 31 sets miEpitreptoiFound. Example: 0x41
        /// is kept, 0x05 is dropped silently, and 0x7F is dropped with the flag set.
        /// </summary>
        public static byte[] getIsoBytes(byte[] w1253)
        {
            int k = 0;
            byte[] retVal = new byte[w1253.Length];
            for (int t = 0; t < w1253.Length; t++)
            {
                if (win1253toiso[w1253[t]] != 0)
                {
                    retVal[k] = win1253toiso[w1253[t]];
                    k++;
                }
                else
                {
                    if (w1253[t] > 31)
                    {
                        miEpitreptoiFound = true;
                    }
                }
            }
            byte[] isoBytes = new byte[k];
            Array.Copy(retVal, isoBytes, k);
            return isoBytes;
        }

        /// <summary>
        /// Converts UTF-8 bytes to the windows-1253 code page, then filters them through the table;
        /// setIsoCodes must have run first.
        /// </summary>
        public static byte[] utf2iso(byte[] utf8Bytes)
        {
            return getIsoBytes(Encoding.Convert(Encoding.UTF8,
                                  Encoding.GetEncoding("windows-1253"), utf8Bytes));
        }


        /// <summary>
        /// Each event is Reset before its asynchronous call begins and Set by its callback on
        /// success or failure, while the caller blocks on it with WaitOne. Being static, they allow
        /// only one exchange at a time.
        /// </summary>
        private static ManualResetEvent connectDone = new ManualResetEvent(false);
        private static ManualResetEvent sendDone = new ManualResetEvent(false);
        private static ManualResetEvent receiveDone = new ManualResetEvent(false);

        /// <summary>
        /// Starts an asynchronous connect to configClass.esdIP on port 80 and returns at once;
        /// sendCommandToESD then waits on connectDone.
        /// </summary>
        public static void Connect()
        {


            IPEndPoint remoteEP = new IPEndPoint(IPAddress.Parse(configClass.esdIP), 80);

            client = new Socket(SocketType.Stream, ProtocolType.Tcp);

            connectDone.Reset();
            client.BeginConnect(remoteEP, ConnectCallback, client);

        }

        /// <summary>
        /// On failure the socket is closed and client set to null, so the next command tries to
        /// connect again, and error 0102 is recorded. The event is set in both outcomes so the
        /// waiting caller is released.
        /// </summary>
        private static void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                client = (Socket)ar.AsyncState;

                client.EndConnect(ar);

                lastResult = true;
                connectDone.Set();
            }
            catch ( Exception ex)
            {
                client.Close();
                client = null;
                setErrorVars(ex);
                AppDataClass.generalErrorNumber = "0102";
                AppDataClass.generalErrorMessaage = @"Δεν υπάρχει σύνδεση με την ΕΑΦΔΣΣ";
                lastResult = false;
                connectDone.Set();
            }
            
            
            
        }

        /// <summary>
        /// Errors thrown while starting the send get the same 0102 result here as errors reported
        /// later in SendCallback.
        /// </summary>
        private static void Send(byte[] commandData)
        {

            try
            {
                sendDone.Reset();
                client.BeginSend(commandData, 0, commandData.Length, 0,                SendCallback, client);
            }
            catch (Exception ex)
            {
                setErrorVars(ex);
                AppDataClass.generalErrorNumber = "0102";
                AppDataClass.generalErrorMessaage = @"Δεν υπάρχει σύνδεση με την ΕΑΦΔΣΣ";
                lastResult = false;
                sendDone.Set();
            }
            
         


        }

        private static void SendCallback(IAsyncResult ar)
        {
            try
            {
                Socket client = (Socket)ar.AsyncState;

                client.EndSend(ar);

                lastResult = true;
                sendDone.Set();
            }
            catch (Exception ex)
            {
                setErrorVars(ex);
                AppDataClass.generalErrorNumber = "0102";
                AppDataClass.generalErrorMessaage = @"Δεν υπάρχει σύνδεση με την ΕΑΦΔΣΣ";
                lastResult = false;
                sendDone.Set();
            }
          
        }

        /// <summary>
        /// Starts one asynchronous read into the buffer of a new StateObject.
        /// </summary>
        private static void Receive()
        {
            try
            {
                StateObject state = new StateObject();
                state.workSocket = client;

                receiveDone.Reset();
                client.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, ReceiveCallback, state);
            }
            catch (Exception ex)
            {
                 setErrorVars(ex);
                AppDataClass.generalErrorNumber = "0102";
                AppDataClass.generalErrorMessaage = @"Δεν υπάρχει σύνδεση με την ΕΑΦΔΣΣ";
                lastResult = false;
                receiveDone.Set();
            }
            
        }

        /// <summary>
        /// Decodes the received bytes as ASCII. response is replaced only when the text is longer
        /// than one character; otherwise it keeps the previous reply. A read of zero bytes means
        /// the device closed the connection: the socket is dropped so the next command reconnects,
        /// and lastResult is false.
        /// </summary>
        private static void ReceiveCallback( IAsyncResult ar )
        {
            try
            {
                // Retrieve the state object and the client socket 
                // from the asynchronous state object.
                StateObject state = (StateObject)ar.AsyncState;
                client = state.workSocket;

                // Read data from the remote device.
                int bytesRead = client.EndReceive(ar);

                if (bytesRead > 0)
                {
                    state.sb.Append(Encoding.ASCII.GetString(state.buffer, 0, bytesRead));
                    if (state.sb.Length > 1)
                    {
                        response = state.sb.ToString();
                    }
                    lastResult = true;
                    receiveDone.Set();
                }
                else
                {
                    client.Close();
                    client = null;
                    AppDataClass.generalErrorNumber = "0102";
                    AppDataClass.generalErrorMessaage = @"Δεν υπάρχει σύνδεση με την ΕΑΦΔΣΣ";
                    lastResult = false;
                    receiveDone.Set();
                }
            }
            catch (Exception ex )
            {
                setErrorVars(ex);
                AppDataClass.generalErrorNumber = "0102";
                AppDataClass.generalErrorMessaage = @"Δεν υπάρχει σύνδεση με την ΕΑΦΔΣΣ";
                lastResult = false;
                receiveDone.Set();
            }

        }

    }


}
