/*
 * Names single-bit masks for an application status byte; each constant is one distinct bit, so
 * flags combine with | and are tested with &.
 */
using System;

namespace cyraFen
{
    public class AppStatus
    {
        public const Byte APPBIT_NOTUSE1 = 0x01;
        public const Byte APPBIT_DAY = 0x02;
        public const Byte APPBIT_SIP = 0x04;
        public const Byte APPBIT_RCVR = 0x08;
        public const Byte APPBIT_NOTUSE2 = 0x10;
        public const Byte APPBIT_FWARN = 0x20;
        public const Byte APPBIT_DFULL = 0x40;
        public const Byte APPBIT_FFULL = 0x80;
    }
}
