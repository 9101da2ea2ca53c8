/*
 * Declares the managed side of calls into a native serial-interface library: two P/Invoke entry
 * points, the request and reply layouts they exchange, and lookup tables that turn results into
 * text. The first table covers the numeric call result and the second the two-character reply
 * code. A caller fills a REQUESTSTRUCTURE through SetRequestObject and passes it, with an empty
 * REPLYSTRUCTURE, by reference to eftPOS_Request. It then looks the returned uint up in
 * ResultsCode and formats the reply with Print, which consults ResponseCode. The two tables are
 * shared mutable static state, read by both the reply formatter and the calling program.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Evletor
{
    public static class Evletor
    {
        /// <summary>
        /// Character capacity of each inline reply buffer. With ByValTStr the last slot holds the
        /// terminator, so a field carries at most 255 characters. Changing this value changes the
        /// size and layout of REPLYSTRUCTURE, which has to match what the native side writes.
        /// </summary>
        public const int MAXSIZE = 256;
        /// <summary>
        /// A relative path, so the library is resolved against the process's current working
        /// directory rather than the executable's folder. Both imports below load from it.
        /// </summary>
        private const string SerialInterfaceFilePath = @".\SerialInterface.dll";

        /// <summary>
        /// Program calls this before each request and treats true as another transaction already
        /// running, refusing to continue.
        /// </summary>
        [DllImport(SerialInterfaceFilePath, EntryPoint = "Active", CallingConvention = CallingConvention.StdCall)]
        public static extern bool Active();

        /// <summary>
        /// Both structs go by reference. The request's string fields are marshaled as pointers to
        /// ANSI strings, and the reply's as fixed inline buffers for the native side to fill. The
        /// uint result is a key into ResultsCode, where 0 is SUCCESS.
        /// </summary>
        [DllImport(SerialInterfaceFilePath, EntryPoint = "eftPOS_Request", CallingConvention = CallingConvention.StdCall)]
        public static extern uint eftPOS_Request(ref REQUESTSTRUCTURE ReqStruct, ref REPLYSTRUCTURE RepStruct);

        /// <summary>
        /// Maps the eftPOS_Request result to a description. Keys are written in hex, but Program
        /// prints the raw value in decimal, so 0x3E8 shows as Result:1000. Some texts repeat under
        /// two keys, as with 0x7D0 and 0xBB8. Adding a key that already exists makes the
        /// initializer's Add throw, which fails the static initialization of the whole class.
        /// </summary>
        public static IDictionary<uint, string> ResultsCode = new Dictionary<uint, string>()
        {
            { 0         ,"SUCCESS" },
            { 0x3E8     ,"External reference (invoice) number shouldn’t be more than 30 chars. long" },
            { 0x3E9     ,"External reference (invoice) number shouldn’t be blank or null" },
            { 0x3EA     ,"Transaction type length should be 1 byte long" },
            { 0x3EB     ,"Transaction amount should be 12 digits (right justified zero filled)" },
            { 0x3EC     ,"Tip amount should be 12 digits (right justified zero filled)" },
            { 0x3ED     ,"Installments (XX) & Grace period (XX) defined in 4 consecutive digits" },
            { 0x3EE     ,"Invalid transaction type" },
            { 0x3EF     ,"Transaction amount should be 0 for Batch Close" },
            { 0x3F0     ,"Transaction amount should be grater than 0" },
            { 0x3F1     ,"Tip amount should be 0 for a non TIP transaction" },
            { 0x3F2     ,"Tip amount cannot be 0 for TIP adjustment transaction" },
            { 0x3F3     ,"Installments should be 0 for this transaction type" },
            { 0x3F4     ,"Redeem amount cannot be 0 for loyalty transaction" },
            { 0x3F5     ,"Invalid ‘SchemeType’ value (should be 0, 1 or 2)" },
            { 0x3F6     ,"Transaction Type not supported for selected Scheme Type" },
            { 0x3F7     ,"Invalid ‘PrintReceipt’ value (should be Y or N)" },
            { 0x3F8     ,"Invalid ‘AskForCard’ value (should be 0,1 or 2)" },
            { 0x7D0     ,"Initialization error in request structure" },
            { 0xBB8     ,"Initialization error in request structure" },
            { 0x7D1     ,"Error opening COM port (Restart ECR/PC) / Socket initialization failed" },
            { 0xBB9     ,"Error opening COM port (Restart ECR/PC) / Socket initialization failed" },
            { 0x7D2     ,"Unable to initialize COM port. Check baud rate or other setup settings" },
            { 0x7D3     ,"Unable to transmit data on COM port / Socket initialization failed" },
            { 0x7D4     ,"Transaction already in progress" },
            { 0x7D5     ,"Interface timed out. Check cable connection" },
            { 0xBBD     ,"Interface timed out. Check cable connection" },
            { 0x7D7     ,"Transaction interrupted by user" },
            { 0xBBF     ,"Transaction interrupted by user" },
            { 0x7D8     ,"LRC Error" },
            { 0x7D9     ,"Acknowledgment not received" },
            { 0x7DA     ,"nterface timed out while waiting for host’s response" },
            { 0x7DB     ,"Protocol sequence error" },
            { 0x1B59    ,"Communication test failed" },
            { 0x1B5A    ,"Switcher/ Bank is not responding (magstripe or key entry)" },
            { 0x1B5B    ,"Switcher/ Bank is not responding (chipcard)" },
            { 0x1B5C    ,"Referral – Please call the bank for voice authorization" },
            { 0x1B5D    ,"Bank is currently unavailable (switcher response)" },
            { 0x1B5E    ,"Unable to open socket" },
            { 0x1B5F    ,"General connection error" },
            { 0x1B60    ,"No network (e.g. cables disconnected)" }
        };

        /// <summary>
        /// Maps the two-character ResponseCode of a reply to text, and many codes share DO NOT
        /// HONOR. Print falls back to the XX entry for any non-empty code missing here, so that key
        /// has to stay.
        /// </summary>
        public static IDictionary<string, string> ResponseCode = new Dictionary<string, string>()
        {
            { "00" ,"APPROVAL" },
            { "01" ,"PLEASE CALL BANK (for voice referral)" },
            { "02" ,"PLEASE CALL BANK (for voice referral)" },
            { "03" ,"DO NOT HONOR (Problem with the TID/MID of the bank - Call Evletor" },
            { "80" ,"INVALID TRANSACTION (Batch number does not match - Call Evletor)" },
            { "89" ,"DO NOT HONOR (Locked / Non-activated MID/TID - Call Evletor)" },
            { "95" ,"DO NOT HONOR (Batch not balanced - Call Evletor)" },
            { "A1" ,"THE CARD IS NOT ALPHA BONUS ELIGIBLE" },
            { "I1" ,"INSTALLMENTS NOT SUPPORTED" },
            { "I2" ,"INSTALLMENT AMOUNT BELOW MIN. ALLOWED" },
            { "N7" ,"INVALID TRANSACTION (Problem in CVV2)" },
            { "05" ,"DO NOT HONOR" },
            { "12" ,"DO NOT HONOR" },
            { "13" ,"DO NOT HONOR" },
            { "14" ,"DO NOT HONOR" },
            { "15" ,"DO NOT HONOR" },
            { "20" ,"DO NOT HONOR" },
            { "21" ,"DO NOT HONOR" },
            { "30" ,"DO NOT HONOR" },
            { "33" ,"DO NOT HONOR" },
            { "36" ,"DO NOT HONOR" },
            { "38" ,"DO NOT HONOR" },
            { "39" ,"DO NOT HONOR" },
            { "51" ,"DO NOT HONOR" },
            { "54" ,"DO NOT HONOR" },
            { "55" ,"DO NOT HONOR" },
            { "56" ,"DO NOT HONOR" },
            { "57" ,"DO NOT HONOR" },
            { "61" ,"DO NOT HONOR" },
            { "62" ,"DO NOT HONOR" },
            { "65" ,"DO NOT HONOR" },
            { "75" ,"DO NOT HONOR" },
            { "77" ,"DO NOT HONOR" },
            { "92" ,"DO NOT HONOR" },
            { "94" ,"DO NOT HONOR" },
            { "96" ,"DO NOT HONOR" },
            { "97" ,"DO NOT HONOR" },
            { "98" ,"DO NOT HONOR" },
            { "XX" ,"INVALID TRANSACTION" }
        };

    }

    /// <summary>
    /// Request passed to eftPOS_Request. No MarshalAs is applied, so each string goes out as a
    /// pointer to a null-terminated ANSI string. Field order defines the sequential layout the
    /// native side reads.
    /// </summary>
    public struct REQUESTSTRUCTURE
    {
        public string ExternalReferenceNumber;
        public string TransactionType;
        /// <summary>
        /// CheckArguments only enforces a length of 12. The text for ResultsCode 0x3EB states the
        /// expected right-justified, zero-filled form.
        /// </summary>
        public string OriginalTransactionAmount;
        public string TipAmount;
        /// <summary>
        /// Four digits, as the ResultsCode 0x3ED text describes.
        /// </summary>
        public string Installments;
        public string ComPort;
        public int BaudRate;
        public int TimerA;
        public int TimerC;
        public string SchemeType;
        public string PrintReceipt;
        public string AskForCard;

        /// <summary>
        /// Sets every field, so it must run before eftPOS_Request, because a default-constructed
        /// struct leaves the strings null. As a struct method mutating this, it takes effect on a
        /// variable but would be lost on a copy, such as a value returned from a property. All
        /// fields except the three arguments get fixed values.
        /// </summary>
        public void SetRequestObject(string ern, string amount, string tipAmount)
        {
            ExternalReferenceNumber = ern;
            OriginalTransactionAmount = amount;
            TipAmount = tipAmount;
            // The ResultsCode texts constrain these fixed values. TransactionType must be one
            // character (0x3EA), SchemeType 0, 1 or 2 (0x3F5), PrintReceipt Y or N (0x3F7) and
            // AskForCard 0, 1 or 2 (0x3F8).
            TransactionType = "1";
            Installments = "0000";
            SchemeType = "0";
            PrintReceipt = "Y";
            AskForCard = "0";
            ComPort = "";
            BaudRate = 0;
            TimerA = 3;
            TimerC = 75;
        }
    }

    /// <summary>
    /// Reply buffer filled by eftPOS_Request. Every field is an inline array of MAXSIZE characters,
    /// so the struct has a fixed size. Reordering, adding or removing a field shifts every later
    /// field's offset.
    /// </summary>
    public struct REPLYSTRUCTURE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string ExternalReferenceNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string TransactionType;
        /// <summary>
        /// Print uses this two-character value as the key into the ResponseCode table.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string ResponseCode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string HostBasedResponseCode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string BatchNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string TransactionID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string TimeStamp;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string AuthorizationID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string AcquiringBankID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string AcquiringBankName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string PAN;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string ExpiryDate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string CardName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string AID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string ISOType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string CardholderName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string Signature;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string Installments;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string CitibankRedeemRefNum;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string CitibankRedeemPoints;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string EFGCurrentTrnPoints;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string EFGBalanceSign;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string EFGBalanceAmount;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string EFGResponseDesc;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string EFGDate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string EFGMerchContAmount;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string EFGBankContAmount;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string BonusXlsId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string BonusModamount;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string BonusRedPoints;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string SourceTID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string SourceMID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string RRN;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string EMVApplication;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Evletor.MAXSIZE)]
        public string Contactless;

        /// <summary>
        /// Builds a newline-separated summary with a description of ResponseCode. The indexer
        /// throws for a code absent from the table or for a null code. The catch then uses the XX
        /// text unless the code is an empty string. So 05 gives DO NOT HONOR, Z9 or null gives
        /// INVALID TRANSACTION, and an empty code gives an empty description.
        /// </summary>
        public string Print()
        {
            string responseCodeDescr = "";
            try
            {
                responseCodeDescr = Evletor.ResponseCode[this.ResponseCode];
            }
            catch (Exception)
            {
                if (ResponseCode != "")
                {
                    responseCodeDescr = Evletor.ResponseCode["XX"];
                }
            }
         // Only these eleven labelled values are included, and the remaining reply fields are not
         // printed. The text has no trailing newline.
         return
            "ResponseCode:" + ResponseCode +
            "\nResponseCode Descripton:" + responseCodeDescr +
            "\nExternalReferenceNumber:" + ExternalReferenceNumber +
            "\nTransactionType:" + TransactionType+
            "\nBatchNumber:" + BatchNumber +
            "\nTransactionID:" + TransactionID +
            "\nTimeStamp:" + TimeStamp +
            "\nAuthorizationID:" + AuthorizationID +
            "\nAcquiringBankID:" + AcquiringBankID +
            "\nAcquiringBankName:" + AcquiringBankName +
            "\nPAN:" + PAN;
        }
    }
}
