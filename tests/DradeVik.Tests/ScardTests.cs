using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DradeVik.Melrilin.Scard;
using Subsembly.SmartCard;
using Xunit;

namespace DradeVik.Tests
{
    /// <summary>
    /// ScardServer and ScardCard over the stand-in terminal and card
    /// </summary>
    public class ScardTests : IDisposable
    {
        static readonly byte[] tachographAid = { 0xFF, 0x54, 0x41, 0x43, 0x48, 0x4F };
        readonly ScardServer server = ScardServer.getInstance();
        readonly CardImage card = new CardImage();

        public void Dispose()
        {
            CardTerminalManager.Singleton.RemoveCard();
        }

        [Fact]
        public void SignalsCardEventsAndStatus()
        {
            List<ScardEventArgs> events = new List<ScardEventArgs>();
            List<string> terminalNames = new List<string>();
            ScardEventHandler handler = (sender, e) => { events.Add(e); terminalNames.Add(e.CurrentCardTerminalName); };
            // each subscriber to the new card event hears of it
            CountdownEvent newCardHeard = new CountdownEvent(2);
            ScardNewCardEventHandler newCard = (sender, e) => newCardHeard.Signal();
            ScardHandler.getInstance().ScardEvent += handler;
            ScardHandler.getInstance().ScardNewCardEvent += newCard;
            // The same handler added twice is called twice for each event, so the countdown of 2
            // reaches zero from one insertion.
            ScardHandler.getInstance().ScardNewCardEvent += newCard;
            try
            {
                Assert.Equal(1, server.CardTerminalSlotCount);
                CardTerminalManager.Singleton.InsertCard(card.Write());
                Assert.True(server.HasValidCard());
                Assert.True(newCardHeard.Wait(5000));
                Assert.True(server.ResetCard());

                server.ResetStatistics();
                Assert.True(new ScardCard(server).SelectAID(tachographAid));
                // After the reset, one select shows as two bytes in the statistics text.
                Assert.Contains("Bytes:2 Rate(/s)", server.ShowStatistics());

                // Card_Reset sent with a one-byte data array throws ApplicationException, and its
                // message carries -1 as the error.
                ApplicationException error = Assert.Throws<ApplicationException>(() => server.Cmd(server.MakeCmd(ScCmds.Card_Reset), new byte[] { 0 }));
                Assert.Equal("SCardComand Error -1: ", error.Message);

                CardTerminalManager.Singleton.RemoveCard();
                Assert.False(server.HasValidCard());
                Assert.False(server.ResetCard());
                // With the slot empty, an ISO APDU command throws instead of returning a status.
                Assert.Throws<ApplicationException>(() => server.Cmd(server.MakeCmd(ScCmds.Card_ISOAPDU), new byte[] { 0x00, 0xA4, 0x04, 0x0C }));
            }
            finally
            {
                ScardHandler.getInstance().ScardEvent -= handler;
                ScardHandler.getInstance().ScardNewCardEvent -= newCard;
                ScardHandler.getInstance().ScardNewCardEvent -= newCard;
            }
            // The handlers are removed in finally so that later tests add nothing to these lists;
            // the third event carries an empty terminal name.
            Assert.Equal(new[] { ScStatus.Active, ScStatus.Error, ScStatus.Wait }, events.Select(e => e.Status).ToArray());
            Assert.Equal(new[] { "Stand-in Card Terminal", "Stand-in Card Terminal", "" }, terminalNames);
            Assert.Equal("Status (Device 0): Active", events[0].CardStatusText());
        }

        [Fact]
        public void AcquiresCardThatAnswersOnTheRetry()
        {
            // The 1 makes the first acquire report NoCard, yet HasValidCard still answers true and
            // the following select succeeds.
            CardTerminalManager.Singleton.InsertCard(card.Write(), 1);
            Assert.True(server.HasValidCard());
            Assert.True(new ScardCard(server).SelectAID(tachographAid));
        }

        [Fact]
        public void ReadsAndWritesCardFiles()
        {
            CardTerminalManager.Singleton.InsertCard(card.Write());
            ScardCard scard = new ScardCard(server);
            Assert.True(scard.SelectAID(tachographAid));
            Assert.False(scard.SelectAID(new byte[] { 0xA0, 0x00, 0x00, 0x00, 0x03 }));
            // GetUID returns the first four bytes of file 0x0005.
            Assert.Equal(card.Files[0x0005].Take(4), scard.GetUID());

            // header, data, then the signature block
            Assert.Equal(8, scard.ReadFileSigned(0x0005, -1, 8, false));
            byte[] read = scard.Buffer.ToArray();
            Assert.Equal(new byte[] { 0x00, 0x05, 0x00, 0x00, 0x08 }, read.Take(5));
            Assert.Equal(card.Files[0x0005], read.Skip(5).Take(8));
            // Signature block header: FID 00 05, type 01, length 0x0080 = 128. Two 5-byte headers
            // and 8 data bytes make 18, and the signature adds 128.
            Assert.Equal(new byte[] { 0x00, 0x05, 0x01, 0x00, 0x80 }, read.Skip(13).Take(5));
            Assert.Equal(18 + 128, read.Length);

            // 0x0509 is not in the image, so its select fails and -1 comes back.
            Assert.Equal(-1, scard.ReadFileSigned(0x0509));
            // A second argument of 9, above the file's 8 bytes, throws.
            Assert.Throws<ApplicationException>(() => scard.ReadFileSigned(0x0005, 9, 8, false));
            ApplicationException tooLong = Assert.Throws<ApplicationException>(() => scard.ReadFileSigned(0x0520, -1, 100, true));
            Assert.Equal("aborted read at max size 100", tooLong.Message);

            // written in two blocks, read back whole
            byte[] data = Enumerable.Range(0, 300).Select(i => (byte)(i * 3)).ToArray();
            Assert.True(scard.WriteFile(0x0505, data));
            Assert.False(scard.WriteFile(0x0509, data));
            ScardCard again = new ScardCard(server);
            // A new ScardCard starts with its own buffer. The file keeps its 2606 bytes, and the
            // first 300 after the 5-byte header are now the written ones.
            Assert.Equal(2606, again.ReadFileSigned(0x0505, 2606, 6202, true));
            Assert.Equal(data, again.Buffer.ToArray().Skip(5).Take(300));
        }
    }
}
