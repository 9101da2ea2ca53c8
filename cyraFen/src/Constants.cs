/*
 * Numbers the report kinds 0 through 4; the values are distinct, so they can serve as switch
 * cases.
 */
namespace cyraFen
{
    public class Constants
    {
        public const int REPORT_X = 0;
        public const int REPORT_Z = 1;

        public const int REPORT_Z_DETAILED = 2;
        public const int REPORT_Z_NOWRN = 3;
        public const int REPORT_Z_NOWRN_DET = 4;
    }
}
