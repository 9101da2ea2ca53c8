using System;


/// <summary>
/// Groups the serial number, status and summary counters of one signing device.
/// </summary>
public struct SIGNDEVICE
{
    public string strSerialNo;
    public SDSTAT Status;
    public SDSUMMARY Summ;
}
/// <summary>
/// Codes are kept as plain ints, so any value fits, including ones outside cmderr.
/// </summary>
public struct SDSTAT
{
    public int bErrorCode;
    public int bDevStatus;
    public int bAppStatus;
}
public struct SDSUMMARY
{
    public Int64 wLastClosure;
    public Int64 dwProgressiveCount;
    public Int64 wDailyCount;
    public Int64 dwBlockDataCount;
    public Int64 wDailyFree;
}
public struct SDVERSION
{
    public string strVendor;
    public string strModel;
    public string strVersion;
};
/// <summary>
/// CreateBSignatureString reads bDate as six characters (year, month, day) and bTime as four or
/// more (hour, minute). Shorter strings make Substring throw.
/// </summary>
public struct SDTIME
{
    public string bDate;
    public string bTime;
};
public struct SDSIGNINFO
{
    public Int64 dwProgressiveNo;
    public Int64 wDailyNo;
    public SDTIME Time;
    public string bSignature;
    public string dSignature;
    public string strDeviceId;
    public Int64 wClosureNo;
};
public struct SDSIGNINFOTOTALS
{
    public Int64 dwProgressiveNo;
    public Int64 wDailyNo;
    public SDTIME Time;
    public string bSignature;
    public string strDeviceId;
    public Int64 wClosureNo;
    public string DailySalesA;
    public string DailySalesB;
    public string DailySalesC;
    public string DailySalesD;
    public string SumSalesA;
    public string SumSalesB;
    public string SumSalesC;
    public string SumSalesD;
}
public struct HEADERS
{
    public string Header1;
    public string Header2;
    public string Header3;
    public string Header4;
    public string Header5;
    public string Header6;
}
/// <summary>
/// Z numbers are int here but Int64 in the sign and summary structs, so copying between them needs
/// a cast.
/// </summary>
public struct STARTENDZDATE
{
    public int StartZ;
    public SDTIME StartDate;
    public int EndZ;
    public SDTIME EndDate;
}
public struct VATRATES
{
    public string vatA;
    public string vatB;
    public string vatC;
    public string vatD;
}

namespace cyraFen
{
    /// <summary>
    /// Values run in declaration order from 0, so ERR_NO_RESOURCES is 15. Inserting a member
    /// renumbers every later one.
    /// </summary>
    public enum MachineState : int
    {
        ERR_SUCCESS = 0,           /* NO Error Encountered.              */
        ERR_BADARGUMENT,           /* BAD Argument.                      */
        ERR_FILEIO_ERROR,          /* A File open or Write Error found.  */
        ERR_COMMUNICATION_ERROR,   /* Communication Failure.             */
        ERR_UNRECOVERABLE_ERROR,   /* An internal region under tampered. */
        ERR_UNEXPECTED_ERROR,      /* An Unexpected exception caught.    */
        ERR_INVALIDDEVICEID,       /* The device driver file is corrupted  or Device Id no associated to any device files on disk. */
        ERR_INVALIDBASEDIR,        /* Device Data disk location is invalid */
        ERR_DEVFILELOAD_ERR,       /* Unable to load the initialization file */
        ERR_NOTSELECTED,           /* Device is not selected for initialization */
        ERR_INVALIDINPUTFILE,      /* The input file (INFOSIGN) is invalid */
        ERR_DEVICE_NOT_FOUND,      /* The device was not found in the disk machine deviceInit.xml file */
        ERR_NETSYS_FAILED,         /* Network system failed */
        ERR_SERVER_UNAVAILABLE,    /* The signing Server is Unavailable */
        ERR_SERVER_COM_ERROR,      /* Communication error to signing Server */
        ERR_NO_RESOURCES
    }
    /// <summary>
    /// Values are positional from 0 to 42 and are compared with the first hex field of a device
    /// reply. For example "0E" parses to 14, CMDERR_BUSY, and "1C" parses to 28, CMDERR_FATAL.
    /// Inserting or reordering members changes which code each name matches.
    /// </summary>
    public enum cmderr
    {
        CMDERR_NONE = 0,
        CMDERR_NUMFIELDS,
        CMDERR_FIELDLONG,
        CMDERR_FIELDSMALL,
        CMDERR_FIELDSIZE,
        CMDERR_FIELDCHECK,
        CMDERR_BADREQ,
        CMDERR_FISCRECNO,
        CMDERR_FISCRECTYPEERR,
        CMDERR_PRNTYPE,
        CMDERR_DAYOPEN,
        CMDERR_NONRTCJUMPER,
        CMDERR_RTCDATA,
        CMDERR_NOTRANSFM,
        CMDERR_BUSY,
        CMDERR_NOMOREHEADER,
        CMDERR_INPROGRESS,
        CMDERR_NOTOPEN,
        CMDERR_SIGNDATAERR,
        CMDERR_SIGNERR,
        CMDERR_TAKEZ,
        CMDERR_ZNUMERR,
        CMDERR_ZRECORDBAD,
        CMDERR_INTOMENU,
        CMDERR_DAYFULL,
        CMDERR_PAPEREND,
        CMDERR_PRINTEROFFLINE,
        CMDERR_FISCALOFFLINE,
        CMDERR_FATAL,
        CMDERR_FISCALFULL,
        CMDERR_NODATA,
        CMDERR_NOSIGNATURE,
        CMDERR_BATTERYBAD,
        CMDERR_RCVROPEN,
        CMDERR_NORESET,
        CMDERR_BADRTC,
        CMDERR_DATEWARNING,
        CMDERR_BADCHARINSTREAM,
        CMDERR_CANTINITFM,
        CMDERR_ISPRINTING,
        CMDERR_PRNBUSY,
        CMDERR_TEMPHIGH,
        CMDERR_ISPRNISBUSY
    }
    // The device's error codes (cmderr values) under the names that melviFen's newEsdFuncs checks.
    public enum err
    {
        /// <summary>
        /// Each value equals its cmderr member, so ERR_FULL is 29 and ERR_INVALIDZ is 21. Any
        /// change to cmderr's order moves these as well.
        /// </summary>
        ERR_SUCCESS = cmderr.CMDERR_NONE,
        ERR_FM_NOTFOUND = cmderr.CMDERR_NONRTCJUMPER,
        ERR_FM_OFFLINE = cmderr.CMDERR_RTCDATA,
        ERR_FM_FAILURE = cmderr.CMDERR_PRINTEROFFLINE,
        ERR_FM_MALFUNCTION = cmderr.CMDERR_FISCALOFFLINE,
        ERR_MALFUNCTION = cmderr.CMDERR_FATAL,
        ERR_FULL = cmderr.CMDERR_FISCALFULL,
        ERR_LOBAT = cmderr.CMDERR_BATTERYBAD,
        ERR_RTCERROR = cmderr.CMDERR_BADRTC,
        ERR_KEYOPEN = cmderr.CMDERR_INTOMENU,
        ERR_NEEDPAPER = cmderr.CMDERR_PAPEREND,
        ERR_RECEIPTOPEN = cmderr.CMDERR_TAKEZ,
        ERR_BUSY = cmderr.CMDERR_DAYFULL,
        ERR_INVALIDMODE = cmderr.CMDERR_DATEWARNING,
        ERR_INVCAT = cmderr.CMDERR_DAYOPEN,
        ERR_NETWORKRECCREATED = cmderr.CMDERR_ISPRINTING,
        ERR_CMDPARSE = cmderr.CMDERR_INPROGRESS,
        ERR_RECEIPTSTAT = cmderr.CMDERR_RCVROPEN,
        ERR_NOTRESET = cmderr.CMDERR_NORESET,
        ERR_INVALIDZ = cmderr.CMDERR_ZNUMERR
    }
    /// <summary>
    /// Numbering starts at 1, so default(status), which is 0, matches no member.
    /// </summary>
    public enum status
    {
        BUSY = 1,    /* The command is busy with sending the request to Device. */
        RETRY,      /* The command is ready to send the request to Device. */
        REPORT,     /* The command is waiting for the Device to respond. */
        FATAL,       /* The command encountered a Fatal Error. */
    }
}
