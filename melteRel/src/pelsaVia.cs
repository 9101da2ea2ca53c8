/*
 * Drives a signing device reached at esdIP over TCP port 80 and keeps the files that record its
 * signatures, with the public methods as entry points for COM clients. Each device command is a
 * text ending in byte 0x03, sent by sendCommandToStream. Each reply or exception is folded into a
 * "code^text" string whose first field is "0" on success, and callers test that field before every
 * next step. get_Signature streams a text to the device in blocks and writes a, b and e files
 * under a per-device, per-Z folder. issueZReport closes a Z, writes c and d files, then starts a
 * thread that joins them into an s file, encrypts it with AES and posts it to a server. The two
 * report methods read the e files back into a comma-separated summary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace melteRel
{
    /// <summary>
    /// Registered for COM with no generated class interface, so clients reach it only through
    /// dllInterface, with dllInterfaceEvents as its event source; every public method opens its own
    /// TCP connection instead of keeping one between calls.
    /// </summary>
    [Guid("34f1f74e-b0c4-490f-8228-ed7577c4549f")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(dllInterfaceEvents))]

    [ComVisible(true)]
    public class pelsaVia : dllInterface
    {
        /// <summary>
        /// Maximum number of characters of signature text sent in one "@/" command by
        /// get_Signature; because ISO-8859-7 uses one byte per character, 500 characters become 500
        /// bytes plus the prefix and terminator.
        /// </summary>
        private int numberOfBlockBytes = 500;

        // helpers

        string makeErrorString(Exception ex)
        {
            // Builds a failure string that can never read as success, since its first ^ field is a
            // minus sign and a number; a receive timeout's IOException gives "-0^" plus its
            // message, while a Win32Exception, thrown directly or held as the inner exception,
            // supplies its ErrorCode instead of zero.
            int eCode = 0;
            Win32Exception WE = ex as Win32Exception;
            if(WE == null) WE = (ex.InnerException as Win32Exception);
            if(WE != null) eCode = WE.ErrorCode;
            return "-" + eCode.ToString() + "^" + ex.Message;
        }
        /// <summary>
        /// Turns a raw device reply into the "code^text" form. With more than three '/' fields, the
        /// fields from index 3 on are rejoined with empties dropped, and the result starts with
        /// "0^" whatever field 0 holds: "00/a/b/X//Y/" gives "0^X/Y". With three or fewer fields,
        /// "00" first gives "0^OK" and anything else goes to getErrorString. A first field that is
        /// not hex throws, and sendCommandToStream turns that into a "-0^" string.
        /// </summary>
        private string processResponseForErrors(string respString)
        {
            string retVal = "0^";
            string[] respArr = respString.Trim().Split('/');
            if (respArr.Length > 3)
            {
                for (int i = 3; i < respArr.Length; i++)
                {
                    if (respArr[i].Length > 0)
                    {
                        retVal += respArr[i] + "/";
                    }
                }
                // Removes the '/' that follows the last kept field.
                retVal = retVal.Remove((retVal.Length - 1), 1);
            }
            else
            {
                if (respArr[0] != "00")
                {
                    retVal = getErrorString(respArr);
                }
                else
                {
                    retVal += "OK";
                }
            }
            return retVal;
        }
        /// <summary>
        /// Reads the status field as hexadecimal and maps known codes to "decimal^Greek message":
        /// "0E" is 14 and yields "14^Busy", while "14" is 20. A zero code or one missing from the
        /// switch gives an empty string, which callers checking for a leading "0" treat as failure.
        /// </summary>
        private string getErrorString(string[] errorParts)
        {
            string errStr = "";
            int sCode = int.Parse(errorParts[0], System.Globalization.NumberStyles.HexNumber);
            if (sCode > 0)
            {
                switch (sCode)
                {
                    case 4: errStr += "4^Ο εκτυπωτής της ΕΑΦΔΣΣ χρειάζεται συντήρηση. Επικοινωνία με την τεχνική υποστήριξη"; break;
                    case 14: errStr += "14^Busy"; break;
                    case 20: errStr += "20^Απαιτείται έκδοση Ζ"; break;
                    case 23: errStr += "23^Η ΕΑΦΔΣΣ χρησιμοποιείται από το πληκτρολόγιο"; break;
                    case 24: errStr += "24^Γεμάτη ημέρα. Απαιτείται έκδοση Ζ"; break;
                    case 25: errStr += "25^Τέλος χαρτιού στην ΕΑΦΔΣΣ. Προσθέστε χαρτί και πιέστε OK"; break;
                    case 27: errStr += "27^Η ΦΜ δεν λειτουργεί. Επικοινωνία με την τεχνική υποστήριξη"; break;
                    case 28: errStr += "28^Η ΕΑΦΔΣΣ χρειάζεται συντήρηση. Επικοινωνία με την τεχνική υποστήριξη"; break;
                    case 29: errStr += "29^Η ΦΜ γέμισε. Επικοινωνία με την τεχνική υποστήριξη"; break;
                    case 32: errStr += "32^Πρόβλημα στην εσωτερική μπαταρία. Επικοινωνία με την τεχνική υποστήριξη"; break;
                    case 34: errStr += "34^Δεν έχει γίνει reset στον μηχανισμό"; break;
                    case 35: errStr += "35^Εσωτερικό πρόβλημα RTC. Επικοινωνία με την τεχνική υποστήριξη"; break;
                    case 37: errStr += "37^Μη αναμενόμενη απάντηση από την ΕΑΦΔΣΣ"; break;
                }
            }
            return errStr;
        }
        /// <summary>
        /// Commands always end with byte 0x03. The text goes through Encoding.Default, whose code
        /// page can depend on the platform and machine, so these command strings are kept to ASCII
        /// characters.
        /// </summary>
        private byte[] getCommandBytes(string command)
        {
            string outS = command + '\x03';
            return Encoding.Default.GetBytes(outS);
        }
        /// <summary>
        /// Same 0x03 framing, but encoded as ISO-8859-7 so Greek characters in signed data become
        /// single bytes; used for the "@/" data blocks, while control commands go through
        /// getCommandBytes.
        /// </summary>
        private byte[] getSignatureBytes(string sigText)
        {
            Encoding e7 = Encoding.GetEncoding("ISO-8859-7");
            string command = sigText + '\x03';
            return e7.GetBytes(command);
        }
        /// <summary>
        /// The first Read blocks until bytes arrive, or until the client's 10-second ReceiveTimeout
        /// throws. After that it reads only while more bytes are already buffered, so a reply is
        /// whatever had arrived when the buffer ran dry. Bytes are decoded as ASCII, which turns
        /// anything above 0x7F into '?', and NUL padding is trimmed from both ends.
        /// </summary>
        private string GetResponse(NetworkStream stream)
        {
            byte[] data = new byte[2048];
            using (MemoryStream ms = new MemoryStream())
            {
                do
                {
                    int numBytesRead = stream.Read(data, 0, data.Length);
                    ms.Write(data, 0, numBytesRead);
                } while (stream.DataAvailable);
                return Encoding.ASCII.GetString(ms.ToArray(), 0, (int)ms.Length).Trim('\x0');
            }
        }
        /// <summary>
        /// One request and reply on an already open stream; callers reuse the stream for several
        /// commands in order, such as get_Signature's "{/0", "@/…", "}" sequence. An exception from
        /// the write, the read or reply parsing becomes a makeErrorString result instead of
        /// propagating.
        /// </summary>
        private string sendCommandToStream(NetworkStream ns, byte[] streamData)
        {
            string retVal = "";
            string respString = "";
            try
            {
                ns.Write(streamData, 0, streamData.Length);
                respString = GetResponse(ns);
                retVal = processResponseForErrors(respString);
            }
            catch (Exception e)
            {
                retVal = makeErrorString(e);
                return retVal;
            }
            return retVal;
        }
        /// <summary>
        /// Takes the two processed replies from get_Signature, each "0^fields…", and needs at least
        /// seven '/' fields in each. From the first it reads, by index, ytddiff, zno, zdate, ztime,
        /// esdNo, signDate and cNo; from the second only field 4, hmacSign. Files go to
        /// pathABCSerno\Z&lt;cNo&gt;. It returns "0^esdNo^hmacSign^folder", or the first error
        /// string, in which case files written before the failure remain.
        /// </summary>
        private string writeABEFiles(string pathABCSerno, string signText, string edataText, string sigResp, string esigResp)
        {
            Encoding e7 = Encoding.GetEncoding("ISO-8859-7");
            // Index [1] relies on the successful replies having the "0^…" form that
            // processResponseForErrors produces.
            string[] responseArr = sigResp.Split('^')[1].Split('/');
            string[] responseArr2 = esigResp.Split('^')[1].Split('/');
            if (responseArr.Length < 7)
            {
                return "801^Λάθος αριθμός παραμέτρων στην απάντηση της ΕΑΦΔΣΣ.";
            }
            if (responseArr2.Length < 7)
            {
                return "801^Λάθος αριθμός παραμέτρων στην απάντηση της ΕΑΦΔΣΣ.";
            }
            Int64 ytddiff = Int64.Parse(responseArr[0]);
            Int64 zno = Int64.Parse(responseArr[1]);
            string zdate = responseArr[2];
            string ztime = responseArr[3];
            string esdNo = responseArr[4];
            string signDate = responseArr[5];
            Int64 cNo = Int64.Parse(responseArr[6]);
            string hmacSign = responseArr2[4];
            // cNo.ToString() drops leading zeros, so a field of "0007" gives the folder Z7, the
            // same unpadded form that getReportFmToZno looks for.
            string pathABCSnZn = pathABCSerno + "\\Z" + cNo.ToString();  //paths

            // create a/b/e files
            try
            {
                if (!Directory.Exists(pathABCSnZn))
                {
                    Directory.CreateDirectory(pathABCSnZn);
                }
            }
            catch (Exception e)
            {
                return makeErrorString(e);
            }
            //write a file
            string aFileNm = string.Format("{0}{1}{2}{3}{4:0000}{5:0000}_a.txt", signDate, zdate.Substring(4, 2), zdate.Substring(2, 2), zdate.Substring(0, 2), cNo, zno);
            // The name is built from signDate, then zdate with its three two-character groups
            // reversed (abcdef becomes efcdab), then cNo and zno padded to four digits. For
            // example, cNo 7 and zno 12 end the name in "00070012_a.txt". The b and e names differ
            // only in the suffix, and getReportFmToDates and getEsdIdAndZ depend on this layout.
            string filePath = pathABCSnZn + "\\" + aFileNm;
            try
            {
                // The signed text is stored in ISO-8859-7, the encoding it was sent to the device
                // in; the b and e files use the File.WriteAllText default, UTF-8 without a
                // byte-order mark.
                File.WriteAllText(filePath, signText, e7);
            }
            catch (Exception e)
            {
                return makeErrorString(e);
            }

            //write b file
            string bFileNm = string.Format("{0}{1}{2}{3}{4:0000}{5:0000}_b.txt", signDate, zdate.Substring(4, 2), zdate.Substring(2, 2), zdate.Substring(0, 2), cNo, zno);
            // The b file is one space-separated line: esdNo, zno as four digits, ytddiff as eight
            // digits (1234 becomes 00001234), the reordered zdate joined to the first four
            // characters of ztime, then signDate.
            string fieldsText = string.Format("{0} {1:0000} {2:00000000} {3}{4}{5}{6}{7} {8}", esdNo, zno, ytddiff, zdate.Substring(4, 2), zdate.Substring(2, 2), zdate.Substring(0, 2), ztime.Substring(0, 2), ztime.Substring(2, 2), signDate);
            filePath = pathABCSnZn + "\\" + bFileNm;
            try
            {
                File.WriteAllText(filePath, fieldsText);
            }
            catch (Exception e)
            {
                return makeErrorString(e);
            }
            // write e file
            string eFileNm = string.Format("{0}{1}{2}{3}{4:0000}{5:0000}_e.txt", signDate, zdate.Substring(4, 2), zdate.Substring(2, 2), zdate.Substring(0, 2), cNo, zno);
            // The e file holds the caller's 17-field record with the device's hmacSign added as
            // one more ';' field; createSFile later joins these files, and createReport reads
            // their first line.
            fieldsText = edataText + ";" + hmacSign;
            filePath = pathABCSnZn + "\\" + eFileNm;
            try
            {
                File.WriteAllText(filePath, fieldsText);
            }
            catch (Exception e)
            {
                return makeErrorString(e);
            }

            // The success result gives the caller esdNo, hmacSign and the Z folder path.
            string retVal = "0^" + esdNo + "^" + hmacSign + "^" + pathABCSnZn;
            return retVal;
        }
        /// <summary>
        /// Creates the folder if needed and writes two files. Each name is esdId, zDate with its
        /// two-character groups reversed, the first four characters of zTime, and closeNo as four
        /// digits. closeNo must parse as Int16, or Convert.ToInt16 throws to the caller. bSig is
        /// written to the _c file and eSig to the _d file, which createSFile later looks for.
        /// Returns "0^OK" or the first error string.
        /// </summary>
        private string writeCDFiles(string pathABCSernoClosure, string bSig, string eSig, string zDate, string zTime, string esdId, string closeNo)
        {
            string retVal = "";

            //create c/d files
            try
            {
                if (!Directory.Exists(pathABCSernoClosure))
                {
                    Directory.CreateDirectory(pathABCSernoClosure);
                }
            }
            catch (Exception e)
            {
                return makeErrorString(e);
            }
            //write c file
            string cFileNm = string.Format("{0}{1}{2}{3}{4}{5}{6:0000}_c.txt", esdId, zDate.Substring(4, 2), zDate.Substring(2, 2), zDate.Substring(0, 2), zTime.Substring(0, 2), zTime.Substring(2, 2), Convert.ToInt16(closeNo));
            // retVal holds the current target path until the final success string replaces it.
            retVal = pathABCSernoClosure + "\\" + cFileNm;
            try
            {
                File.WriteAllText(retVal, bSig);
            }
            catch (Exception e)
            {
                return makeErrorString(e);
            }
            //write d file
            string dFileNm = string.Format("{0}{1}{2}{3}{4}{5}{6:0000}_d.txt", esdId, zDate.Substring(4, 2), zDate.Substring(2, 2), zDate.Substring(0, 2), zTime.Substring(0, 2), zTime.Substring(2, 2), Convert.ToInt16(closeNo));
            retVal = pathABCSernoClosure + "\\" + dFileNm;
            try
            {
                File.WriteAllText(retVal, eSig);
            }
            catch (Exception e)
            {
                return makeErrorString(e);
            }
            retVal = "0^OK";
            return retVal;
        }
        /// <summary>
        /// Each call opens the log, writes one line and closes it, so the log is complete after
        /// every message; append false truncates the file, which runSendAade uses for its first
        /// line.
        /// </summary>
        private void addToLog(string filePath, string logMsg, bool append = true)
        {
            StreamWriter sw = new StreamWriter(filePath, append);
            sw.WriteLine(logMsg);
            sw.Close();
        }
        /// <summary>
        /// Fetches a Z's closing data from the device and writes its c and d files into paSZ. The
        /// number after the first "\Z" in paSZ must parse as Int16: "...\SN\Z12" gives 12 and sends
        /// "R/12". Connection and reply errors are swallowed, and writeCDFiles' result is not
        /// examined here, so createSFile checks afterwards whether a d file now exists.
        /// </summary>
        public void createCDFiles(string paSZ, string esdIp)
        {
            string[] respArr;
            string salesDate, salesTime, taxDate, taxTime, zDevId;
            int idx1 = paSZ.IndexOf("\\Z");
            string zStr = paSZ.Substring(idx1 + 2);
            Int16 zNo = Convert.ToInt16(zStr);
            try
            {
                TcpClient tc = new TcpClient(esdIp, 80);
                tc.ReceiveTimeout = 10000;  // 10 secs
                NetworkStream ns = tc.GetStream();
                string cmdText = string.Format("R/{0}", zNo);
                byte[] sendBytes = getCommandBytes(cmdText);
                respArr = sendCommandToStream(ns, sendBytes).Split('^');
                
                if (respArr[0] == "0")
                {
                    string[] parts = respArr[1].Split('/');
                    salesDate = parts[2];
                    salesTime = parts[3];
                    taxDate = parts[4];
                    taxTime = parts[5];
                    zDevId = parts[6];
                    // Argument order matches issueZReport's call: reply fields 4 and 5 become the
                    // c and d file contents, and fields 2 and 3 become the date and time parts of
                    // the names.
                    writeCDFiles(paSZ, taxDate, taxTime, salesDate, salesTime, zDevId, zNo.ToString());
                }

                tc.Dispose();
                Thread.Sleep(1000);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Replaces everything after the first "\Z" with the given number, so "...\SN\Z12" with "
        /// 13 " gives "...\SN\Z13".
        /// </summary>
        private string getZpathName(string pathABCSernoZno, string zNo)
        {
            int idx1 = pathABCSernoZno.IndexOf("\\Z");
            return pathABCSernoZno.Substring(0, idx1) + "\\Z" + zNo.Trim();
        }
        /// <summary>
        /// Joins a Z folder's e files and its d file into one s file and returns whether that
        /// worked. If the folder has no d file yet, one is requested from the device through
        /// createCDFiles; if there is still none afterwards, no s file is made and false is
        /// returned.
        /// </summary>
        private bool createSFile(string pathABCSnZn, string esdIP)
        {
            bool retVal = false;
            byte[] br = Encoding.ASCII.GetBytes("\r\n");
            string searchPattern = "*_d.txt";
            string[] dFiles = Directory.GetFiles(pathABCSnZn, searchPattern);
            string searchPattern1 = "*_e.txt";
            string[] eFiles = Directory.GetFiles(pathABCSnZn, searchPattern1);
            // Sorted so records are joined in file-name order; names from writeABEFiles that share
            // their leading fields therefore sort by their four-digit zno.
            Array.Sort(eFiles);

            if(dFiles.Count() == 0)
            {
                createCDFiles(pathABCSnZn, esdIP);
                dFiles = Directory.GetFiles(pathABCSnZn, searchPattern);
                if (dFiles.Count() == 0) return false;
            }

            // The s file sits beside the first d file with the same stem, so X_d.txt gives
            // X_s.txt, and FileMode.Create overwrites any earlier s file.
            string sFileNam = dFiles[0].Replace("d.txt", "s.txt");
            FileStream outFS = null;
            try
            {
                byte[] jsbytes;
                outFS = new FileStream(sFileNam, FileMode.Create, FileAccess.Write);
                
                //write the record files

                foreach(string eFile in eFiles)
                {
                    // Each e file is copied byte for byte and followed by CRLF, and the d file is
                    // appended last in the same way.
                    jsbytes = File.ReadAllBytes(eFile);
                    outFS.Write(jsbytes, 0, jsbytes.Length);
                    outFS.Write(br, 0, br.Length);
                }

                // write the d file
                jsbytes = File.ReadAllBytes(dFiles[0]);
                outFS.Write(jsbytes, 0, jsbytes.Length);
                outFS.Write(br, 0, br.Length);

                outFS.Close();
                outFS.Dispose();
                retVal = true;
            }
            catch
            {
                // On failure, whatever part of the s file was written stays on disk, and false is
                // returned.
                if (outFS != null) outFS.Close();
            }
            return retVal;
        }
        /// <summary>
        /// Returns the 32-hex-character IV bound to one s file path, creating and storing it on
        /// first use. encryptSFile and sendDataToUrl each call this for the same path, so both
        /// agree on the IV sent with the encrypted file. The store is encrypt\IvCodes.txt beside
        /// the Z folders, found by cutting the path at its first "\Z". It holds one "path;iv" line
        /// per file, matched against the full path after trimming the key.
        /// </summary>
        private static string getIvCode(string sFileNam)
        {
            string retVal = "";
            int idx1 = sFileNam.IndexOf("\\Z");
            string baseDir = sFileNam.Substring(0, idx1) + "\\encrypt";
            if (!Directory.Exists(baseDir))
            {
                Directory.CreateDirectory(baseDir);
            }
            string filePath = baseDir + "\\IvCodes.txt";
            bool isNewCode = false;
            if (File.Exists(filePath))
            {
                string[] allIvCodes = File.ReadAllLines(filePath);

                foreach (string codeLine in allIvCodes)
                {
                    string[] pairCode = codeLine.Split(';');
                    if (pairCode[0].Trim() == sFileNam)
                    {
                        retVal = pairCode[1];
                        break;
                    }
                }
            }
            else
            {
                // Creates an empty store file on first use.
                StreamWriter newIDCode = new StreamWriter(filePath);
                newIDCode.Close();
            }

            isNewCode = false;
            if (retVal == "")
            {
                retVal = RadomIV();
                isNewCode = true;
            }
            // Codes of any other length are forced to 32 characters: longer ones are cut, and
            // shorter ones are completed with the leading characters of the fixed hex string
            // below, so a 30-character code gets its first 2.
            if (retVal.Length != 32)
            {
                if (retVal.Length > 32)
                {
                    retVal = retVal.Substring(0, 32);
                }
                else
                {
                    int addLenNo = 32 - retVal.Length;
                    string addString = "F58C4C04D6E5F1BA779EABFB5F7BFBD6";
                    retVal = retVal + addString.Substring(0, addLenNo);
                }
            }

            // Only newly generated codes are appended; a stored code that needed cutting or
            // padding keeps its original line, and the same adjustment is repeated each time it is
            // read.
            if (isNewCode)
            {
                StreamWriter newIDCode = new StreamWriter(filePath, true);
                newIDCode.WriteLine(sFileNam + ';' + retVal);
                newIDCode.Close();
            }

            return retVal;
        }
        /// <summary>
        /// Takes 16 bytes from the system cryptographic generator and writes each as two uppercase
        /// hex digits, giving 32 characters; a zero byte is written as the value 132 instead, so
        /// the pair "00" never appears.
        /// </summary>
        private static string RadomIV()
        {
            string retVal = "";
            byte[] rndBytes = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(rndBytes);
            }
            for (int i = 0; i < 16; i++)
            {
                int rndNo = rndBytes[i];
                if (rndNo == 0) rndNo = 132;
                retVal += rndNo.ToString("X2");
            }
            return retVal;
        }
        /// <summary>
        /// Converts each pair of hex digits to one byte, so the 32-character IV gives 16 bytes and
        /// a 64-character key gives 32; a pair that is not hex makes Convert.ToByte throw.
        /// </summary>
        private static byte[] ToByteArray(String HexString)
        {
            int NumberChars = HexString.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(HexString.Substring(i, 2), 16);
            return bytes;
        }
        /// <summary>
        /// Encrypts the first *_s.txt in the Z folder with AES in CBC mode, writing a file of the
        /// same name under &lt;Z folder&gt;\encrypt\. It uses the hex key passed in and the IV from
        /// getIvCode. Returns false if anything inside the try throws, such as a key whose byte
        /// length AES does not accept.
        /// </summary>
        private static bool encryptSFile(string pathABCSnZn, string aesKey)
        {
            bool retVal = false;
            string searchPattern = "*_s.txt";
            string[] sFiles = Directory.GetFiles(pathABCSnZn, searchPattern);

            string strIV = getIvCode(sFiles[0]);
            string file = sFiles[0];

            string encryptFilePath = pathABCSnZn + "\\encrypt\\";
            string encFileNam = Path.GetFileName(sFiles[0]);
            string sFilePathEncrypt = encryptFilePath + encFileNam;
            byte[] bAESKey = ToByteArray(aesKey);
            byte[] bAESIv = ToByteArray(strIV);

            if (!Directory.Exists(encryptFilePath))
            {
                Directory.CreateDirectory(encryptFilePath);
            }

            FileStream fr = null, fc = null;
            try
            {
                AesManaged myAes = new AesManaged();

                myAes.Key = bAESKey;
                myAes.IV = bAESIv;
                myAes.Mode = CipherMode.CBC;
                myAes.KeySize = 256;
                myAes.BlockSize = 128;
                // Zero padding fills the last block with 0x00 bytes and adds no block when the
                // length is already a multiple of 16: a 1000-byte s file encrypts to 1008 bytes,
                // and a 1024-byte file stays at 1024.
                myAes.Padding = PaddingMode.Zeros;

                // The encryptor is built from the explicit key and IV arguments, so the key in use
                // does not depend on the order in which the properties above were set.
                ICryptoTransform myEncryptor = myAes.CreateEncryptor(bAESKey, bAESIv);

                fr = new FileStream(file, FileMode.Open, FileAccess.Read);
                byte[] encIn = new byte[fr.Length];
                fr.Read(encIn, 0, (int)fr.Length);
                fc = new FileStream(sFilePathEncrypt, FileMode.Create, FileAccess.Write);
                CryptoStream cs = new CryptoStream(fc, myEncryptor, CryptoStreamMode.Write);
                cs.Write(encIn, 0, (int)fr.Length);
                // FlushFinalBlock writes the last padded block, and closing the CryptoStream also
                // closes fc.
                cs.FlushFinalBlock();
                myAes.Clear();
                cs.Close();
                fr.Close();
                fc.Close();
                retVal = true;
            }
            catch
            {
                if (fr != null) fr.Close();
                if (fc != null) fc.Close();
            }

            return retVal;
        }
        /// <summary>
        /// Posts a Z folder's encrypted s file and returns "body^Date header". It returns
        /// "NotConnecting" when no response was obtained, either at the first attempt or after
        /// following a redirect.
        /// </summary>
        private string UploadFilesToRemoteUrl(string url, string pathABCSnZn)
        {
            string retVal = "OK";
            string dateValue = "";

            WebResponse response = sendDataToUrl(url, pathABCSnZn);

            if (response == null)
            {
                retVal = "NotConnecting";
            }
            else
            {
                bool bFound = false;
                for (int i = 0; i < response.Headers.Count; i++)
                {
                    string name = response.Headers.Keys[i].ToString();
                    string value = response.Headers[i].ToString();
                    // The Date header is kept so that runSendAade can later set the device clock
                    // from the server's time.
                    if(name.Trim() == "Date")
                    {
                        dateValue = value;
                    }

                    if (name == "Location")
                    {
                        url = value;
                        bFound = true;
                    }
                }
                // sendDataToUrl turns automatic redirects off, so a Location header is followed
                // here by posting the same form once more to that address; the response to that
                // second post is used as it is.
                if (bFound)
                {
                    response.Close();
                    response = sendDataToUrl(url, pathABCSnZn);
                }

                if (response != null)
                {
                    var result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    response.Close();
                    // For example, a body of "OK" becomes "OK^" followed by the Date header value,
                    // which runSendAade splits at the first '^'.
                    retVal = result + "^" + dateValue;
                }
                else
                {
                    retVal = "NotConnecting";
                }

                response = null;
            }
            return retVal;
        }
        
        /// <summary>
        /// Builds the whole multipart/form-data POST in memory before sending it. The body has an
        /// "IV" field holding the s file's IV code, then an "S_TXT_FILE" part with the encrypted
        /// file's bytes, whose filename attribute is that file's full local path. An exception
        /// while sending or waiting for the response, within the 20-second timeout, yields null.
        /// HttpWebRequest raises WebException for error status codes, so those also come back as
        /// null.
        /// </summary>
        private WebResponse sendDataToUrl(string url, string pathABCSnZn)
        {
            // get the s file name
            WebResponse retVal = null;
            string searchPattern = "*_s.txt";
            string[] sFiles = Directory.GetFiles(pathABCSnZn, searchPattern);
            string sIVCode = getIvCode(sFiles[0]);
            
            string encryptFilePath = pathABCSnZn + "\\encrypt\\";
            string encFileNam = Path.GetFileName(sFiles[0]);
            string sFilePathEncrypt = encryptFilePath + encFileNam;
            // The boundary is unique per request because it is made from the current tick count in
            // hex.
            string boundary = "____________________________" + DateTime.Now.Ticks.ToString("x");
            HttpWebRequest hwRequest = (HttpWebRequest)HttpWebRequest.Create(url);

            hwRequest.ContentType = "multipart/form-data; boundary=" + boundary;
            hwRequest.Method = "POST";
            hwRequest.KeepAlive = true;
            hwRequest.AllowAutoRedirect = false;

            Stream memStream = new System.IO.MemoryStream();

            byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

            string formdataTemplate = "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\";\r\n\r\n{1}";

            // code
            string formitem = string.Format(formdataTemplate, "IV", sIVCode);
            byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);

            memStream.Write(formitembytes, 0, formitembytes.Length);
            memStream.Write(boundarybytes, 0, boundarybytes.Length);

            //file

            string formdatafiletemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n; Content-Type: application/octet-stream\r\n\r\n";

            string temp = string.Format(formdatafiletemplate, "S_TXT_FILE", sFilePathEncrypt);

            byte[] databytes = System.Text.Encoding.UTF8.GetBytes(temp);

            memStream.Write(databytes, 0, databytes.Length);
            FileStream fileStream = new System.IO.FileStream(sFilePathEncrypt, FileMode.Open, System.IO.FileAccess.Read);
            byte[] buffer = new Byte[1024];
            int bytesRead = 0;
            while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                memStream.Write(buffer, 0, bytesRead);
            }

            memStream.Write(boundarybytes, 0, boundarybytes.Length);

            fileStream.Close();
            // ContentLength has to be known before GetRequestStream is called, which is why the
            // body is buffered in memStream first.
            hwRequest.ContentLength = memStream.Length;

            hwRequest.Timeout = 20000;          // 20 secs

            try
            {
                Stream requestStream = hwRequest.GetRequestStream();
                memStream.Position = 0;
                byte[] tempBuffer = new byte[memStream.Length];
                memStream.Read(tempBuffer, 0, tempBuffer.Length);
                memStream.Close();

                requestStream.Write(tempBuffer, 0, tempBuffer.Length);
                requestStream.Close();

                retVal = hwRequest.GetResponse();
            }
            catch
            {
            }

            return retVal;
        }
        /// <summary>
        /// Runs on the thread that issueZReport starts after closing a Z. It builds, encrypts and
        /// uploads the s file for that Z, writing each step to aade.log beside the assembly. If the
        /// server reports an older last-accepted Z, each Z from the next one up to zNumber is
        /// rebuilt and uploaded in turn. After any successful upload, the device clock is set from
        /// the server's Date header. Failures are only logged, and nothing is returned to the COM
        /// caller.
        /// </summary>
        private void runSendAade(string zNumber, string esdIp, string pathABCSernoZno, string aadeUrl, string aadeAes)
        {
            DateTime dtCorrect;
            string lastZNo = "";

            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string logFilePath = Path.Combine(path, "aade.log");

            string difFilePath = Path.Combine(path, "aade.dif");

            string logMsg = "Creating S file for Z Number: " + zNumber;
            // append false starts a fresh log for each run.
            addToLog(logFilePath, logMsg, false);

            // A small form with no control box is shown while the work runs and is disposed at the
            // end.
            Form f = new Form();
            f.Width = 300;
            f.Height = 80;
            f.Text = "Αποστολή σε εξέλιξη...";
            f.MinimizeBox = false;
            f.MaximizeBox = false;
            f.ControlBox = false;
            f.StartPosition = FormStartPosition.CenterScreen;
            f.Show();

            bool hmacOk = createSFile(pathABCSernoZno, esdIp);
            string respStr = "";
            bool isOk = false;
            if (hmacOk)
            {
                logMsg = "S File Successfully created";
            }
            else
            {
                logMsg = "Error creating S File";
            }

            addToLog(logFilePath, logMsg);

            if (hmacOk)
            {
                bool encOk = encryptSFile(pathABCSernoZno, aadeAes);

                if (encOk)
                {
                    logMsg = "S File Successfully encrypted";
                }
                else
                {
                    logMsg = "Error during S File Encryption";
                }

                addToLog(logFilePath, logMsg);

                if (encOk)
                {
                    string retOk;
                    string retVal = UploadFilesToRemoteUrl(aadeUrl, pathABCSernoZno);

                    // A reply without '^' carries no Date value, so respStr keeps its earlier
                    // value.
                    if (retVal.IndexOf("^") > -1)
                    {
                        string[] retVals = retVal.Split('^');
                        retOk = retVals[0];
                        respStr = retVals[1];
                    }
                    else
                    {
                        retOk = retVal;
                    }

                    // retOk is the server body. Exactly "OK" means the upload was accepted.
                    // Anything else is read as ';'-separated text, with an error code in field 1
                    // and, for codes 3 and 4, a Z number in field 2: "x;4;10" logs that the last
                    // accepted Z is 10 and triggers the resend loop.
                    if (retOk != "")
                    {
                        if (retOk != "NotConnecting")
                        {
                            if (retOk == "OK")
                            {
                                logMsg = "Data succesfully uploaded";
                                isOk = true;
                            }
                            else // Problem in aade
                            {
                                try
                                {
                                    string[] retVals = retOk.Split(';');
                                    Int32 errCode = 0;
                                    try
                                    {
                                        errCode = Convert.ToInt32(retVals[1]);
                                    }
                                    catch
                                    {
                                        // On a non-numeric code, errCode stays 0, so none of the
                                        // cases below replace this message.
                                        logMsg = "Invalid Reply from AADE";
                                    }

                                    if (errCode == 1)
                                    {
                                        logMsg = "The file name is incorrect to be accepted by AADE Server";
                                    }
                                    if (errCode == 2)
                                    {
                                        logMsg = "This serial number is not submitted to AADE";
                                    }
                                    if (errCode == 3)
                                    {
                                        logMsg = "This Z number " + zNumber.ToString() + " is already submitted";
                                    }
                                    if (errCode == 3)
                                    {
                                        logMsg = "This Z number " + retVals[2] + " is already submitted";
                                    }
                                    if (errCode == 4)
                                    {
                                        logMsg = "The last Z submitted is number " + retVals[2];
                                        lastZNo = retVals[2];
                                    }
                                    if (errCode == 99)
                                    {
                                        logMsg = "General Error 99";
                                    }

                                }
                                catch
                                {
                                }
                            }
                        }
                        else
                        {
                            logMsg = "Cannot connect to AADE Server";
                        }
                    }
                    else
                    {
                        logMsg = "Error during Upload to AADE";
                    }

                    addToLog(logFilePath, logMsg);

                    // check if d file is successfull with other Z not submitted
                    if (lastZNo != "")
                    {
                        try
                        {
                            Int16 ifz = (Int16)(Convert.ToInt16(lastZNo) + 1);
                            Int16 iNzNo = Convert.ToInt16(zNumber);
                            for (int contZ = ifz; contZ < (iNzNo + 1); contZ++)
                            {
                                logMsg = "Processing Z number " + contZ.ToString();
                                addToLog(logFilePath, logMsg);

                                string contZnFIleNm = getZpathName(pathABCSernoZno, contZ.ToString());

                                bool contHmacOk = createSFile(contZnFIleNm, esdIp);
                                if (contHmacOk)
                                {
                                    logMsg = "S File Successfully created";
                                    addToLog(logFilePath, logMsg);

                                    if (encryptSFile(contZnFIleNm, aadeAes))
                                    {
                                        logMsg = "S File Successfully encrypted";
                                        addToLog(logFilePath, logMsg);

                                        retVal = UploadFilesToRemoteUrl(aadeUrl, contZnFIleNm);

                                        if (retVal.IndexOf("^") > -1)
                                        {
                                            string[] retVals = retVal.Split('^');
                                            retOk = retVals[0];
                                            respStr = retVals[1];
                                        }
                                        else
                                        {
                                            retOk = retVal;
                                        }

                                        if (retOk == "OK")
                                        {
                                            isOk = true;
                                            logMsg = "Z Number " + contZ.ToString() + " succesfully uploaded";
                                            addToLog(logFilePath, logMsg);
                                        }
                                        else
                                        {
                                            logMsg = "Problem during upload if Z number" + contZ.ToString();
                                            addToLog(logFilePath, logMsg);
                                        }
                                    }
                                    else
                                    {
                                        logMsg = "Error during S File Encryption";
                                        addToLog(logFilePath, logMsg);
                                    }
                                }
                                else
                                {
                                    logMsg = "Error creating S File";
                                    addToLog(logFilePath, logMsg);
                                }

                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // respStr is the Date header from the last upload that reached the server. When
            // TryParseAnyDate accepts it, the value is written to the device with set_ESD_Time as
            // ddMMyy and HHmmss, so 10:05:30 becomes "100530".
            if (isOk)
            {
                logMsg = "Updating ESD time: " + respStr;
                addToLog(logFilePath, logMsg);

                if (TryParseAnyDate(respStr, out dtCorrect))
                {
                    string timeResp = get_ESD_Date_Time(esdIp);
                    string[] ddt = timeResp.Split('^');

                    if (ddt[0] != "0")
                    {
                        logMsg = timeResp;
                        addToLog(logFilePath, logMsg);
                    }

                    // Reads the device's current time in the same layout that checkIfDatesAreOk
                    // parses; a reply that does not fit is logged as 902, and the clock is set in
                    // either case.
                    try
                    {
                        Int16 device_dd = Convert.ToInt16(ddt[1].Substring(0, 2));
                        Int16 device_mm = Convert.ToInt16(ddt[1].Substring(2, 2));
                        Int16 device_yy = Convert.ToInt16("20" + ddt[1].Substring(4, 2));
                        Int16 device_hh = Convert.ToInt16(ddt[1].Substring(7, 2));
                        Int16 device_mi = Convert.ToInt16(ddt[1].Substring(9, 2));
                        Int16 device_ss = Convert.ToInt16(ddt[1].Substring(11, 2));
                        DateTime dtDevice = new DateTime(device_yy, device_mm, device_dd, device_hh, device_mi, device_ss);
                        TimeSpan tsDiff = dtDevice - dtCorrect;
                    }
                    catch
                    {
                        timeResp = "902^Λάθος απάντηση ημερομηνίας/ώρας από την συσκευή";

                        logMsg = timeResp;
                        addToLog(logFilePath, logMsg);
                    }

                    string corrDate = dtCorrect.ToString("ddMMyy");
                    string corrTime = dtCorrect.ToString("HHmmss");
                    timeResp = set_ESD_Time(esdIp, corrDate, corrTime);

                    logMsg = timeResp;
                    addToLog(logFilePath, logMsg);
                }
            }
            f.Dispose();
        }

        /// <summary>
        /// Tries every culture known to the runtime in enumeration order and keeps the first
        /// successful parse, so an ambiguous date is read the way the first accepting culture reads
        /// it. When no culture accepts the text, it returns false with DateTime.MinValue.
        /// </summary>
        private bool TryParseAnyDate(string dateValue, out DateTime result)
        {
            result = DateTime.MinValue;
            foreach (var culture in CultureInfo.GetCultures(CultureTypes.AllCultures))
            {
                if (DateTime.TryParse(dateValue, culture, DateTimeStyles.None, out result))
                {
                    return true;
                }
            }

            return false;
        }


        // reports

        string getEsdIdAndZ(string fullPath)
        {
            //ID;DATE;TIME;ZNU;TXN;GROSSTOTAL;VATBASE1;VATBASE2;VATBASE3;VATBASE4;VATBASE5;VAT1;VAT2;VAT3;VAT4;PNTEXP;HMACSIGN
            string shortPath = Path.GetFileName(fullPath);
            // Takes characters 0–10 and 17–20 of the file name. For an e file named by
            // writeABEFiles with an 11-character signDate, these are signDate and the four-digit
            // cNo, which are followed by the zno and "_e.txt", so the result is
            // "<signDate>;0007;". A name shorter than 21 characters makes Substring throw, and
            // createReport's per-file catch absorbs that.
            string retVal = shortPath.Substring(0, 11) + ";" + shortPath.Substring(17, 4) + ";";
            return retVal;
        }
        /// <summary>
        /// Overwrites reportPath with one CSV row per selected e file and a final totals row,
        /// written as UTF-8. Only the first line of each file is read and split on ';'. parastCode
        /// "00" selects every file; any other value selects only files whose field 3 equals it.
        /// Fields 6–10 and 11–14 are summed column by column and field 15 separately, all parsed
        /// with the invariant culture, so '.' is the decimal separator.
        /// </summary>
        private void createReport(List<string> efiles, string parastCode, string reportPath)
        {
            // An empty culture name gives the invariant culture.
            CultureInfo ci = new CultureInfo("");
            decimal[] vbases = new decimal[5];
            decimal[] vats = new decimal[4];
            decimal pexp;
            pexp = 0;
            string outLine = "";
            string saveDir = Path.GetDirectoryName(reportPath);
            if (!Directory.Exists(saveDir))
            {
                Directory.CreateDirectory(saveDir);
            }
            StreamWriter repFile = new StreamWriter(reportPath, false, Encoding.UTF8);

            foreach (string efile in efiles)
            {
                bool fileIsValid = false;
                StreamReader er = new StreamReader(efile);
                string readLine = er.ReadLine();
                er.Close();
                string[] parts = readLine.Split(';');
                if (parastCode == "00")
                {
                    fileIsValid = true;
                }
                // Field 3 is read outside the per-file try, so a first line with fewer than four
                // fields throws out of createReport, and the calling report method returns it
                // through makeErrorString.
                if (parts[3] == parastCode)
                {
                    fileIsValid = true;
                }
                if (fileIsValid)
                {
                    try
                    {
                        for(int i = 0; i < 5;i++)
                        {
                            // A file whose amounts fail to parse is skipped by the empty catch and
                            // gets no row.
                            vbases[i] = vbases[i] + Convert.ToDecimal(parts[i + 6], ci);
                        }
                        for (int i = 0; i < 4; i++)
                        {
                            vats[i] = vats[i] + Convert.ToDecimal(parts[i + 11], ci);
                        }
                        pexp = pexp + Convert.ToDecimal(parts[15], ci);

                        outLine = getEsdIdAndZ(efile);
                        // The row is the name-derived id and cNo followed by fields 0–15, leaving
                        // out field 16. Every ';' is then turned into ',', so a comma inside a
                        // field adds a column.
                        for (int i = 0; i < 16; i++)
                        {
                            outLine += parts[i] + ";";
                        }
                        string cvsOutLine = outLine.Replace(';', ',');
                        repFile.WriteLine(cvsOutLine);
                    }
                    catch
                    {
                    }
                }
            }

            // The label and eight separators put the first total in column 8, under field 6 of the
            // rows (two name columns plus fields 0–5); totals use two decimals, so 12.5 becomes
            // 12.50.
            string outLineTotals = "Σύνολα ;;;;;;;;";
            for(int i = 0; i < 5;i++)
            {
                outLineTotals = outLineTotals + vbases[i].ToString("0.00", ci) + ";";
            }
            for (int i = 0; i < 4; i++)
            {
                outLineTotals = outLineTotals + vats[i].ToString("0.00", ci) + ";";
            }
            outLineTotals = outLineTotals + pexp.ToString("0.00", ci);
            string cvsOutLineTotals = outLineTotals.Replace(";", ",");

            repFile.WriteLine(cvsOutLineTotals);
            repFile.Flush();
            repFile.Close();
        }

        // dll methods
        //

        private string set_ESD_Time(string esdIP, string taxDate, string taxTime)
        {
            // Sends "T/<date>/<time>" on a new connection and returns the processed reply;
            // runSendAade passes ddMMyy and HHmmss strings.
            string retVal = "";
            TcpClient tc;
            try
            {
                tc = new TcpClient(esdIP, 80);
                tc.ReceiveTimeout = 10000;  // 10 secs
            }
            catch (Exception e)
            {
                retVal = makeErrorString(e);
                return retVal;
            }

            NetworkStream ns = tc.GetStream();

            byte[] sendBytes = getCommandBytes("T/" + taxDate + "/" + taxTime);
            retVal = sendCommandToStream(ns, sendBytes);

            try
            {
                tc.Dispose();
            }
            catch (Exception e)
            {
                retVal = makeErrorString(e);
                return retVal;
            }
            return retVal;
        }
        /// <summary>
        /// Stops callers while the device clock is earlier than its last Z. It reads the device
        /// time (command "t") and the last Z time (get_ESD_LastZ_Time), both as a reply body like
        /// "ddMMyy/HHmmss" where any single character sits at index 6. If the last Z is more than
        /// 30 minutes ahead, it returns 903; if it is less, it returns 904 with the minutes to
        /// wait, so a Z at 10:20 and a device at 10:05 give 15. Otherwise it returns "0^OK".
        /// </summary>
        private string checkIfDatesAreOk(string esdIp)
        {
            string retVal = "0^OK";
            DateTime dtDevice, dtZ;

            TimeSpan tsDiff;

            // get time and date from device
            string timeResp = get_ESD_Date_Time(esdIp);
            string[] ddt = timeResp.Split('^');

            if (ddt[0] != "0")
            {
                retVal = timeResp;
                return retVal;
            }

            try
            {
                Int16 device_dd = Convert.ToInt16(ddt[1].Substring(0, 2));
                Int16 device_mm = Convert.ToInt16(ddt[1].Substring(2, 2));
                // Two-digit years are read as 20yy.
                Int16 device_yy = Convert.ToInt16("20" + ddt[1].Substring(4, 2));
                Int16 device_hh = Convert.ToInt16(ddt[1].Substring(7, 2));
                Int16 device_mi = Convert.ToInt16(ddt[1].Substring(9, 2));
                Int16 device_ss = Convert.ToInt16(ddt[1].Substring(11, 2));
                dtDevice = new DateTime(device_yy, device_mm, device_dd, device_hh, device_mi, device_ss);
            }
            catch
            {
                retVal = "902^Λάθος απάντηση ημερομηνίας/ώρας από την συσκευή";
                return retVal;
            }

            timeResp = get_ESD_LastZ_Time(esdIp);
            ddt = timeResp.Split('^');

            if (ddt[0] != "0")
            {
                retVal = timeResp;
                return retVal;
            }
            try
            {
                Int16 device_dd = Convert.ToInt16(ddt[1].Substring(0, 2));
                Int16 device_mm = Convert.ToInt16(ddt[1].Substring(2, 2));
                Int16 device_yy = Convert.ToInt16("20" + ddt[1].Substring(4, 2));
                Int16 device_hh = Convert.ToInt16(ddt[1].Substring(7, 2));
                Int16 device_mi = Convert.ToInt16(ddt[1].Substring(9, 2));
                Int16 device_ss = Convert.ToInt16(ddt[1].Substring(11, 2));
                dtZ = new DateTime(device_yy, device_mm, device_dd, device_hh, device_mi, device_ss);
            }
            catch
            {
                retVal = "902^Λάθος απάντηση ημερομηνίας/ώρας από την συσκευή";
                return retVal;
            }

            tsDiff = dtDevice - dtZ;
            if (dtZ > dtDevice)
            {
                if (Math.Abs(tsDiff.TotalMinutes) > 30)
                {
                    retVal = "903^Διαφορά ώρας μεγαλύτερη από 30 λεπτά, καλέστε τεχνικό.";
                    return retVal;
                }
                else
                {
                    // Minutes is the minutes component of the span; within the 30-minute limit it
                    // equals the whole minutes of the gap.
                    retVal = "904^Υπάρχει μεταγενέστερη έκδοση Ζ. Περιμένετε " + Math.Abs(tsDiff.Minutes).ToString() + " λεπτά.";
                    return retVal;
                }
            }

            return retVal;
        }


        #region aade
        /// <summary>
        /// Sends the one-character command "?" on a new connection to port 80 and returns the
        /// processed reply; failures to connect or to close come back as makeErrorString results.
        /// </summary>
        [ComVisible(true)]
        public string get_ESD_Status(string esdIP)
        {
            string retVal = "";
            TcpClient tc;
            try
            {
                tc = new TcpClient(esdIP, 80);
                tc.ReceiveTimeout = 10000;  // 10 secs
            }
            catch (Exception e)
            {
                retVal = makeErrorString(e);
                return retVal;
            }

            NetworkStream ns = tc.GetStream();

            byte[] sendBytes = getCommandBytes("?");
            retVal = sendCommandToStream(ns, sendBytes);

            try
            {
                tc.Dispose();
            }
            catch (Exception e)
            {
                retVal = makeErrorString(e);
                return retVal;
            }
            return retVal;
        }
        /// <summary>
        /// Same pattern with the command "a"; get_Signature uses the text after "0^" as the
        /// device's folder name.
        /// </summary>
        [ComVisible(true)]
        public string get_ESD_Id(string esdIP)
        {
            string retVal = "";
            TcpClient tc;
            try
            {
                tc = new TcpClient(esdIP, 80);
                tc.ReceiveTimeout = 10000;  // 10 secs
            }
            catch (Exception e)
            {
                retVal = makeErrorString(e);
                return retVal;
            }

            NetworkStream ns = tc.GetStream();

            byte[] sendBytes = getCommandBytes("a");
            retVal = sendCommandToStream(ns, sendBytes);

            try
            {
                tc.Dispose();
            }
            catch (Exception e)
            {
                retVal = makeErrorString(e);
                return retVal;
            }
            return retVal;
        }
        /// <summary>
        /// Same pattern with the command "t"; checkIfDatesAreOk and runSendAade read the date and
        /// time out of its reply.
        /// </summary>
        [ComVisible(true)]
        public string get_ESD_Date_Time(string esdIP)
        {
            string retVal = "";
            TcpClient tc;
            try
            {
                tc = new TcpClient(esdIP, 80);
                tc.ReceiveTimeout = 10000;  // 10 secs
            }
            catch (Exception e)
            {
                retVal = makeErrorString(e);
                return retVal;
            }

            NetworkStream ns = tc.GetStream();

            byte[] sendBytes = getCommandBytes("t");
            retVal = sendCommandToStream(ns, sendBytes);

            try
            {
                tc.Dispose();
            }
            catch (Exception e)
            {
                retVal = makeErrorString(e);
                return retVal;
            }
            return retVal;
        }
        /// <summary>
        /// Sends two commands on one connection. Field 0 of the "Z" reply becomes n in "R/n", and
        /// fields 2 and 3 of that second reply are joined as "0^f2/f3", the layout
        /// checkIfDatesAreOk parses. A reply that does not start with "0" is returned unchanged
        /// after the connection is closed.
        /// </summary>
        [ComVisible(true)]
        public string get_ESD_LastZ_Time(string esdIP)
        {
            string retVal = "";
            TcpClient tc;
            try
            {
                tc = new TcpClient(esdIP, 80);
                tc.ReceiveTimeout = 10000;  // 10 secs
            }
            catch (Exception e)
            {
                retVal = makeErrorString(e);
                return retVal;
            }

            NetworkStream ns = tc.GetStream();

            byte[] sendBytes = getCommandBytes("Z");
            string rStr = sendCommandToStream(ns, sendBytes);

            string[] rRet = rStr.Split('^');
            if (rRet[0] != "0")
            {
                tc.Dispose();
                return rStr;
            }

            string[] statsArray = rRet[1].Split('/');

            string cmdZ = "R/" + statsArray[0];
            sendBytes = getCommandBytes(cmdZ);
            rStr = sendCommandToStream(ns, sendBytes);

            rRet = rStr.Split('^');
            if (rRet[0] != "0")
            {
                tc.Dispose();
                return rStr;
            }

            string[] zArray = rRet[1].Split('/');

            retVal = zArray[2] + "/" + zArray[3];

            try
            {
                tc.Dispose();
            }
            catch (Exception e)
            {
                retVal = makeErrorString(e);
                return retVal;
            }
            retVal = "0^" + retVal;
            return retVal;
        }
        /// <summary>
        /// Has the device sign a text, then records the result as a, b and e files. After
        /// checkIfDatesAreOk passes and eData has exactly 17 ';' fields, the device id names a
        /// folder under pathABC. On one connection, the text is sent in "@/" blocks between "{/0"
        /// and "}", then eData without its semicolons between "{/2" and "}". The replies to the two
        /// closing commands go to writeABEFiles. The first reply not starting with "0" ends the
        /// sequence and is returned as it is.
        /// </summary>
        [ComVisible(true)]
        public string get_Signature(string esdIP, string pathABC, string signatureText, string eData)
        {
            string retVal = "";
            string cmdDevId = "";
            string efisrtResp = "";
            string esecondResp = "";
            string hmacSing = "";
            string signText = signatureText;
            retVal = checkIfDatesAreOk(esdIP);
            string[] retParts = retVal.Split('^');
            if (retParts[0] != "0")
            {
                return retVal;
            }
            byte[] sendBytes;
            string[] eParts = eData.Split(';');
            // The count is of ';'-separated fields, so a record with 16 separators passes, and the
            // message reports how many were found.
            if (eParts.Length != 17)
            {
                retVal = "901^Λάθος αριθμός παραμέτρων στην γραμμή e. Απαιτούνται 17 παράμετροι και βρέθηκαν: " + eParts.Length;
                return retVal;
            }
            else
            {
                hmacSing = eData.Replace(";", "");
            }

            try
            {
                if (!Directory.Exists(pathABC))
                {
                    Directory.CreateDirectory(pathABC);
                }
            }
            catch (Exception e)
            {
                retVal = makeErrorString(e);
                return retVal;
            }

            string timeResp = get_ESD_Date_Time(esdIP);
            string[] ddt = timeResp.Split('^');

            timeResp = get_ESD_Id(esdIP);
            ddt = timeResp.Split('^');

            if (ddt[0] != "0")
            {
                retVal = timeResp;
                return retVal;
            }

            cmdDevId = ddt[1];

            string pathABCSerno = pathABC + "\\" + cmdDevId;

            try
            {
                if (!Directory.Exists(pathABCSerno))
                {
                    Directory.CreateDirectory(pathABCSerno);
                }
            }
            catch (Exception e)
            {
                retVal = makeErrorString(e);
                return retVal;
            }

            // fire up the data to the device


            List<string> parts = new List<string>();

            // Splits the text into blocks of numberOfBlockBytes characters: 1200 characters give
            // 500, 500 and 200; exactly 1000 give two blocks with no empty third; an empty text
            // sends no "@/" block at all.
            while (signatureText.Length > 0)
            {
                if (signatureText.Length < (numberOfBlockBytes))
                {
                    parts.Add(signatureText);
                    signatureText = "";
                }
                else
                {
                    parts.Add(signatureText.Substring(0, numberOfBlockBytes));
                    signatureText = signatureText.Substring(numberOfBlockBytes);
                }
            }

            TcpClient tc;
            try
            {
                tc = new TcpClient(esdIP, 80);
                tc.ReceiveTimeout = 10000;  // 10 secs
            }
            catch (Exception e)
            {
                retVal = makeErrorString(e);
                return retVal;
            }

            NetworkStream ns = tc.GetStream();

            // Each step must answer with a reply processed to "0^…"; the reply to each closing "}"
            // is kept for writeABEFiles.
            sendBytes = getCommandBytes("{/0");
            retVal = sendCommandToStream(ns, sendBytes);
            retParts = retVal.Split('^');
            if (retParts[0] != "0")
            {
                tc.Dispose();
                return retVal;
            }

            foreach (string part in parts)
            {
                string cmd = "@/" + part;
                sendBytes = getSignatureBytes(cmd);
                retVal = sendCommandToStream(ns, sendBytes);
                retParts = retVal.Split('^');
                if (retParts[0] != "0")
                {
                    tc.Dispose();
                    return retVal;
                }
            }

            sendBytes = getCommandBytes("}");
            retVal = sendCommandToStream(ns, sendBytes);
            retParts = retVal.Split('^');
            if (retParts[0] != "0")
            {
                tc.Dispose();
                return retVal;
            }

            efisrtResp = retVal;

            sendBytes = getCommandBytes("{/2");
            retVal = sendCommandToStream(ns, sendBytes);
            retParts = retVal.Split('^');
            if (retParts[0] != "0")
            {
                tc.Dispose();
                return retVal;
            }

            string cmd1 = "@/" + hmacSing;
            sendBytes = getSignatureBytes(cmd1);
            retVal = sendCommandToStream(ns, sendBytes);
            retParts = retVal.Split('^');
            if (retParts[0] != "0")
            {
                tc.Dispose();
                return retVal;
            }

            sendBytes = getCommandBytes("}");
            retVal = sendCommandToStream(ns, sendBytes);
            retParts = retVal.Split('^');
            if (retParts[0] != "0")
            {
                tc.Dispose();
                return retVal;
            }

            esecondResp = retVal;

            // save the files
            retVal = writeABEFiles(pathABCSerno, signText, eData, efisrtResp, esecondResp);

            tc.Dispose();
            return retVal;
        }
        /// <summary>
        /// Builds a report from e files whose names carry a day within the range. fmDate and toDate
        /// are yyyyMMdd strings. They are validated, swapped if reversed, and each day from the
        /// earlier to the later inclusive is searched under pathABC and all its subfolders. The
        /// pattern matches names built by writeABEFiles, with serno in the signDate position and
        /// the reordered zdate groups in the yyMMdd position. Returns 905 when no file matches.
        /// </summary>
        [ComVisible(true)]
        public string getReportFmToDates(string pathABC, string serno, string fmDate, string toDate, string parastCode, string repPath)
        {
            List<string> efiles = new List<string>();
            string retVal = "";
            DateTime fromDate, untillDate;
            string dateVal1 = fmDate.Substring(6, 2) + "/" + fmDate.Substring(4, 2) + "/" + fmDate.Substring(0, 4);
            try
            {
                fromDate = DateTime.ParseExact(dateVal1, "dd/MM/yyyy", CultureInfo.InvariantCulture);
            }
            catch
            {
                retVal = "902^Το πεδίο από ημερομηνία, είναι λάθος.";
                return retVal;
            }
            string dateVal2 = toDate.Substring(6, 2) + "/" + toDate.Substring(4, 2) + "/" + toDate.Substring(0, 4);
            try
            {
                untillDate = DateTime.ParseExact(dateVal2, "dd/MM/yyyy", CultureInfo.InvariantCulture);
            }
            catch
            {
                retVal = "902^Το πεδίο έως ημερομηνία, είναι λάθος.";
                return retVal;
            }

            if (untillDate < fromDate)
            {
                fmDate = untillDate.ToString("yyyy-MM-dd");
                toDate = fromDate.ToString("yyyy-MM-dd");
            }
            else
            {
                fmDate = fromDate.ToString("yyyy-MM-dd");
                toDate = untillDate.ToString("yyyy-MM-dd");
            }

            // Round-tripping through yyyy-MM-dd leaves both values at midnight of the chosen days,
            // so the loop below steps whole days.
            fromDate = DateTime.Parse(fmDate);
            untillDate = DateTime.Parse(toDate);
            try
            {
                DateTime cDate = fromDate;
                do
                {
                    // For serno "SN", the pattern is "SN", then the day as yyMMdd, then eight
                    // single-character wildcards standing for cNo and zno, then "_e.txt".
                    string fPatt = string.Format("{0}{1}????????_e.txt", serno, cDate.ToString("yyMMdd"));
                    string[] files = Directory.GetFiles(pathABC, fPatt, SearchOption.AllDirectories);
                    foreach (string fname in files)
                    {
                        efiles.Add(fname);
                    }

                    cDate = cDate.AddDays(1);
                } while (cDate <= untillDate);

                if (efiles.Count == 0)
                {
                    retVal = "905^Δεν βρέθηκαν εγγραφές για την αναφορά";
                }
                else
                {
                    try
                    {
                        createReport(efiles, parastCode, repPath);
                        retVal = "0^OK";
                    }
                    catch (Exception e)
                    {
                        retVal = makeErrorString(e);
                        return retVal;
                    }
                }
            }
            catch (Exception e)
            {
                retVal = makeErrorString(e);
            }
            return retVal;
        }
        /// <summary>
        /// Collects every e file from pathABC\devSerNo\Z&lt;n&gt; for each n from fmZno to toZno
        /// inclusive, in that order. Both values must parse as Int16. A reversed range is swapped,
        /// so 5 and 3 scan Z3, Z4 and Z5, and missing folders are skipped. Folder names are built
        /// from the integer, so Z7 is found but Z0007 is not.
        /// </summary>
        [ComVisible(true)]
        public string getReportFmToZno(string pathABC, string devSerNo, string fmZno, string toZno, string parastCode, string repPath)
        {
            List<string> efiles = new List<string>();
            string retVal = "";
            Int16 iFmZno;
            Int16 iToZno;
            string devPath = pathABC + "\\" + devSerNo;
            string zpath = "";
            try
            {
                iFmZno = Convert.ToInt16(fmZno);
            }
            catch
            {
                retVal = "903^Το πεδίο από Ζ, είναι λάθος.";
                return retVal;
            }
            try
            {
                iToZno = Convert.ToInt16(toZno);
            }
            catch
            {
                retVal = "903^Το πεδίο έως Ζ, είναι λάθος.";
                return retVal;
            }

            if (iToZno < iFmZno)
            {
                Int16 hlp = iFmZno;
                iFmZno = iToZno;
                iToZno = hlp;
            }

            string fPatt = "*_e.txt";

            for (int contZ = iFmZno; contZ < (iToZno + 1); contZ++)
            {
                zpath = devPath + "\\Z" + contZ.ToString();
                if (Directory.Exists(zpath))
                {
                    string[] files = Directory.GetFiles(zpath, fPatt);
                    foreach (string fname in files)
                    {
                        efiles.Add(fname);
                    }
                }
            }

            if (efiles.Count == 0)
            {
                retVal = "905^Δεν βρέθηκαν εγγραφές για την αναφορά";
            }
            else
            {
                try
                {
                    createReport(efiles, parastCode, repPath);
                    retVal = "0^OK";
                }
                catch (Exception e)
                {
                    retVal = makeErrorString(e);
                    return retVal;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Closes a Z on the device and starts its upload in the background. After
        /// checkIfDatesAreOk, it sends "x/2///", then "Z/" until the reply stops starting with "1",
        /// then "R/&lt;first field of the Z reply&gt;/". Fields 2–7 of that last reply give the c
        /// and d file contents, name parts, device id and closing number for writeCDFiles. It
        /// returns "0^" with a Greek start message once runSendAade is running on a new thread,
        /// without waiting for the upload.
        /// </summary>
        [ComVisible(true)]
        public string issueZReport(string esdIP, string PathABC, string aadeServerUrl, string aadeAESKey)
        {
            string retVal = "";
            string zResp = "";
            string cmdDevId = "x/2///";
            string cmdz = "";
            string cmdDateTime = "";
            string devId = "";
            retVal = checkIfDatesAreOk(esdIP);
            if (retVal.Split('^')[0] != "0")
            {
                return retVal;
            }

            //get the data
            TcpClient tc;
            try
            {
                tc = new TcpClient(esdIP, 80);
                tc.ReceiveTimeout = 10000;  // 10 secs
            }
            catch (Exception e)
            {
                retVal = makeErrorString(e);
                return retVal;
            }

            NetworkStream ns = tc.GetStream();

            byte[] sendBytes = getCommandBytes(cmdDevId);
            retVal = sendCommandToStream(ns, sendBytes);

            if (retVal.StartsWith("0"))
            {
                do
                {
                    cmdz = "Z/";
                    byte[] getZCmd = getCommandBytes(cmdz);
                    zResp = sendCommandToStream(ns, getZCmd);
                    // Code 14 from getErrorString ("14^Busy", device status 0E) starts with "1",
                    // so "Z/" is repeated every 500 ms for as long as the device keeps giving that
                    // code.
                    if (zResp.StartsWith("1")) Thread.Sleep(500);
                } while (zResp.StartsWith("1"));

                string[] respArr = zResp.Split('^');
                if (respArr[0] == "0")
                {
                    devId = respArr[1].Split('/')[0];
                    cmdDateTime = "R/" + devId + "/";
                    byte[] getZCmdDtTm = getCommandBytes(cmdDateTime);
                    respArr = sendCommandToStream(ns, getZCmdDtTm).Split('^');

                    if (respArr[0] == "0")
                    {
                        string[] zParts = respArr[1].Split('/');
                        string salesDate = zParts[2];
                        string salesTime = zParts[3];
                        string taxDate = zParts[4];
                        string taxTime = zParts[5];
                        string zDevId = zParts[6];
                        string closingNo = zParts[7];

                        // The c and d files go in the same PathABC\<device id>\Z<closing number>
                        // folder that runSendAade then processes.
                        string pathABCSernoClosure = PathABC + "\\" + zDevId + "\\Z" + closingNo;
                        retVal = writeCDFiles(pathABCSernoClosure, taxDate, taxTime, salesDate, salesTime, zDevId, closingNo);
                        if (retVal.Split('^')[0] != "0")
                        {
                            tc.Dispose();
                            return retVal;
                        }
                        string pathABCSernoZno = PathABC + "\\" + zDevId + "\\Z" + closingNo.Trim();
                        ThreadStart childref = delegate
                        {
                            runSendAade(closingNo, esdIP, pathABCSernoZno, aadeServerUrl, aadeAESKey);
                        };
                        // A new Thread is a foreground thread by default, so the host process
                        // stays alive until runSendAade finishes; the connection here is closed
                        // independently because runSendAade opens its own connections.
                        Thread childThread = new Thread(childref);
                        childThread.Start();
                    }
                    else
                    {
                        tc.Dispose();
                        return string.Join("^", respArr);
                    }
                }
                else
                {
                    tc.Dispose();
                    return zResp;
                }
            }
            else
            {
                tc.Dispose();
                return retVal;
            }

            try
            {
                tc.Dispose();
            }
            catch (Exception e)
            {
                retVal = makeErrorString(e);
                return retVal;
            }

            // Success here means only that the upload thread was started; the upload's outcome is
            // recorded in aade.log.
            retVal = "0^Εκκίνηση διαδικασίας αποστολής";
            return retVal;
        }

        #endregion
    }
}
