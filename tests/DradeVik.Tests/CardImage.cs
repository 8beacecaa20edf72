using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

// the card terminal, ScardServer and ScardHandler are singletons: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DradeVik.Tests
{
    /// <summary>
    /// a driver card image, in the DDD layout the stand-in card reads, built from the fields a test needs
    /// </summary>
    class CardImage
    {
        /// <summary>the files CardReader reads, in its order, and their sizes</summary>
        internal static readonly ushort[] Fids = { 0x0002, 0x0005, 0xC108, 0xC100, 0x0501, 0x0520, 0x0505, 0x0504, 0x0502, 0x0503, 0x0506, 0x0508, 0x0522, 0x0507, 0x050E, 0x0521 };
        /// <summary>
        /// Parallel to Fids: Sizes[i] is the length of Fids[i], so both arrays must keep the same
        /// length and order.
        /// </summary>
        static readonly int[] Sizes = { 25, 8, 194, 194, 10, 143, 2606, 5548, 864, 576, 841, 46, 280, 19, 4, 53 };

        internal readonly Dictionary<ushort, byte[]> Files = new Dictionary<ushort, byte[]>();

        internal CardImage(byte cardType = 1, string surname = "MUSTERFRAU", string firstNames = "ERIKA", string cardNumber = "DF00001234567001")
        {
            for (int i = 0; i < Fids.Length; i++)
            {
                byte[] data = new byte[Sizes[i]];
                for (int j = 0; j < data.Length; j++)
                    data[j] = (byte)(i * 31 + j);
                Files[Fids[i]] = data;
            }
            // RefusesWorkshopCard sets 2 here, and the default 1 is read through.
            Files[0x0501][0] = cardType;
            // 143 bytes, matching Sizes for 0x0520. Card number at 1, names at 66 and 102, each
            // name padded to 35 and preceded by a byte set to 1. A name over 35 characters throws.
            byte[] identification = new byte[143];
            Encoding.ASCII.GetBytes(cardNumber).CopyTo(identification, 1);
            identification[65] = 1;
            Encoding.ASCII.GetBytes(surname.PadRight(35)).CopyTo(identification, 66);
            identification[101] = 1;
            Encoding.ASCII.GetBytes(firstNames.PadRight(35)).CopyTo(identification, 102);
            Files[0x0520] = identification;
        }

        /// <summary>writes the image to a temporary file, to be put into the terminal</summary>
        internal string Write()
        {
            MemoryStream image = new MemoryStream();
            foreach (KeyValuePair<ushort, byte[]> file in Files)
            {
                // Header is FID big-endian, type 0, then a 16-bit big-endian length, so a file
                // must stay under 65536 bytes. Blocks follow the dictionary's order.
                image.Write(new byte[] { (byte)(file.Key >> 8), (byte)file.Key, 0, (byte)(file.Value.Length >> 8), (byte)file.Value.Length }, 0, 5);
                image.Write(file.Value, 0, file.Value.Length);
            }
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, image.ToArray());
            return path;
        }
    }
}
