/*
 * Names single-bit masks for a device status byte, one distinct bit per constant, so each flag is
 * tested by applying & to the byte with its mask.
 */
using System;

namespace cyraFen
{
    public class DevStatus
    {
        public const Byte DEVBIT_BUSY = 0x01;
        public const Byte DEVBIT_FATAL = 0x02;
        public const Byte DEVBIT_PAPEREND = 0x04;
        public const Byte DEVBIT_CMOSERROR = 0x08;
        public const Byte DEVBIT_PRNONLINE = 0x10;
        public const Byte DEVBIT_OFLINE = 0x20;
        public const Byte DEVBIT_FMONLINE = 0x40;
        public const Byte DEVBIT_BATERYGOOD = 0x80;
    }
}
