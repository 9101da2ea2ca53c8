/*
 * Keeps configuration values as static strings and writes them to the file named by
 * AppDataClass.setingsFile. saveConfig writes one line per setting, wrapping each value in an
 * opening and closing tag. Several tag names differ from the field names, so any reader must match
 * the tags, not the fields. Nothing here reads the file back.
 */
using System.IO;

namespace melviFen
{
    public static class configClass
    {
        public static string PathabcFiles = "";
        public static string PathEncrypt = "";
        public static string PathReport = "";
        public static string AFMekdoth = "";
        /// <summary>
        /// These rates are stored as strings and saved exactly as they are, with no numeric check.
        /// </summary>
        public static string RateA = "6";
        public static string RateB = "13";
        public static string RateC = "24";
        public static string RateD = "36";
        public static string urlServer = "";

        public static string AESKey = "";
        public static string SendGGPS = "";
        public static string training = "";
        public static string ValidAESCode = "";
        public static string CheckVatCalc = "";
        public static string esdIP = "";
        public static string tcpIp = "";
        public static string tcpPort = "";
        public static string netProtocol = "3";
        public static string tmpSendTime = "";
        /// <summary>
        /// This field has no initializer, so it starts as null. String concatenation writes a null
        /// value as nothing between its tags.
        /// </summary>
        public static string serverSyncUntil;
        public static string URLRedirect = "http://203.0.113.10/myweb/webredir.php";
        public static void saveConfig()
        {
            // A StreamWriter built from only a path creates the file, or truncates it if it
            // exists, so each save replaces the whole file. It throws if setingsFile is null or
            // empty.
            StreamWriter sw = new StreamWriter(AppDataClass.setingsFile);

            sw.WriteLine("<mtxtPathabcFiles>" + PathabcFiles + "</mtxtPathabcFiles>");
            sw.WriteLine("<mtxtPathEncrypt>" + PathEncrypt + "</mtxtPathEncrypt>");
            sw.WriteLine("<mtxtPathReport>" + PathReport + "</mtxtPathReport>");
            sw.WriteLine("<mtxtAFMekdoth>" + AFMekdoth + "</mtxtAFMekdoth>");
            sw.WriteLine("<mtxtRateA>" + RateA + "</mtxtRateA>");
            sw.WriteLine("<mtxtRateB>" + RateB + "</mtxtRateB>");
            sw.WriteLine("<mtxtRateC>" + RateC + "</mtxtRateC>");
            sw.WriteLine("<mtxtRateD>" + RateD + "</mtxtRateD>");
            sw.WriteLine("<mtxtURLServer>" + urlServer + "</mtxtURLServer>");
            sw.WriteLine("<mtxtAESKey>" + AESKey + "</mtxtAESKey>");
            sw.WriteLine("<mtxtTraining>" + training + "</mtxtTraining>");
            sw.WriteLine("<mtxtSendGGPS>" + SendGGPS + "</mtxtSendGGPS>");
            sw.WriteLine("<mtxtValidAESCode>" + ValidAESCode + "</mtxtValidAESCode>");
            sw.WriteLine("<mtxtCheckVatCalc>" + CheckVatCalc + "</mtxtCheckVatCalc>");
            sw.WriteLine("<mtxtEsdIP>" + esdIP + "</mtxtEsdIP>");
            sw.WriteLine("<mtxtTCPIp>" + tcpIp + "</mtxtTCPIp>");
            sw.WriteLine("<mtxtPort>" + tcpPort + "</mtxtPort>");
            sw.WriteLine("<mtxtTmpSendTime>" + tmpSendTime + "</mtxtTmpSendTime>");
            sw.WriteLine("<mtxtserverSyncUntil>" + serverSyncUntil + "</mtxtserverSyncUntil>");

            // Close also flushes the writer and releases the file, so the saved content is
            // complete once both calls return.
            sw.Flush();

            sw.Close();

        }
    }
}
