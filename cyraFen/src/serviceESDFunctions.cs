/*
 * Drives a device over the connection held in ebc. SD_DeviceOpen connects once to esdIP on port
 * 80, and each SDFN_ method or SetHeadrData encodes a short text command, sends it and retries up
 * to Maxtries times while the reply is "NOCONNECTION" or LookForBusy flags it. Replies are
 * '/'-separated fields whose first field is a hexadecimal code. LookForBusy, LoockForFatal,
 * LookForAdmin and CheckOtherErrors classify that code against cmderr, and the last three set
 * strMessage. SD_DeviceOpen is the only member here that connects ebc, so it runs before the
 * senders. With testMode set, nothing is sent: senders report success, most with the stub reply
 * "00/00/00/00/00".
 */
using System;
using System.Text;

namespace cyraFen
{
    public class serviceESDFunctions
    {
        /// <summary>
        /// Connection object that every command in this class goes through; each instance creates
        /// its own, so separate instances do not share it.
        /// </summary>
        pelsaViaClass ebc = new pelsaViaClass();

        /// <summary>
        /// Address handed to connectDevice by SD_DeviceOpen; it must be set before opening.
        /// </summary>
        public String esdIP;
        /// <summary>
        /// User message written by LoockForFatal, LookForAdmin or CheckOtherErrors; it is never
        /// cleared here, so it can still hold text from an earlier reply.
        /// </summary>
        public String strMessage;
        public int InRecover;
        /// <summary>
        /// Set to 4 by CheckOtherErrors for an unrecognised code; nothing in this class resets it.
        /// </summary>
        public int ErrorNo;
        /// <summary>
        /// Becomes true after a successful connect, after which SD_DeviceOpen skips reconnecting
        /// until something sets it false again.
        /// </summary>
        public bool activated = false;
        /// <summary>
        /// When true, no device traffic happens: senders return 0 at once and the Look methods
        /// return false.
        /// </summary>
        public bool testMode = false;

        /// <summary>
        /// Attempt limit for each sender's retry loop; at zero or below the loop never runs, and
        /// the sender returns -1 with an empty reply.
        /// </summary>
        public int Maxtries = 10;

        /// <summary>
        /// Returns 0 when connected, when already activated or in test mode, and -2 when
        /// connectDevice answers anything but the exact text "CONNECTED".
        /// </summary>
        public int SD_DeviceOpen()
        {
            if (!testMode)
            {
                if (!activated)
                {
                    String esdResponse = "";
                    int port = 80;

                    // The port is fixed at 80; only the address varies.
                    esdResponse = ebc.connectDevice(esdIP, port);


                    if (esdResponse == "CONNECTED")
                    {
                        activated = true;
                        return 0;
                    }
                    else
                    {
                        activated = false;
                        return -2;
                    }
                }
                // Already activated, so no new connection attempt is made and success is reported.
                return 0;

            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns true when the reply should be retried: either it has fewer than three
        /// '/'-separated fields, or its first field's hex value is one of the listed cmderr codes.
        /// For example, "0/1" has two fields and counts as busy without being parsed.
        /// </summary>
        public bool LookForBusy(String replyStr)
        {
            bool retVal = false;
            int retRepl;
            String[] strTempSplit;

            // The split runs before the testMode check, so a null reply throws even in test mode.
            strTempSplit = replyStr.Split('/');
            if (!testMode)
            {
                // A short reply is reported as busy, so the sender retries it instead of accepting
                // it.
                if (strTempSplit.Length < 3)
                    retVal = true;
                else
                {
                    // The first field is read as hexadecimal, so "1A" gives 26; a non-hex field
                    // makes Convert.ToInt32 throw FormatException, which is not caught here.
                    retRepl = Convert.ToInt32(strTempSplit[0], 16);

                    switch (retRepl)
                    {

                        case (int)cmderr.CMDERR_NUMFIELDS:
                        case (int)cmderr.CMDERR_FIELDLONG:
                        case (int)cmderr.CMDERR_FIELDSMALL:
                        case (int)cmderr.CMDERR_FIELDSIZE:
                        case (int)cmderr.CMDERR_FIELDCHECK:
                        case (int)cmderr.CMDERR_BADREQ:
                        case (int)cmderr.CMDERR_BUSY:
                        case (int)cmderr.CMDERR_ISPRINTING:
                        case (int)cmderr.CMDERR_PRNBUSY:
                        case (int)cmderr.CMDERR_TEMPHIGH:
                        case (int)cmderr.CMDERR_ISPRNISBUSY:
                            retVal = true;
                            break;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns true for a reply under three fields or for any code in the fatal groups below;
        /// each fatal code also writes strMessage, but a short reply leaves strMessage as it was.
        /// </summary>
        public bool LoockForFatal(String replyStr)
        {
            bool retVal = false;
            int retRepled = 0;
            String[] strTempSplit;

            strTempSplit = replyStr.Split('/');
            if (!testMode)
            {

                if (strTempSplit.Length < 3)
                    retVal = true;
                else
                {
                    retRepled = Convert.ToInt32(strTempSplit[0], 16);

                    switch (retRepled)
                    {
                        // These codes reach break with retVal still false, so they are reported as
                        // not fatal, the same as an unlisted code.
                        case (int)cmderr.CMDERR_NODATA:
                        case (int)cmderr.CMDERR_NOSIGNATURE:
                        case (int)cmderr.CMDERR_RCVROPEN:
                        case (int)cmderr.CMDERR_NORESET:
                            break;
                        // These four codes share one message.
                        case (int)cmderr.CMDERR_NONRTCJUMPER:
                        case (int)cmderr.CMDERR_RTCDATA:
                        case (int)cmderr.CMDERR_PRINTEROFFLINE:
                        case (int)cmderr.CMDERR_FISCALOFFLINE:
                            retVal = true;
                            this.strMessage = "Η ΦΜ δεν λειτουργεί.\r\n" + "Επικοινωνία με την τεχνική υποστήριξη";
                            break;
                        case (int)cmderr.CMDERR_FATAL:
                            retVal = true;
                            this.strMessage = "Η ΕΑΦΔΣΣ χρειάζεται συντήρηση" + "\r\nΕπικοινωνία με την τεχνική υποστήριξη";
                            break;
                        case (int)cmderr.CMDERR_FISCALFULL:
                            retVal = true;
                            this.strMessage = "Η ΦΜ γέμισε.\r\nΕπικοινωνία με την τεχνική υποστήριξη";
                            break;
                        case (int)cmderr.CMDERR_BATTERYBAD:
                            retVal = true;
                            this.strMessage = "Πρόβλημα στην εσωτερική μπαταρία" + "\r\nΕπικοινωνία με την τεχνική υποστήριξη";
                            break;
                        case (int)cmderr.CMDERR_BADRTC:
                            retVal = true;
                            this.strMessage = "Εσωτερικό πρόβλημα RTC" + "\r\nΕπικοινωνία με την τεχνική υποστήριξη";
                            break;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Follows the same pattern as LoockForFatal for another set of codes: a short reply
        /// returns true without a message, the two Z codes return false, and the rest return true
        /// with a Greek message in strMessage.
        /// </summary>
        public bool LookForAdmin(String replyStr)
        {
            bool retVal = false;
            int retRepl = 0;

            String[] strTempSplit;

            strTempSplit = replyStr.Split('/');
            if (!testMode)
            {
                if (strTempSplit.Length < 3)
                    retVal = true;
                else
                {
                    retRepl = Convert.ToInt32(strTempSplit[0], 16);

                    switch (retRepl)
                    {
                        // Listed only to return false, which is the same result as an unlisted
                        // code.
                        case (int)cmderr.CMDERR_ZNUMERR:
                        case (int)cmderr.CMDERR_ZRECORDBAD:
                            break;
                        case (int)cmderr.CMDERR_INTOMENU:
                            retVal = true;
                            this.strMessage = "Η ΕΑΦΔΣΣ χρησιμοποιείται από το πληκτρολόγιο.\r\nΑφού τελειώσει, πατήστε OK.";
                            break;
                        case (int)cmderr.CMDERR_PAPEREND:
                            retVal = true;
                            this.strMessage = "Τέλος χαρτιού στην ΕΑΦΔΣΣ.\r\n" +
                                                                       "Προσθέστε χαρτί και πιέστε OK";

                            break;
                        // CMDERR_TAKEZ, CMDERR_DAYFULL, CMDERR_DATEWARNING and CMDERR_DAYOPEN all
                        // set identical message text.
                        case (int)cmderr.CMDERR_TAKEZ:
                            retVal = true;
                            this.strMessage = "Ανοικτή ημέρα. Εκδόστε Ζ..\r\n" +
                                                                            "Επαναλαβατε τη διαδικασία.";

                            break;
                        case (int)cmderr.CMDERR_DAYFULL:
                            retVal = true;
                            this.strMessage = "Ανοικτή ημέρα. Εκδόστε Ζ..\r\n" +
                                                                           "Επαναλαβατε τη διαδικασία.";
                            break;
                        case (int)cmderr.CMDERR_DATEWARNING:
                            retVal = true;
                            this.strMessage = "Ανοικτή ημέρα. Εκδόστε Ζ..\r\n" +
                                                                           "Επαναλαβατε τη διαδικασία.";
                            break;
                        case (int)cmderr.CMDERR_DAYOPEN:
                            retVal = true;
                            this.strMessage = "Ανοικτή ημέρα. Εκδόστε Ζ..\r\n" +
                                                                           "Επαναλαβατε τη διαδικασία.";
                            break;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns 0 when the first field's hex code is CMDERR_NONE and 1 for every other code
        /// after storing a message. Unlike the Look methods it does not check the field count, so
        /// input with no '/' is parsed whole.
        /// </summary>
        public int CheckOtherErrors(String data)
        {
            String[] strSet;
            int Rc;
            strSet = data.Split('/');
            // Parsing runs before the testMode check, so malformed data throws FormatException
            // even in test mode.
            Rc = Convert.ToInt32(strSet[0], 16);

            if (!testMode)
            {
                switch (Rc)
                {
                    case (int)cmderr.CMDERR_NONE:
                        return 0;
                    case (int)cmderr.CMDERR_INPROGRESS:
                        this.strMessage = "ERROR:" + cmderr.CMDERR_INPROGRESS;
                        break;
                    case (int)cmderr.CMDERR_RCVROPEN:
                        this.strMessage = "ERROR:" + cmderr.CMDERR_RCVROPEN;
                        break;
                    case (int)cmderr.CMDERR_NORESET:
                        this.strMessage = "ERROR:" + cmderr.CMDERR_NORESET;
                        break;
                    default:
                        // ErrorNo changes only for unrecognised codes; the three named cases leave
                        // it as it was.
                        ErrorNo = 4;
                        this.strMessage = "Μη αναμενόμενη απάντηση από την ΕΑΦΔΣΣ";
                        break;
                }
            }
            else
            {
                // In test mode, any data that parses is reported as having no error.
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Sends "?" and retries while the connection is missing or LookForBusy flags the reply. It
        /// returns 0 with the device reply in replyStr, or -1 after Maxtries failed attempts with
        /// the last reply kept; with Maxtries at 10, ten busy replies give -1. Later senders follow
        /// this same retry pattern.
        /// </summary>
        public int SDFN_GetStatus(out string replyStr)
        {
            int retVal = -1;
            int tries = 0;

            replyStr = "";

            if (!testMode)
            {
                while (tries < Maxtries)
                {
                    byte[] Cmd = System.Text.Encoding.Default.GetBytes("?");
                    // Each pass re-encodes and resends the same command, with no delay between
                    // attempts.
                    replyStr = ebc.sendCommandToDevice(Cmd);

                    // The literal "NOCONNECTION" is checked before LookForBusy, which would
                    // otherwise also flag it as a one-field reply; either path costs one try.
                    if (replyStr == "NOCONNECTION")
                    {
                        retVal = -1;
                        tries++;
                    }
                    else if (LookForBusy(replyStr))
                    {
                        // A busy reply counts against Maxtries and leaves retVal at its initial
                        // -1, so running out of tries on busy replies also returns -1.
                        tries++;
                    }
                    else
                    {
                        retVal = 0;
                        break;
                    }
                }
            }
            else
            {
                // Stub reply with five fields whose first field parses to code 0.
                replyStr = "00/00/00/00/00";
                retVal = 0;
            }
            // Stays -1 unless a non-busy reply broke out of the loop.
            return retVal;
        }

        /// <summary>
        /// Sends "Z" under the same retry pattern as SDFN_GetStatus.
        /// </summary>
        public int SDFN_Read_Last_ESD_Data(out string replyStr)
        {
            int retVal = -1;
            int tries = 0;

            replyStr = "";

            if (!testMode)
            {
                while (tries < Maxtries)
                {
                    byte[] Cmd = System.Text.Encoding.Default.GetBytes("Z");
                    replyStr = ebc.sendCommandToDevice(Cmd);

                    if (replyStr == "NOCONNECTION")
                    {
                        retVal = -1;
                        tries++;
                    }
                    else if (LookForBusy(replyStr))
                    {
                        tries++;
                    }
                    else
                    {
                        retVal = 0;
                        break;
                    }
                }
            }
            else
            {
                replyStr = "00/00/00/00/00";
                retVal = 0;
            }
            return retVal;
        }

        /// <summary>
        /// Sends the caller's command text unchanged under the same retry pattern. Only busy codes
        /// are screened, so a reply carrying a fatal or admin code still returns 0, and the caller
        /// checks it with LoockForFatal or LookForAdmin.
        /// </summary>
        public int SDFN_BeginBlock(String commnd, out String replyStr)
        {
            int retVal = -1;
            int tries = 0;

            replyStr = "";
            if (!testMode)
            {
                while (tries < Maxtries)
                {
                    // Encoding.Default decides the bytes, so any non-ASCII text is encoded
                    // according to the platform's default encoding.
                    byte[] Cmd = System.Text.Encoding.Default.GetBytes(commnd);
                    replyStr = ebc.sendCommandToDevice(Cmd);

                    if (replyStr == "NOCONNECTION")
                    {
                        retVal = -1;
                        tries++;
                    }
                    else if (LookForBusy(replyStr))
                    {
                        tries++;
                    }
                    else
                    {
                        retVal = 0;
                        break;
                    }
                }
            }
            else
            {
                replyStr = "00/00/00/00/00";
                retVal = 0;
            }
            return retVal;
        }

        /// <summary>
        /// Sends the given bytes as they are, with no encoding step, and resends the whole array on
        /// each retry.
        /// </summary>
        public int SDFN_DataBlock(byte[] data, out String replyStr)
        {
            int retVal = -1;
            int tries = 0;
            replyStr = "";
            if (!testMode)
            {
                while (tries < Maxtries)
                {
                    replyStr = ebc.sendCommandToDevice(data);

                    if (replyStr == "NOCONNECTION")
                    {
                        retVal = -1;
                        tries++;
                    }
                    else if (LookForBusy(replyStr))
                    {
                        tries++;
                    }
                    else
                    {
                        retVal = 0;
                        break;
                    }
                }
            }
            else
            {
                replyStr = "00/00/00/00/00";
                retVal = 0;
            }
            return retVal;
        }

        /// <summary>
        /// Sends "}" under the same retry pattern.
        /// </summary>
        public int SDFN_EndBlock(out String replyStr)
        {
            int retVal = -1;
            int tries = 0;

            replyStr = "";
            if (!testMode)
            {
                while (tries < Maxtries)
                {
                    byte[] Cmd = System.Text.Encoding.Default.GetBytes("}");
                    replyStr = ebc.sendCommandToDevice(Cmd);

                    if (replyStr == "NOCONNECTION")
                    {
                        retVal = -1;
                        tries++;
                    }
                    else if (LookForBusy(replyStr))
                    {
                        tries++;
                    }
                    else
                    {
                        retVal = 0;
                        break;
                    }
                }
            }
            else
            {
                replyStr = "00/00/00/00/00";
                retVal = 0;
            }
            return retVal;
        }

        /// <summary>
        /// Sends "^" under the same retry pattern.
        /// </summary>
        public int SDFN_Cancel(out String replyStr)
        {
            int retVal = -1;
            int tries = 0;

            replyStr = "";
            if (!testMode)
            {
                while (tries < Maxtries)
                {
                    byte[] Cmd = System.Text.Encoding.Default.GetBytes("^");
                    replyStr = ebc.sendCommandToDevice(Cmd);

                    if (replyStr == "NOCONNECTION")
                    {
                        retVal = -1;
                        tries++;
                    }
                    else if (LookForBusy(replyStr))
                    {
                        tries++;
                    }
                    else
                    {
                        retVal = 0;
                        break;
                    }
                }
            }
            else
            {
                replyStr = "00/00/00/00/00";
                retVal = 0;
            }
            return retVal;
        }

        /// <summary>
        /// Sends the fixed command "x/2////" under the same retry pattern.
        /// </summary>
        public int SDFN_IssueZ(out string replyStr)
        {
            int retVal = -1;
            int tries = 0;

            replyStr = "";
            if (!testMode)
            {
                while (tries < Maxtries)
                {
                    byte[] Cmd = System.Text.Encoding.Default.GetBytes("x/2////");
                    replyStr = ebc.sendCommandToDevice(Cmd);

                    if (replyStr == "NOCONNECTION")
                    {
                        retVal = -1;
                        tries++;
                    }
                    else if (LookForBusy(replyStr))
                    {
                        tries++;
                    }
                    else
                    {
                        retVal = 0;
                        break;
                    }
                }
            }
            else
            {
                replyStr = "00/00/00/00/00";
                retVal = 0;
            }
            return retVal;
        }

        /// <summary>
        /// Reads its testMode parameter, which hides the field of the same name, so the caller
        /// chooses test behaviour per call; otherwise it sends "a" under the same retry pattern.
        /// </summary>
        public int SDFN_ReadIDDevice(out String replyStr, bool testMode)
        {
            int retVal = -1;
            int tries = 0;

            replyStr = "";
            if (!testMode)
            {
                while (tries < Maxtries)
                {
                    byte[] Cmd = System.Text.Encoding.Default.GetBytes("a");
                    replyStr = ebc.sendCommandToDevice(Cmd);

                    if (replyStr == "NOCONNECTION")
                    {
                        retVal = -1;
                        tries++;
                    }
                    else if (LookForBusy(replyStr))
                    {
                        tries++;
                    }
                    else
                    {
                        retVal = 0;
                        break;
                    }
                }
            }
            else
            {
                retVal = 0;
                replyStr = "00/00/00/00/00";
            }
            return retVal;
        }

        /// <summary>
        /// Builds a space-separated string: bSignature, then wDailyNo with format 0000 (a numeric 7
        /// becomes "0007"), then dwProgressiveNo with format 00000000 (123 becomes "00000123"),
        /// then day, month, year, hour and minute run together, then strDeviceId. bDate is read as
        /// two-digit year, month and day and then reordered; bTime is read as hour then minute. A
        /// bDate under six characters or a bTime under four throws ArgumentOutOfRangeException.
        /// </summary>
        public void CreateBSignatureString(SDSIGNINFO signdata, out String strData)
        {
            strData = String.Format("{0} {1:0000} {2:00000000} " +
                                    "{3}{4}{5}{6}{7} {8}",
                                signdata.bSignature,
                                signdata.wDailyNo,
                                signdata.dwProgressiveNo,
                                signdata.Time.bDate.Substring(4, 2),  //Day
                                signdata.Time.bDate.Substring(2, 2),  //Month
                                signdata.Time.bDate.Substring(0, 2),  //Year
                                signdata.Time.bTime.Substring(0, 2),  //Hour
                                signdata.Time.bTime.Substring(2, 2),  //Minute
                                signdata.strDeviceId);

        }


        /// <summary>
        /// Sends "R/" followed by wClosureNo in decimal, so 15 gives "R/15", under the same retry
        /// pattern; test mode returns before any send.
        /// </summary>
        public int SDFN_ReadClosure(out String replyStr,
                     long wClosureNo)
        {
            int retVal = -1;
            int tries = 0;

            replyStr = "";
            if (testMode)
            {
                replyStr = "00/00/00/00/00";
                return 0;
            }
            while (tries < Maxtries)
            {
                String endecodedata = String.Format("R/{0}", wClosureNo);
                byte[] Cmd = System.Text.Encoding.Default.GetBytes(endecodedata);
                replyStr = ebc.sendCommandToDevice(Cmd);

                if (replyStr == "NOCONNECTION")
                {
                    retVal = -1;
                    tries++;
                }
                else if (LookForBusy(replyStr))
                {
                    tries++;
                }
                else
                {
                    retVal = 0;
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Sends "t" under the same retry pattern; test mode returns the stub reply before the
        /// loop.
        /// </summary>
        public int SDFN_ReadTime(out String replyStr)
        {
            int retVal = -1;
            int tries = 0;

            replyStr = "";
            if (testMode)
            {
                replyStr = "00/00/00/00/00";
                return 0;
            }
            while (tries < Maxtries)
            {
                byte[] Cmd = System.Text.Encoding.Default.GetBytes("t");
                replyStr = ebc.sendCommandToDevice(Cmd);

                if (replyStr == "NOCONNECTION")
                {
                    retVal = -1;
                    tries++;
                }
                else if (LookForBusy(replyStr))
                {
                    tries++;
                }
                else
                {
                    retVal = 0;
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Sends "T/" + data + "/" + time, so data "A" and time "B" give "T/A/B", with neither part
        /// checked. The reply stays local, so callers get only 0 or -1.
        /// </summary>
        public int SDFN_SetTime(String data, String time)
        {
            int retVal = -1;
            int tries = 0;

            byte[] Cmd;

            String strReply = "";
            if (testMode)
            {
                return 0;
            }
            while (tries < Maxtries)
            {

                String endecodedata = "T/" + data + "/" + time;
                Cmd = System.Text.Encoding.Default.GetBytes(endecodedata);
                strReply = ebc.sendCommandToDevice(Cmd);

                if (strReply == "NOCONNECTION")
                {
                    retVal = -1;
                    tries++;
                }
                else if (LookForBusy(strReply))
                {
                    tries++;
                }
                else
                {
                    retVal = 0;
                    break;
                }
            }

            return retVal;
        }


        /// <summary>
        /// Sends "H/" followed by headerdata under the same retry pattern; the reply is not passed
        /// back, so callers get only 0 or -1.
        /// </summary>
        public int SetHeadrData(SIGNDEVICE Dev, String headerdata)
        {
            int retVal = -1;
            int tries = 0;

            byte[] Cmd;

            String strReply = "";
            if (testMode)
            {
                return 0;
            }
            while (tries < Maxtries)
            {
                String endecodedata = "H/" + headerdata;
                Cmd = System.Text.Encoding.Default.GetBytes(endecodedata);
                strReply = ebc.sendCommandToDevice(Cmd);

                if (strReply == "NOCONNECTION")
                {
                    retVal = -1;
                    tries++;
                }
                else if (LookForBusy(strReply))
                {
                    tries++;
                }
                else
                {
                    retVal = 0;
                    break;
                }
            }
            return retVal;
        }
    }
}
