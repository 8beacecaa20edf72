/*
 * Reads and writes big-endian unsigned integers of up to 4 bytes (uint) or 8 bytes (ulong), and
 * decodes packed BCD numbers. Each IBsBuffer overload reads at the buffer's Pos and then advances
 * Pos by size, while the array overloads touch no position. Check compares the value read with an
 * expected one and throws ParserException number 2 before advancing, so Pos stays put on a
 * mismatch. A size wider than the result type throws number 1.
 */
using System;

namespace DradeVik.Melrilin {
    public class BsUtil {
        private const string OUTOFBOUNDMSG = "outOfBound, size is: {0}, max size supported is {1}";
        private const string SIZEERRORMSG = "Size Error, expected: {0} is: {1}";

        public static uint Load(IBsBuffer b, int size) {
            uint val = Load(b.Buffer, b.Pos, size);
            b.Pos += size;
            return val;
        }
        public static uint Load (byte [] buffer, int pos, int size) {
            if (size > 4) {
                throw new ParserException(1,OUTOFBOUNDMSG, new object[] { size, 4 });
            }
            uint res = 0;
            // Each byte shifts the running result left by 8 before being added, so bytes 0x01 0x02
            // give 0x0102 = 258; size 0 gives 0.
            for (int i = pos; i < pos+size; ++i) {
                res = res << 8;
                res += buffer[i];
            }
            return res;
        }

        public static void Write (uint val, byte [] buffer,int pos, int size) {
            // The whole field is zeroed first, then low-order bytes are written from the field's
            // end backwards, so 258 in a 3-byte field becomes 00 01 02; any bytes before the last
            // four stay zero.
            Array.Clear (buffer,pos,size);
            for (int i = pos + Math.Min(size,4) - 1; i >=pos ; --i) {
                buffer[i] = (byte) (val & 0xff);
                val = val >> 8;
            }
        }

        public static uint Check (IBsBuffer b, int size, uint reference) {
            uint val = Load (b.Buffer, b.Pos, size);
            if (val != reference) {
                throw new ParserException (2,SIZEERRORMSG, ToXString(reference), ToXString (val));
            }
            b.Pos += size;
            return val;
        }

        public static string ToXString (uint val) {
            // Formats the value as decimal followed by hex, so 258 gives "258 (0x102)".
            return val.ToString () + " (0x" + val.ToString ("X") + ")";
        }

        public static uint BCDLoad (IBsBuffer b, int size) {
            uint val = BCDLoad (b.Buffer, b.Pos, size);
            b.Pos += size;
            return val;
        }
        public static uint BCDLoad(byte[] buffer, int pos, int size) {
            if (size > 4) {
                throw new ParserException(1, OUTOFBOUNDMSG, new object[] { size, 4 });
            }
            uint res = 0;
            // Each byte holds two decimal digits, high nibble first, so the result is multiplied
            // by 100 per byte: 0x12 0x34 gives 12 * 100 + 34 = 1234.
            for (int i = pos; i < pos + size; ++i) {
                res *= 100;
                res += (uint) ((buffer[i] & 0xf) + (buffer[i] >> 4) * 10);
            }
            return res;
        }

        public static ulong Load64 (IBsBuffer b, int size) {
            ulong val = Load64 (b.Buffer, b.Pos, size);
            b.Pos += size;
            return val;
        }
        public static ulong Load64 (byte [] buffer, int pos, int size) {
            if (size > 8) {
                throw new ParserException (1, OUTOFBOUNDMSG, size, 8);
            }
            ulong res = 0;
            for (int i = pos; i < pos+size; ++i) {
                res = res << 8;
                res += buffer[i];
            }
            return res;
        }

        public static void Write (ulong val, byte [] buffer,int pos, int size) {
            Array.Clear (buffer,pos,size);
            // As in the 32-bit Write, at most 8 low-order bytes are written, and the leading bytes
            // of a longer field stay zero.
            for (int i = pos + Math.Min(size,8) - 1; i >=pos ; --i) {
                buffer[i] = (byte) (val & 0xff);
                val = val >> 8;
            }
        }
        public static ulong Check (IBsBuffer b, int size, ulong reference) {
            ulong val = Load64 (b.Buffer, b.Pos, size);
            if (val != reference) {
                throw new ParserException (2, SIZEERRORMSG, ToXString (reference), ToXString (val));
            }
            b.Pos += size;
            return val;
        }

        public static string ToXString (ulong val) {
            return val.ToString () + " (0x" + val.ToString ("X") + ")";
        }
        public static ulong BCDLoad64 (IBsBuffer b, int size) {
            ulong val = BCDLoad64 (b.Buffer, b.Pos, size);
            b.Pos += size;
            return val;
        }
        public static ulong BCDLoad64(byte[] buffer, int pos, int size) {
            if (size > 8) {
                throw new ParserException(1, OUTOFBOUNDMSG, size, 8);
            }
            ulong res = 0;
            for (int i = pos; i < pos + size; ++i) {
                res *= 100;
                res += (ulong) ((buffer[i] & 0xf) + (buffer[i] >> 4) * 10);
            }
            return res;
        }
    }
}
