/*
 * Command-line tool that drives the native EcrDll.dll library to run a card sale or a memory clear
 * on a terminal reached over IP or over a serial COM link. Main checks the arguments, stores the
 * connection settings in static fields and opens the link with fullInit10 or comInit10. A sale
 * then resets every request and response buffer with InitialiseFields, builds a transaction id
 * with createUniqueTxnId and calls sale10; a clear calls destroy instead. All state lives in
 * static fields shared by these methods. Results go to standard output as TIMESTAMP, ERROR,
 * DIAGNOSTIC and ACTION lines with numbered error codes, and exceptions are caught and printed the
 * same way.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace Drasaren
{
    /// <summary>
    /// Holds the native entry points, the marshalling buffers they read and write, and the console
    /// entry point; every member is static because one run serves one command.
    /// </summary>
    static class Command
    {
        /// <summary>
        /// Connection settings parsed from the arguments; they are fields rather than locals
        /// because the native calls take them by ref.
        /// </summary>
        static StringBuilder host, debug_dir, com_port;
        static Int32 ip_port, com_rate, com_parity, com_stop_bits, com_byte_size;
        /// <summary>
        /// Holds the value returned by sale10 so Main can pick ERROR 0 or ERROR 10.
        /// </summary>
        static Boolean sale_result;

        /// <summary>
        /// Request buffers sent to the native library; InitialiseFields resets each to empty, and
        /// Main then overwrites only the few a sale sets.
        /// </summary>
        public static StringBuilder sessionId, msgType, msgCode, uniqueTxnId, amount, msgOpt, roomNumber, checkinDate, checkoutDate, agreementNum,
        refNum, authCode, agreementDate, ecrRefNum, billerTid, batchNum, printDataReq, reconciliationMode, cashierNum,
        tillNum, invoiceNum, invoiceNumCum, pan, expirationDate, cvv2, token, organizationCode, tlvData, orgCategory;
        /// <summary>
        /// Character counts passed next to amount and tlvData; both stay 0 unless Main sets them.
        /// </summary>
        public static Int32 amountLen, tlvDataLen;

        /// <summary>
        /// Response buffers the native library writes into; InitialiseFields pre-fills each with
        /// spaces to a fixed width so the StringBuilder already has room for that many characters.
        /// </summary>
        public static StringBuilder sessionIdResp, msgTypeResp, msgCodeResp, respCodeResp, respMessageResp, cardTypeResp, accNumResp,
            refNumResp, authCodeResp, batchNumResp, amountResp, msgOptResp, tipAmountResp, foreignAmountResp, foreignCurrencyCodeResp, exchangeRateInclMarkupResp, dccMarkupPercentageResp,
            dccExchangeDateOfRatetResp, eftTidResp, merchantNameResp, addressResp, postalCodeResp, townResp, vatRegNoResp, mccResp,
            ecrRefNumResp, eftRefNumResp, numOfInstallmentsResp, printResultResp, batchNetAmountResp, batchOrigAmountResp, batchTotalCounterResp,
            reconciliationModeResp, batchTotalsResp, bankId, aquirerName, numOfPostdateInstallments, earned, balance, discount, redemption,
            bonusPoolBlock, midResp, snResp, addtionalMerchantNameResp, additionalAddressResp, cityResp, phoneResp, applicationNameResp,
            cardExpiryDateResp, posTerminalVersionResp, paymentSpecsResp, AID, TC, transactionType, tokenResp, tlvDataResp;

        /// <summary>
        /// Opens the IP link to host:port and names a log directory; Main always passes false for
        /// the flag. CharSet.Ansi marshals the StringBuilder text as single-byte ANSI.
        /// </summary>
        [DllImportAttribute("EcrDll.dll", EntryPoint = "fullInit10", CharSet = CharSet.Ansi)]
        public static extern void fullInit10(ref StringBuilder host, Int32 port, Boolean flag, ref StringBuilder logDir);

        /// <summary>
        /// Opens the serial link with the given port name, speed, parity, stop bits and byte size;
        /// Main always passes false for the flag here too.
        /// </summary>
        [DllImportAttribute("EcrDll.dll", EntryPoint = "comInit10", CharSet = CharSet.Ansi)]
        public static extern void comInit10(ref StringBuilder port, Int32 speed, Int32 parity, Int32 stopBits, Int32 byteSize, Boolean flag, ref StringBuilder logDir);

        /// <summary>
        /// Called only by the clear command, after a link has been opened.
        /// </summary>
        [DllImportAttribute("EcrDll.dll", EntryPoint = "destroy", CharSet = CharSet.Ansi)]
        public static extern void destroy();

        /// <summary>
        /// Returns true when the sale succeeds. Arguments are matched to the native export by
        /// position alone, so the order and count here must stay identical to the library's
        /// signature.
        /// </summary>
        [DllImportAttribute("EcrDll.dll", EntryPoint = "sale10", CharSet = CharSet.Ansi)]
        public static extern bool sale10(ref StringBuilder sessionId, ref StringBuilder msgType, ref StringBuilder msgCode, ref StringBuilder uniqueTxnId, ref StringBuilder amount, Int32 amountLen,
            ref StringBuilder msgOpt, ref StringBuilder roomNumber, ref StringBuilder checkoutDate, ref StringBuilder agreementNum, ref StringBuilder agreementDate, ref StringBuilder organizationCode, ref StringBuilder tlvData, Int32 tlvDataLen, ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp,
            ref StringBuilder respCodeResp, ref StringBuilder respMessageResp, ref StringBuilder cardTypeResp, ref StringBuilder accNumResp, ref StringBuilder refNumResp, ref StringBuilder authCodeResp,
            ref StringBuilder batchNumResp, ref StringBuilder amountResp, ref StringBuilder msgOptResp, ref StringBuilder tipAmountResp, ref StringBuilder foreignAmountResp,
            ref StringBuilder foreignCurrencyCodeResp, ref StringBuilder exchangeRateInclMarkupResp, ref StringBuilder dccMarkupPercentageResp, ref StringBuilder dccExchangeDateOfRatetResp, ref StringBuilder eftTidResp, ref StringBuilder tlvDataResp);

        /// <summary>
        /// Must run before each sale, because sale10 reads every request buffer and writes every
        /// response buffer it is given, so none may be null.
        /// </summary>
        public static void InitialiseFields()
        {
            // With tlvDataLen 0 and tlvData empty, no TLV data is sent.
            amountLen = 0;
            tlvDataLen = 0;
            sessionId = new StringBuilder("");
            msgType = new StringBuilder("");
            msgCode = new StringBuilder("");
            uniqueTxnId = new StringBuilder("");
            amount = new StringBuilder("");
            msgOpt = new StringBuilder("");
            roomNumber = new StringBuilder("");
            checkinDate = new StringBuilder("");
            checkoutDate = new StringBuilder("");
            agreementNum = new StringBuilder("");
            refNum = new StringBuilder("");
            authCode = new StringBuilder("");
            agreementDate = new StringBuilder("");
            ecrRefNum = new StringBuilder("");
            billerTid = new StringBuilder("");
            batchNum = new StringBuilder("");
            printDataReq = new StringBuilder("");
            reconciliationMode = new StringBuilder("");
            cashierNum = new StringBuilder("");
            tillNum = new StringBuilder("");
            invoiceNum = new StringBuilder("");
            invoiceNumCum = new StringBuilder("");
            pan = new StringBuilder("");
            expirationDate = new StringBuilder("");
            cvv2 = new StringBuilder("");
            token = new StringBuilder("");
            organizationCode = new StringBuilder("");
            tlvData = new StringBuilder("");
            orgCategory = new StringBuilder("");

            // The widths are the space-padded sizes of the fields: for example respMessageResp
            // starts as 60 spaces. Any part the native call leaves unwritten is still printed as
            // spaces.
            sessionIdResp = new StringBuilder(new string(' ', 6));
            msgTypeResp = new StringBuilder(new string(' ', 3));
            msgCodeResp = new StringBuilder(new string(' ', 2));
            respCodeResp = new StringBuilder(new string(' ', 2));
            respMessageResp = new StringBuilder(new string(' ', 60));
            cardTypeResp = new StringBuilder(new string(' ', 16));
            accNumResp = new StringBuilder(new string(' ', 23));
            refNumResp = new StringBuilder(new string(' ', 6));
            authCodeResp = new StringBuilder(new string(' ', 6));
            batchNumResp = new StringBuilder(new string(' ', 6));
            amountResp = new StringBuilder(new string(' ', 13));
            msgOptResp = new StringBuilder(new string(' ', 4));
            tipAmountResp = new StringBuilder(new string(' ', 10));
            foreignAmountResp = new StringBuilder(new string(' ', 13));
            foreignCurrencyCodeResp = new StringBuilder(new string(' ', 3));
            exchangeRateInclMarkupResp = new StringBuilder(new string(' ', 9));
            dccMarkupPercentageResp = new StringBuilder(new string(' ', 8));
            dccExchangeDateOfRatetResp = new StringBuilder(new string(' ', 4));

            // These buffers are sized the same way as the ones above.
            merchantNameResp = new StringBuilder(new string(' ', 24));
            addressResp = new StringBuilder(new string(' ', 30));
            postalCodeResp = new StringBuilder(new string(' ', 10));
            townResp = new StringBuilder(new string(' ', 24));
            vatRegNoResp = new StringBuilder(new string(' ', 9));
            mccResp = new StringBuilder(new string(' ', 4));
            ecrRefNumResp = new StringBuilder(new string(' ', 6));
            eftRefNumResp = new StringBuilder(new string(' ', 12));
            batchNetAmountResp = new StringBuilder(new string(' ', 13));
            batchOrigAmountResp = new StringBuilder(new string(' ', 13));
            batchTotalCounterResp = new StringBuilder(new string(' ', 4));
            // The widest buffers, at 1004 characters, hold the batch totals block; bonusPoolBlock
            // uses the same width.
            batchTotalsResp = new StringBuilder(new string(' ', 1004));
            reconciliationModeResp = new StringBuilder(new string(' ', 1));
            printResultResp = new StringBuilder(new string(' ', 2));
            numOfInstallmentsResp = new StringBuilder(new string(' ', 2));
            numOfPostdateInstallments = new StringBuilder(new string(' ', 4));
            eftTidResp = new StringBuilder(new string(' ', 12));
            bankId = new StringBuilder(new string(' ', 3));
            aquirerName = new StringBuilder(new string(' ', 10));
            earned = new StringBuilder(new string(' ', 6));
            balance = new StringBuilder(new string(' ', 13));
            discount = new StringBuilder(new string(' ', 13));
            redemption = new StringBuilder(new string(' ', 13));
            bonusPoolBlock = new StringBuilder(new string(' ', 1004));
            midResp = new StringBuilder(new string(' ', 12));
            snResp = new StringBuilder(new string(' ', 12));
            addtionalMerchantNameResp = new StringBuilder(new string(' ', 40));
            additionalAddressResp = new StringBuilder(new string(' ', 40));
            cityResp = new StringBuilder(new string(' ', 40));
            phoneResp = new StringBuilder(new string(' ', 25));
            applicationNameResp = new StringBuilder(new string(' ', 16));
            cardExpiryDateResp = new StringBuilder(new string(' ', 4));
            posTerminalVersionResp = new StringBuilder(new string(' ', 9));
            paymentSpecsResp = new StringBuilder(new string(' ', 3));
            AID = new StringBuilder(new string(' ', 20));
            TC = new StringBuilder(new string(' ', 16));
            transactionType = new StringBuilder(new string(' ', 20));
            tokenResp = new StringBuilder(new string(' ', 60));
            // 1000 characters of room for TLV data returned by the sale.
            tlvDataResp = new StringBuilder(new string(' ', 1000));
        }

        /// <summary>
        /// Extension method that accepts only digits and dots, with at most one dot and at least
        /// one digit. Traces: "12.50" and ".5" are true, "1.2.3" has two dots and is false, "." has
        /// no digit and is false, "-5" fails on the minus sign, and "" is false because Any finds
        /// no digit.
        /// </summary>
        public static bool IsNumeric(this string s)
        {
            foreach (char c in s)
            {
                if (!char.IsDigit(c) && c != '.')
                    return false;
            }

            // Reached only when every character is a digit or a dot, so this line just checks the
            // dot count and that a digit exists.
            return s.Count(c => c == '.') < 2 && s.Any(char.IsDigit);
        }

        /// <summary>
        /// Builds a 32-character id from the local time: 14 digits from yyyyMMddHHmmss plus 3
        /// millisecond digits make 17, so the id starts with 32 - 17 = 15 spaces. Two calls in the
        /// same millisecond give the same id.
        /// </summary>
        private static void createUniqueTxnId()
        {
            DateTime dateTime = DateTime.Now;
            // Millisecond runs 0–999; the "000" format pads it, so 7 becomes "007" and the length
            // is always 17.
            int timeInMilliseconds = dateTime.Millisecond;

            String stringTime = dateTime.ToString("yyyyMMddHHmmss") + timeInMilliseconds.ToString("000");
            // Replaces the buffer InitialiseFields made, so this must run after InitialiseFields
            // or the id would be reset to empty.
            uniqueTxnId = new StringBuilder(new string(' ', 32 - stringTime.Length));

            uniqueTxnId.Append(stringTime);
        }

        /// <summary>
        /// Expected forms: sale IP host port debugFlag debugDir amount; sale COM port rate parity
        /// stopBits byteSize debugFlag debugDir amount; clear IP host port debugFlag debugDir;
        /// clear COM port rate parity stopBits byteSize debugFlag debugDir.
        /// </summary>
        internal static void Main(string[] args)
        {
            // Both sale branches overwrite this, to 6 for IP and 9 for COM, before it is read.
            int amountIndex = 5;
            DateTime curTime = DateTime.Now;
            // Computed once, so every TIMESTAMP line shows the start time. Parts are not
            // zero-padded, so 9:05:03 prints as 9:5:3.
            String stringCurTime = curTime.Day.ToString() + "." + curTime.Month.ToString() + "." + curTime.Year.ToString() + "   " +
                                   curTime.Hour.ToString() + ":" + curTime.Minute.ToString() + ":" + curTime.Second.ToString();

            try
            {
                // Each failed check prints its own error number and returns, so no link is opened.
                if (args.Length == 0)
                {
                    System.Console.WriteLine("TIMESTAMP : " + stringCurTime);
                    System.Console.WriteLine("ERROR : 1");
                    System.Console.WriteLine("DIAGNOSTIC : Invalid command");
                    System.Console.WriteLine("ACTION : Aborting");
                    return;
                }

                // Equals is case-sensitive, so "Sale" or "CLEAR" gets ERROR 2.
                if (!args[0].Equals("clear") && !args[0].Equals("sale"))
                {
                    System.Console.WriteLine("TIMESTAMP : " + stringCurTime);
                    System.Console.WriteLine("ERROR : 2");
                    System.Console.WriteLine("DIAGNOSTIC : Unknown command");
                    System.Console.WriteLine("ACTION : Aborting");
                    return;
                }

                if (args[0].Equals("sale"))
                {
                    // Seven is the minimum for the IP form. The COM form needs more and is checked
                    // again once the mode is known.
                    if (args.Length < 7)
                    {
                        System.Console.WriteLine("TIMESTAMP : " + stringCurTime);
                        System.Console.WriteLine("ERROR : 3");
                        System.Console.WriteLine("DIAGNOSTIC : Invalid number of arguments in sale via IP command");
                        System.Console.WriteLine("ACTION : Aborting");
                        return;
                    }

                    if (!args[1].Equals("IP") && !args[1].Equals("COM"))
                    {
                        System.Console.WriteLine("TIMESTAMP : " + stringCurTime);
                        System.Console.WriteLine("ERROR : 4");
                        System.Console.WriteLine("DIAGNOSTIC : Invalid first argument in sale command");
                        System.Console.WriteLine("ACTION : Aborting");
                        return;
                    }

                    if (args[1].Equals("IP"))
                    {
                        amountIndex = 6;
                        host = new StringBuilder(args[2]);
                        // Convert.ToInt32 throws on text that is not an integer; the outer catch
                        // turns that into ERROR : EXCEPTION.
                        ip_port = Convert.ToInt32(args[3]);
                        // A debug flag of "0" sends an empty log directory; any other value uses
                        // the next argument. That slot must be present either way, because the
                        // amount follows it.
                        if (!args[4].Equals("0"))
                        {
                            debug_dir = new StringBuilder(args[5]);
                        }
                        else
                        {
                            debug_dir = new StringBuilder("");
                        }

                        // fullInit10 returns nothing, so the success line below follows any call
                        // that does not throw.
                        fullInit10(ref host, ip_port, false, ref debug_dir);

                        System.Console.WriteLine("TIMESTAMP : " + stringCurTime + " Successfully connected to Drasaren IP interface");
                    }
                    else
                    {
                        // Ten arguments cover the five serial settings, the debug flag and
                        // directory, and the amount.
                        if (args.Length < 10)
                        {
                            System.Console.WriteLine("TIMESTAMP : " + stringCurTime);
                            System.Console.WriteLine("ERROR : 5");
                            System.Console.WriteLine("DIAGNOSTIC : Invalid number of arguments in sale via COM command");
                            System.Console.WriteLine("ACTION : Aborting");
                            return;
                        }

                        // The amount comes after the serial port, rate, parity, stop bits, byte
                        // size, debug flag and directory.
                        amountIndex = 9;

                        com_port = new StringBuilder(args[2]);
                        com_rate = Convert.ToInt32(args[3]);
                        com_parity = Convert.ToInt32(args[4]);
                        com_stop_bits = Convert.ToInt32(args[5]);
                        com_byte_size = Convert.ToInt32(args[6]);
                        if (!args[7].Equals("0"))
                        {
                            debug_dir = new StringBuilder(args[8]);
                        }
                        else
                        {
                            debug_dir = new StringBuilder("");
                        }
                            
                        // Like fullInit10, comInit10 reports no status, so only an exception stops
                        // the success line.
                        comInit10(ref com_port, com_rate, com_parity, com_stop_bits, com_byte_size, false, ref debug_dir);

                        System.Console.WriteLine("TIMESTAMP : " + stringCurTime + " Successfully connected to Drasaren COM interface");
                    }

                    // These checks run after the link is opened. Thirteen characters matches the
                    // width of amountResp; "1234567890.12" has exactly 13 and passes. Errors 7–9
                    // print no TIMESTAMP line.
                    if (args[amountIndex].Length > 13)
                    {
                        System.Console.WriteLine("ERROR : 7");
                        System.Console.WriteLine("DIAGNOSTIC : Invalid amount length in sale command");
                        System.Console.WriteLine("ACTION : Aborting");
                        return;
                    }

                    if (!IsNumeric(args[amountIndex]))
                    {
                        System.Console.WriteLine("ERROR : 8");
                        System.Console.WriteLine("DIAGNOSTIC : Amount argument is not a number, in sale command");
                        System.Console.WriteLine("ACTION : Aborting");
                        return;
                    }
                    // IsNumeric accepts whole numbers, so this extra check is what rejects "100"
                    // with ERROR 9; "100.00" and "100." pass.
                    if (!args[amountIndex].Contains("."))
                    {
                        System.Console.WriteLine("ERROR : 9");
                        System.Console.WriteLine("DIAGNOSTIC : Amount argument is not a decimal number, in sale command");
                        System.Console.WriteLine("ACTION : Aborting");
                        return;
                    }

                    // InitialiseFields must come first, because it empties uniqueTxnId, which
                    // createUniqueTxnId then fills.
                    InitialiseFields();
                    createUniqueTxnId();

                    // Fixed header values sent with every sale; the amount is the only request
                    // value taken from the command line.
                    sessionId = new StringBuilder("000000");
                    msgType = new StringBuilder("200");
                    msgCode = new StringBuilder("00");
                    amount = new StringBuilder(args[amountIndex]);
                    // The length is the number of characters in the argument, so "12.50" gives 5.
                    amountLen = args[amountIndex].Length;
                    msgOpt = new StringBuilder("0000");
                    
                    // The request fields left empty by InitialiseFields go out empty. orgCategory
                    // fills the organizationCode slot, and tlvData goes with tlvDataLen 0.
                    sale_result = sale10(ref sessionId, ref msgType, ref msgCode, ref uniqueTxnId, ref amount, amountLen,
                     ref msgOpt, ref roomNumber, ref checkoutDate, ref agreementNum, ref agreementDate, ref orgCategory, ref tlvData, tlvDataLen, ref sessionIdResp, ref msgTypeResp, ref msgCodeResp,
                     ref respCodeResp, ref respMessageResp, ref cardTypeResp, ref accNumResp, ref refNumResp, ref authCodeResp,
                     ref batchNumResp, ref amountResp, ref msgOptResp, ref tipAmountResp, ref foreignAmountResp,
                     ref foreignCurrencyCodeResp, ref exchangeRateInclMarkupResp, ref dccMarkupPercentageResp, ref dccExchangeDateOfRatetResp, ref eftTidResp, ref tlvDataResp);

                    // The response fields below are printed whether the sale succeeded or failed.
                    if (sale_result == true)
                    {
                        System.Console.WriteLine("ERROR : 0");
                        System.Console.WriteLine("DIAGNOSTIC : SUCCESS");
                    }
                    else
                    {
                        System.Console.WriteLine("ERROR : 10");
                        System.Console.WriteLine("DIAGNOSTIC : FAILED");
                    }

                    // The ?. guards print an empty value instead of throwing if a buffer is null.
                    System.Console.WriteLine("RESPONSE INFO : ");
                    System.Console.WriteLine("Session Id : " + sessionIdResp?.ToString());
                    System.Console.WriteLine("Message Type : " + msgTypeResp?.ToString());
                    System.Console.WriteLine("Message Code : " + msgCodeResp?.ToString());
                    System.Console.WriteLine("Response Code : " + respCodeResp?.ToString());
                    System.Console.WriteLine("Response Message : " + respMessageResp?.ToString());
                    System.Console.WriteLine("Card Type : " + cardTypeResp?.ToString());
                    System.Console.WriteLine("Account Number : " + accNumResp?.ToString());
                    System.Console.WriteLine("Reference Number : " + refNumResp?.ToString());
                    System.Console.WriteLine("Authorization Code : " + authCodeResp?.ToString());
                    System.Console.WriteLine("Batch Number : " + batchNumResp?.ToString());
                    System.Console.WriteLine("Amount : " + amountResp?.ToString());
                    System.Console.WriteLine("Message Options : " + msgOptResp?.ToString());
                    System.Console.WriteLine("Tip Amount : " + tipAmountResp?.ToString());
                    System.Console.WriteLine("Foreign Amount : " + foreignAmountResp?.ToString());
                    System.Console.WriteLine("Foreign Currency : " + foreignCurrencyCodeResp?.ToString());
                    System.Console.WriteLine("Exchange Rate including Markup : " + exchangeRateInclMarkupResp?.ToString());
                    System.Console.WriteLine("DCC Markup Percentage : " + dccMarkupPercentageResp?.ToString());
                    System.Console.WriteLine("DCC Exchange Date of Rate : " + dccExchangeDateOfRatetResp?.ToString());
                    System.Console.WriteLine("EFT Terminal Id : " + eftTidResp?.ToString());
                    System.Console.WriteLine("TLV Data : " + tlvDataResp?.ToString());
                }

                // A separate if rather than else; after a sale, args[0] is "sale", so this block
                // is skipped.
                if (args[0].Equals("clear"))
                {
                    // Six is the minimum for clear via IP, which has no amount argument.
                    if (args.Length < 6)
                    {
                        System.Console.WriteLine("TIMESTAMP : " + stringCurTime);
                        System.Console.WriteLine("ERROR : 6");
                        System.Console.WriteLine("DIAGNOSTIC : Invalid number of arguments in clear via IP command");
                        System.Console.WriteLine("ACTION : Aborting");
                        return;
                    }

                    if (!args[1].Equals("IP") && !args[1].Equals("COM"))
                    {
                        System.Console.WriteLine("TIMESTAMP : " + stringCurTime);
                        System.Console.WriteLine("ERROR : 11");
                        System.Console.WriteLine("DIAGNOSTIC : Invalid first argument in clear command");
                        System.Console.WriteLine("ACTION : Aborting");
                        return;
                    }

                    // Same connection parsing as the sale branch, but the amount index is not
                    // needed.
                    if (args[1].Equals("IP"))
                    {
                        host = new StringBuilder(args[2]);
                        ip_port = Convert.ToInt32(args[3]);
                        if (!args[4].Equals("0"))
                        {
                            debug_dir = new StringBuilder(args[5]);
                        }
                        else
                        {
                            debug_dir = new StringBuilder("");
                        }

                        fullInit10(ref host, ip_port, false, ref debug_dir);

                        System.Console.WriteLine("TIMESTAMP : " + stringCurTime + " Successfully connected to Drasaren IP interface");
                    }
                    else
                    {
                        // Nine covers the five serial settings plus the debug flag and directory.
                        if (args.Length < 9)
                        {
                            System.Console.WriteLine("TIMESTAMP : " + stringCurTime);
                            System.Console.WriteLine("ERROR : 12");
                            System.Console.WriteLine("DIAGNOSTIC : Invalid number of arguments in clear via COM command");
                            System.Console.WriteLine("ACTION : Aborting");
                            return;
                        }

                        com_port = new StringBuilder(args[2]);
                        com_rate = Convert.ToInt32(args[3]);
                        com_parity = Convert.ToInt32(args[4]);
                        com_stop_bits = Convert.ToInt32(args[5]);
                        com_byte_size = Convert.ToInt32(args[6]);
                        if (!args[7].Equals("0"))
                        {
                            debug_dir = new StringBuilder(args[8]);
                        }
                        else
                        {
                            debug_dir = new StringBuilder("");
                        }

                        comInit10(ref com_port, com_rate, com_parity, com_stop_bits, com_byte_size, false, ref debug_dir);

                        System.Console.WriteLine("TIMESTAMP : " + stringCurTime + " Successfully connected to Drasaren COM interface");
                    }

                    // Runs only after a link has been opened by one of the two init calls above.
                    destroy();

                    System.Console.WriteLine("ERROR : 0");
                    System.Console.WriteLine("DIAGNOSTIC : Cleared Drasaren memory");
                }

                // Printed only when a sale or clear runs to completion; every early return skips
                // it.
                System.Console.WriteLine("ACTION : Terminating");
            }
            catch (Exception e)
            {
                // Catches conversion failures and runtime errors from the native calls, such as
                // DllNotFoundException when EcrDll.dll cannot be loaded, and prints the full
                // exception text.
                System.Console.WriteLine("TIMESTAMP : " + stringCurTime);
                System.Console.WriteLine("ERROR : EXCEPTION");
                System.Console.WriteLine("DIAGNOSTIC : " + e.ToString());
                System.Console.WriteLine("ACTION : Aborting");
            }
        }
    }
}
