using System;
using System.Text;

namespace cyraFen
{
    public class serviceESDFunctions
    {
        pelsaViaClass ebc = new pelsaViaClass();

        public String esdIP;
        public String strMessage;
        public int InRecover;
        public int ErrorNo;
        public bool activated = false;
        public bool testMode = false;

        public int Maxtries = 10;

        public int SD_DeviceOpen()
        {
            if (!testMode)
            {
                if (!activated)
                {
                    String esdResponse = "";
                    int port = 80;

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
                return 0;

            }
            else
            {
                return 0;
            }
        }

        public bool LookForBusy(String replyStr)
        {
            bool retVal = false;
            int retRepl;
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

                        case 0x01:
                        case 0x02:
                        case 0x03:
                        case 0x04:
                        case 0x05:
                        case 0x06:
                        case 0x0E:
                        case 0x27:
                        case 0x28:
                        case 0x29:
                        case 0x2A:
                            retVal = true;
                            break;
                    }
                }
            }
            return retVal;
        }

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
                        case 0x1E:
                        case 0x1F:
                        case 0x21:
                        case 0x22:
                            break;
                        case 0x0B:
                        case 0x0C:
                        case 0x1A:
                        case 0x1B:
                            retVal = true;
                            this.strMessage = "Η ΦΜ δεν λειτουργεί.\r\n" + "Επικοινωνία με την τεχνική υποστήριξη";
                            break;
                        case 0x1C:
                            retVal = true;
                            this.strMessage = "Η ΕΑΦΔΣΣ χρειάζεται συντήρηση" + "\r\nΕπικοινωνία με την τεχνική υποστήριξη";
                            break;
                        case 0x1D:
                            retVal = true;
                            this.strMessage = "Η ΦΜ γέμισε.\r\nΕπικοινωνία με την τεχνική υποστήριξη";
                            break;
                        case 0x20:
                            retVal = true;
                            this.strMessage = "Πρόβλημα στην εσωτερική μπαταρία" + "\r\nΕπικοινωνία με την τεχνική υποστήριξη";
                            break;
                        case 0x23:
                            retVal = true;
                            this.strMessage = "Εσωτερικό πρόβλημα RTC" + "\r\nΕπικοινωνία με την τεχνική υποστήριξη";
                            break;
                    }
                }
            }
            return retVal;
        }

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
                        case 0x15:
                        case 0x16:
                            break;
                        case 0x17:
                            retVal = true;
                            this.strMessage = "Η ΕΑΦΔΣΣ χρησιμοποιείται από το πληκτρολόγιο.\r\nΑφού τελειώσει, πατήστε OK.";
                            break;
                        case 0x19:
                            retVal = true;
                            this.strMessage = "Τέλος χαρτιού στην ΕΑΦΔΣΣ.\r\n" +
                                                                       "Προσθέστε χαρτί και πιέστε OK";

                            break;
                        case 0x14:
                            retVal = true;
                            this.strMessage = "Ανοικτή ημέρα. Εκδόστε Ζ..\r\n" +
                                                                            "Επαναλαβατε τη διαδικασία.";

                            break;
                        case 0x18:
                            retVal = true;
                            this.strMessage = "Ανοικτή ημέρα. Εκδόστε Ζ..\r\n" +
                                                                           "Επαναλαβατε τη διαδικασία.";
                            break;
                        case 0x24:
                            retVal = true;
                            this.strMessage = "Ανοικτή ημέρα. Εκδόστε Ζ..\r\n" +
                                                                           "Επαναλαβατε τη διαδικασία.";
                            break;
                        case 0x0A:
                            retVal = true;
                            this.strMessage = "Ανοικτή ημέρα. Εκδόστε Ζ..\r\n" +
                                                                           "Επαναλαβατε τη διαδικασία.";
                            break;
                    }
                }
            }
            return retVal;
        }

        public int CheckOtherErrors(String data)
        {
            String[] strSet;
            int Rc;
            strSet = data.Split('/');
            Rc = Convert.ToInt32(strSet[0], 16);

            if (!testMode)
            {
                switch (Rc)
                {
                    case 0x00:
                        return 0;
                    case 0x10:
                        this.strMessage = "ERROR:" + cmderr.CMDERR_INPROGRESS;
                        break;
                    case 0x21:
                        this.strMessage = "ERROR:" + cmderr.CMDERR_RCVROPEN;
                        break;
                    case 0x22:
                        this.strMessage = "ERROR:" + cmderr.CMDERR_NORESET;
                        break;
                    default:
                        ErrorNo = 4;
                        this.strMessage = "Μη αναμενόμενη απάντηση από την ΕΑΦΔΣΣ";
                        break;
                }
            }
            else
            {
                return 0;
            }
            return 1;
        }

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

        public int SDFN_BeginBlock(String commnd, out String replyStr)
        {
            int retVal = -1;
            int tries = 0;

            replyStr = "";
            if (!testMode)
            {
                while (tries < Maxtries)
                {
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
