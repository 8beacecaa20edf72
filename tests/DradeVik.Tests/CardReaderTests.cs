using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DradeVik.Melrilin;
using DradeVik.Melrilin.Scard;
using Dradevik.Melrilin.ReaderLight;
using Subsembly.SmartCard;
using Xunit;

namespace DradeVik.Tests
{
    /// <summary>
    /// a card put into the stand-in terminal, read by CardReader through ScardServer and ScardCard
    /// </summary>
    public class CardReaderTests : IDisposable
    {
        readonly CardReader reader = new CardReader();
        readonly List<string> steps = new List<string>();
        readonly List<string> translated = new List<string>();
        readonly ManualResetEvent done = new ManualResetEvent(false);
        string filename;
        MemoryStream data;

        public CardReaderTests()
        {
            reader.CardReadStep += (step, text) =>
            {
                steps.Add(step + ": " + text);
                if (step == -1)
                    done.Set();
            };
            reader.TranslateCardReadStep += (step, textId, text, args) => translated.Add(step + "/" + textId);
            reader.NewCardDataReady += (name, ddd) =>
            {
                filename = name;
                data = ddd;
                done.Set();
            };
        }

        public void Dispose()
        {
            reader.ReleaseScardHandler();
            CardTerminalManager.Singleton.RemoveCard();
        }

        /// <returns>true when the read ended, with data or with an error</returns>
        bool Insert(CardImage card, int seconds = 20)
        {
            CardTerminalManager.Singleton.InsertCard(card.Write());
            // False means neither event arrived in time, which the disabled and released cases
            // expect with a one-second wait.
            return done.WaitOne(seconds * 1000);
        }

        [Fact]
        public void ReadsDriverCardIntoDddImage()
        {
            CardImage card = new CardImage();
            Assert.True(Insert(card));

            Assert.Matches(@"^C_\d{8}_\d{4}_E_MUSTERFRAU_DF00001234567001\.DDD$", filename);
            Assert.Equal(filename, reader.FilenameDDD);
            Assert.Same(data, reader.Buffer);

            List<string> expected = new List<string>();
            for (int i = 0; i < CardImage.Fids.Length; i++)
            {
                ushort fid = CardImage.Fids[i];
                // Every file gets a contents block, but only files from the fifth on (after
                // 0x0002, 0x0005 and the two certificates) also get a 128-byte signature block, so
                // 16 files give 28 blocks.
                expected.Add(String.Format("{0:X4}/0/{1}", fid, card.Files[fid].Length));
                if (i >= 4)
                    expected.Add(String.Format("{0:X4}/1/128", fid));
            }
            byte[] image = data.ToArray();
            List<string> blocks = new List<string>();
            // Walks the written image block by block, each block starting with a 5-byte header of
            // FID, type and big-endian length, and checks every contents block against the card's
            // own bytes.
            for (int pos = 0, length; pos < image.Length; pos += 5 + length)
            {
                ushort fid = (ushort)(image[pos] << 8 | image[pos + 1]);
                length = image[pos + 3] << 8 | image[pos + 4];
                blocks.Add(String.Format("{0:X4}/{1}/{2}", fid, image[pos + 2], length));
                if (image[pos + 2] == 0)
                    Assert.Equal(card.Files[fid], image.Skip(pos + 5).Take(length));
            }
            Assert.Equal(expected, blocks);

            // the card's last download time is now
            ScardCard scard = new ScardCard(ScardServer.getInstance());
            // Reads 0x050E again with a fresh ScardCard; its buffer starts with the 5-byte block
            // header, so the time stamp is parsed from position 5.
            Assert.Equal(4, scard.ReadFileSigned((ushort)EfFileId.EfCardDownload, 4));
            DateTime download = new TimeReal(new BsBufferItem(scard.Buffer.ToArray()) { Pos = 5 });
            Assert.InRange(download, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));

            int[] stepNumbers = { 0, 1, 2, 3, 4, 5, 6, 10, 11, 12, 30, 60, 70, 80, 91, 92, 93, 94, 95, 0 };
            Assert.Equal(stepNumbers, steps.Select(s => int.Parse(s.Split(':')[0])));
            Assert.Equal("0: Card Inserted", steps.First());
            Assert.StartsWith("0: Read done: Total: ", steps.Last());
            // The 20 step numbers pair with text ids 1001 to 1021 minus 1008, which also makes 20
            // ids, so each step is checked against its own id.
            Assert.Equal(stepNumbers.Zip(Enumerable.Range(1001, 21).Where(id => id != 1008), (step, id) => step + "/" + id), translated);
        }

        [Fact]
        public void RefusesWorkshopCard()
        {
            Assert.True(Insert(new CardImage(cardType: 2)));
            Assert.Equal(new[] { "99: Card not supported", "-1: Card not supported, Only Driver Cards are supported" }, steps.Skip(steps.Count - 2));
            Assert.Equal("-1/9104", translated.Last());
            Assert.Null(filename);
        }

        [Fact]
        public void EndsInFidReadErrorWithoutVehiclesUsedFile()
        {
            CardImage card = new CardImage();
            // Without 0x0505 the card answers the select of that file with 0x6A82, and the read
            // ends with text id 9001 and no file.
            card.Files.Remove(0x0505);
            Assert.True(Insert(card));
            Assert.Equal("-1: Card FID read error", steps.Last());
            Assert.Equal("-1/9001", translated.Last());
            Assert.Null(filename);
        }

        [Fact]
        public void EndsInReadErrorForVehiclesUsedFileBelowItsMinimum()
        {
            CardImage card = new CardImage();
            // 2000 zero bytes where the image normally holds 2606, so the read ends with text id
            // 9105 instead of data.
            card.Files[0x0505] = new byte[2000];
            Assert.True(Insert(card));
            Assert.StartsWith("-1: Error reading FID  505: ", steps.Last());
            Assert.Equal("-1/9105", translated.Last());
            Assert.Null(filename);
        }

        [Fact]
        public void IgnoresCardWhenDisabledOrReleased()
        {
            reader.Disabled = true;
            // While Disabled, the insertion brings no step within one second; the card is then
            // pulled so that the next insert raises a new insertion event.
            Assert.False(Insert(new CardImage(), 1));
            CardTerminalManager.Singleton.RemoveCard();
            reader.Disabled = false;
            // After ReleaseScardHandler the reader hears no insertion either, even though Disabled
            // is back off.
            reader.ReleaseScardHandler();
            Assert.False(Insert(new CardImage(), 1));
            Assert.Empty(steps);
        }
    }
}
