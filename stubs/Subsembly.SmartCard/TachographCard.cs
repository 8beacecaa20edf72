// Stand-in for a tachograph card (a device), lying in the stand-in terminal's slot.
// Its files come from a card image in the DDD layout that CardReader writes: blocks of
// FID (2 bytes), type (1: 0 = file contents, 1 = signature, skipped), length (2), data.
// It holds no card keys: its "signature" is the SHA-1 hash of the selected file followed
// by zero bytes, 128 bytes in all.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Subsembly.SmartCard
{
    internal class TachographCard
    {
        static readonly byte[] tachographAid = { 0xFF, 0x54, 0x41, 0x43, 0x48, 0x4F };
        readonly Dictionary<int, byte[]> files = new Dictionary<int, byte[]>();
        byte[] current;                                     // selected file
        byte[] hash;                                        // hash of the last PSO hash

        internal TachographCard(byte[] image)
        {
            for (int pos = 0; pos + 5 <= image.Length; pos += 5 + (image[pos + 3] << 8 | image[pos + 4]))
            {
                if (image[pos + 2] != 0)                    // signature block
                    continue;
                byte[] data = new byte[image[pos + 3] << 8 | image[pos + 4]];
                Array.Copy(image, pos + 5, data, 0, data.Length);
                files[image[pos] << 8 | image[pos + 1]] = data;
            }
        }

        internal void Reset()
        {
            current = null;
        }

        internal CardResponseAPDU Answer(CardCommandAPDU cmd)
        {
            int header = cmd.Cla << 24 | cmd.Ins << 16 | cmd.P1 << 8 | cmd.P2;
            if (header == 0x00A4040C)                                       // select application
                return Status(BitConverter.ToString(cmd.Data) == BitConverter.ToString(tachographAid) ? 0x9000 : 0x6A82);
            if (header == 0x00A4020C)                                       // select file
            {
                byte[] file;
                if (cmd.Data.Length != 2 || !files.TryGetValue(cmd.Data[0] << 8 | cmd.Data[1], out file))
                    return Status(0x6A82);
                current = file;
                return Status(0x9000);
            }
            if (cmd.Cla == 0x00 && (cmd.Ins == 0xB0 || cmd.Ins == 0xD6))    // read / update binary
            {
                int offset = cmd.P1 << 8 | cmd.P2;
                int length = cmd.Ins == 0xB0 ? cmd.Le : cmd.Data.Length;
                if (current == null)
                    return Status(0x6986);
                if (offset >= current.Length)
                    return Status(0x6B00);
                if (offset + length > current.Length)
                    return Status(0x6700);
                if (cmd.Ins == 0xD6)
                {
                    Array.Copy(cmd.Data, 0, current, offset, length);
                    return Status(0x9000);
                }
                byte[] data = new byte[length];
                Array.Copy(current, offset, data, 0, length);
                return new CardResponseAPDU(data, 0x9000);
            }
            if (header == unchecked((int)0x802A9000))                       // PSO hash
            {
                if (current == null)
                    return Status(0x6985);
                using (SHA1 sha1 = SHA1.Create())
                    hash = sha1.ComputeHash(current);
                return Status(0x9000);
            }
            if (header == 0x002A9E9A)                                       // PSO compute digital signature
            {
                if (hash == null)
                    return Status(0x6985);
                byte[] signature = new byte[128];
                hash.CopyTo(signature, 0);
                return new CardResponseAPDU(signature, 0x9000);
            }
            if (header == unchecked((int)0xFFCA0000))                       // terminal's get UID: IC serial number
            {
                byte[] ic;
                if (!files.TryGetValue(0x0005, out ic))
                    return Status(0x6A82);
                byte[] uid = new byte[4];
                Array.Copy(ic, uid, 4);
                return new CardResponseAPDU(uid, 0x9000);
            }
            return Status(0x6D00);
        }

        static CardResponseAPDU Status(int sw)
        {
            return new CardResponseAPDU(null, sw);
        }
    }
}
