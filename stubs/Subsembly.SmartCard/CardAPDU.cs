// Replacement for the Subsembly SmartCard API's command and response APDUs (the API is not to be had):
// ISO 7816-4 short APDUs.
using System;

namespace Subsembly.SmartCard
{
    public class CardCommandAPDU
    {
        internal byte Cla, Ins, P1, P2;
        internal byte[] Data = new byte[0];
        internal int Le;                                    // bytes expected in the answer, 0 for none

        /// <summary>
        /// parse CLA INS P1 P2 [Lc data] [Le]; Le 0 means 256
        /// </summary>
        public static CardCommandAPDU ParseBytes(byte[] bytes)
        {
            CardCommandAPDU apdu = new CardCommandAPDU();
            apdu.Cla = bytes[0];
            apdu.Ins = bytes[1];
            apdu.P1 = bytes[2];
            apdu.P2 = bytes[3];
            int rest = bytes.Length - 4;
            if (rest > 1)
            {
                apdu.Data = new byte[bytes[4]];
                Array.Copy(bytes, 5, apdu.Data, 0, apdu.Data.Length);
                rest -= 1 + apdu.Data.Length;
            }
            if (rest == 1)
                apdu.Le = bytes[bytes.Length - 1] == 0 ? 256 : bytes[bytes.Length - 1];
            else if (rest != 0)
                throw new ArgumentException("no short APDU: " + BitConverter.ToString(bytes));
            return apdu;
        }
    }

    public class CardResponseAPDU
    {
        readonly byte[] data;
        readonly byte sw1, sw2;

        internal CardResponseAPDU(byte[] data, int sw)
        {
            this.data = data;
            sw1 = (byte)(sw >> 8);
            sw2 = (byte)sw;
        }

        public byte[] GetData()
        {
            return data;
        }

        public byte SW1 { get { return sw1; } }
        public byte SW2 { get { return sw2; } }
    }
}
