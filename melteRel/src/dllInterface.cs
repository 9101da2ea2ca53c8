/*
 * Declares two COM-visible interfaces with the same seven string-in, string-out methods for ESD
 * queries, signatures, reports and Z reports. Each has a fixed GUID as its COM interface ID, and
 * strings cross COM as BSTRs by default.
 */
using System;
using System.Runtime.InteropServices;

namespace melteRel
{
    /// <summary>
    /// Changing this GUID changes the interface ID, so clients built against the old ID no longer
    /// bind to it.
    /// </summary>
    [Guid("A73A2415-7C0f-4E83-81EC-26EBD7266677")]
    //    By default, when the interface attribute is not specified, the dual interface (IUnknown and IDispatch) is used by the COM callable wrapper. 
    public interface dllInterface {

        string get_ESD_Status(string esdIP);

        string get_ESD_Id(string esdIP);

        string get_ESD_Date_Time(string esdIP);

        string get_Signature(string esdIP, string pathABC, string signatureText, string eData);

        string getReportFmToDates(string pathABC, string serno, string fmDate, string toDate, string parastCode, string repPath);

        string getReportFmToZno(string pathABC, string serno, string fmZno, string toZno, string parastCode, string repPasth);

        string issueZReport(string esdIP, string PathABC, string aadeServerUrl, string aadeAESKey);

    }

    /// <summary>
    /// Dispatch-only, so callers reach these members by name or dispatch ID through late binding;
    /// the list repeats dllInterface in the same order.
    /// </summary>
    [Guid("a34186e3-354c-4aa1-8cdf-561bff8ed9a2")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface dllInterfaceEvents
    {
        string get_ESD_Status(string esdIP);

        string get_ESD_Id(string esdIP);

        string get_ESD_Date_Time(string esdIP);

        string get_Signature(string esdIP, string pathABC, string signatureText, string eData);

        string getReportFmToDates(string pathABC, string serno, string fmDate, string toDate, string parastCode, string repPath);

        string getReportFmToZno(string pathABC, string serno, string fmZno, string toZno, string parastCode, string repPasth);

        string issueZReport(string esdIP, string PathABC, string aadeServerUrl, string aadeAESKey);

    }//interface

    //Ends Interface

}//end namespace melteRel
