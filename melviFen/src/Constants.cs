namespace melviFen
{
    /// <summary>
    /// Defines exported constants of bradavio driver.
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// X Report
        /// </summary>
        public const int REPORT_X = 0;

        /// <summary>
        /// Z Report
        /// </summary>
        public const int REPORT_Z = 1;

        /// <summary>
        /// Z detailed Report
        /// </summary>
        public const int REPORT_Z_DETAILED = 2;

        /// <summary>
        /// Z Report without warnings
        /// </summary>
        public const int REPORT_Z_NOWRN = 3;

        /// <summary>
        /// Z Report without warnings detailed
        /// </summary>
        public const int REPORT_Z_NOWRN_DET = 4;
    }

    /// <summary>
    /// Defines the device status reported by the device's status
    /// </summary>
    public class DevStatus
    {
        /// <summary>
        /// Device busy
        /// </summary>
        public const byte DEVBIT_BUSY = 1;

        /// <summary>
        /// Fatal error
        /// </summary>
        public const byte DEVBIT_FATAL = 2;

        /// <summary>
        /// Paper end
        /// </summary>
        public const byte DEVBIT_PAPEREND = 4;

        /// <summary>
        /// Error in legal CMOS
        /// </summary>
        public const byte DEVBIT_CMOSERROR = 8;

        /// <summary>
        /// Printer on-line
        /// </summary>
        public const byte DEVBIT_PRNONLINE = 16;

        /// <summary>
        /// Cash drawer open
        /// </summary>
        public const byte DEVBIT_OFLINE = 32;

        /// <summary>
        /// EJ mounted
        /// </summary>
        public const byte DEVBIT_FMONLINE = 64;

        /// <summary>
        /// Battery charged -- Not implemented
        /// </summary>
        public const byte DEVBIT_BATERYGOOD = 128;
    }

    /// <summary>
    /// Defines the device's application status
    /// </summary>
    public class AppStatus
    {
        /// <summary>
        /// Not Use
        /// </summary>
        public const byte APPBIT_NOTUSE1 = 1;

        /// <summary>
        /// Day Closed
        /// </summary>
        public const byte APPBIT_DAY = 2;

        /// <summary>
        /// We are inside non fiscal document
        /// </summary>
        public const byte APPBIT_SIP = 4;

        /// <summary>
        /// Recover mode
        /// </summary>
        public const byte APPBIT_RCVR = 8;

        /// <summary>
        /// Not Use
        /// </summary>
        public const byte APPBIT_NOTUSE2 = 16;

        /// <summary>
        /// EJ about to run out of space
        /// </summary>
        public const byte APPBIT_FWARN = 32;

        /// <summary>
        /// Device is Blocked
        /// </summary>
        public const byte APPBIT_DFULL = 64;

        /// <summary>
        /// EJ already full
        /// </summary>
        public const byte APPBIT_FFULL = 128;
    }
}
