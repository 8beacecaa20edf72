/*
 * Unit tests for the card data decoders: small helpers build byte buffers from hex and ASCII
 * pieces, and each test passes such a buffer to a loader or data type. The tests then check the
 * decoded value, the text and CSV forms, the raw bytes and how far the buffer's Pos has moved.
 * Several tests read more than one item from the same buffer, so the expected Pos values depend on
 * the order of those reads.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using DradeVik.Melrilin;
using Xunit;

namespace DradeVik.Tests
{
    /// <summary>
    /// byte strings for the decoders: hex (spaces ignored) and text parts
    /// </summary>
    static class Bytes
    {
        internal static byte[] H(string hex)
        {
            hex = hex.Replace(" ", "");
            // Spaces are dropped first, then each pair of hex digits becomes one byte; with an odd
            // digit count the last digit is ignored by the integer division, so "0A B" yields only
            // 0x0A.
            return Enumerable.Range(0, hex.Length / 2).Select(i => byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber)).ToArray();
        }

        internal static byte[] T(string text)
        {
            // Encoding.ASCII turns any character above 127 into '?', so text parts should stay
            // plain ASCII.
            return Encoding.ASCII.GetBytes(text);
        }

        internal static BsBufferItem Of(params byte[][] parts)
        {
            // Joins the parts in order into one buffer, so a test can lay out fields back to back
            // as a card would store them.
            return new BsBufferItem(parts.SelectMany(p => p).ToArray());
        }
    }

    /// <summary>
    /// card data types of SCARD_DRIVER
    /// </summary>
    public class TypeStringTests
    {
        const string Dec012026 = "6B 0E 5E DC";              // 2026-12-01 05:45 UTC

        [Fact]
        public void LoadsNumbersAndRefusesOversizedLoads()
        {
            BsBufferItem b = Bytes.Of(Bytes.H("12 34 56 78 9A BC DE F0"));
            Assert.Equal(0x123456u, BsUtil.Load(b, 3));
            Assert.Equal(0x789ABCDEF0ul, BsUtil.Load64(b, 5));
            // Both loads advanced the same cursor, 3 bytes and then 5 bytes, which ends at the
            // buffer's length of 8.
            Assert.Equal(8, b.Pos);
            // Each nibble is one decimal digit, so the bytes 20 26 read as 2026 and not as 0x2026.
            Assert.Equal(2026u, BsUtil.BCDLoad(Bytes.Of(Bytes.H("20 26")), 2));

            // b is already at position 8 and each width is larger than its result can hold, so the
            // test only pins message number 1 for these calls.
            Assert.Equal(1, Assert.Throws<ParserException>(() => BsUtil.Load(b, 5)).MessageNbr);
            Assert.Equal(1, Assert.Throws<ParserException>(() => BsUtil.Load64(b, 9)).MessageNbr);
            Assert.Equal(1, Assert.Throws<ParserException>(() => BsUtil.BCDLoad(b, 5)).MessageNbr);
        }

        [Fact]
        public void WritesNumbersWithinTheirField()
        {
            byte[] buffer = Bytes.H("FF FF FF FF FF FF FF FF");
            // Values are written big-endian into exactly the given offset and length; bytes
            // outside each field keep their 0xFF.
            BsUtil.Write(0x1234u, buffer, 1, 2);
            BsUtil.Write(0x56789Aul, buffer, 4, 3);
            Assert.Equal(Bytes.H("FF 12 34 FF 56 78 9A FF"), buffer);
        }

        [Fact]
        public void ChecksReferenceValues()
        {
            BsBufferItem b = Bytes.Of(Bytes.H("12 34 00 00 00 00 00 00 00 2A 07"));
            new INTEGER_U16(b, 0x1234);
            // Reads 00 00 at position 2. The Args on the next lines show the expected value first,
            // then the value found, each in decimal and hex.
            ParserException mismatch = Assert.Throws<ParserException>(() => new INTEGER_U16(b, 0x0001));
            Assert.Equal(2, mismatch.MessageNbr);
            Assert.Equal(new object[] { "1 (0x1)", "0 (0x0)" }, mismatch.Args);
            Assert.Equal(2, Assert.Throws<ParserException>(() => new INTEGER_U64(b, 0x2B)).MessageNbr);
            // The two failed checks left Pos at 2, so a mismatch does not consume the field; the
            // successful read on the next line moves Pos to 10.
            Assert.Equal(2, b.Pos);
            Assert.Equal(0x2Aul, (ulong)new INTEGER_U64(b, 0x2A));
            // The U8 mismatch (07 read, 08 expected) surfaces as ApplicationException and not
            // ParserException, and Pos still stays at 10.
            Assert.Throws<ApplicationException>(() => new INTEGER_U8(b, 0x08));
            Assert.Equal(10, b.Pos);
        }

        [Fact]
        public void ConvertsTimesAndDates()
        {
            DateTime time = new DateTime(2026, 12, 1, 5, 45, 0);
            Assert.Equal(time, (DateTime)new TimeReal(Bytes.Of(Bytes.H(Dec012026))));
            Assert.Equal(Bytes.H(Dec012026), new TimeReal(time).Native);
            // The CSV form is the four bytes read as one big-endian count in decimal: 0x6B0E5EDC =
            // 1796103900.
            Assert.Equal("1796103900", new TimeReal(time).ToCSV());

            Assert.Equal(new DateTime(1985, 6, 14), (DateTime)new Datef(Bytes.Of(Bytes.H("19 85 06 14"))));
            // Month 13 and day 40 cannot form a date, so the value falls back to DateTime.MinValue
            // instead of throwing.
            Assert.Equal(DateTime.MinValue, (DateTime)new Datef(Bytes.Of(Bytes.H("20 26 13 40"))));
        }

        [Fact]
        public void DecodesStringsByCodePage()
        {
            // Length 4 and code page 2; B1 decodes to U+0105, ToString trims the trailing space
            // and the CSV keeps it.
            ISO8859_STRING latin2 = new ISO8859_STRING(Bytes.Of(Bytes.H("B1 6C 61 20")), 4, 2);
            Assert.Equal("\u0105la", latin2.ToString());
            Assert.Equal("\u0105la ;2;encoded", latin2.ToCSV());

            ISO8859_STRING unset = new ISO8859_STRING(Bytes.Of(Bytes.T("Abc ")), 4, 255);
            Assert.Equal("Abc", unset.ToString());
            Assert.Equal("Abc ;255;encoded", unset.ToCSV());

            // An unknown code page keeps the raw text with its trailing space, adds a marker, and
            // CSV reports it as unencoded.
            ISO8859_STRING unknown = new ISO8859_STRING(Bytes.Of(Bytes.T("Abc ")), 4, 99);
            Assert.Equal("Abc Cp:99?", unknown.ToString());
            Assert.Equal("Abc ;99;unencoded", unknown.ToCSV());

            // The first byte is the code page, and the 13 characters after it are the number
            // padded with spaces.
            VehicleRegistrationNumber registration = new VehicleRegistrationNumber(Bytes.Of(Bytes.H("01"), Bytes.T("M-SV 1234    ")));
            Assert.Equal("M-SV 1234", registration.VehicleRegNumber);
            Assert.Equal("M-SV 1234    ;1;encoded", registration.ToCSV());
        }

        [Fact]
        public void ReadsCardNumbers()
        {
            byte[] native = Bytes.H("01 0D").Concat(Bytes.T("DF00001234567001")).ToArray();
            FullCardNumber driver = new FullCardNumber(Bytes.Of(native));
            Assert.Equal("DF00001234567001 ( D ), DriverCard", driver.ToString());
            // The 16-character number is split into its first 13 characters and its last three
            // single characters, after the type (1) and nation (13).
            Assert.Equal("1;13;DF00001234567;0;0;1", driver.ToCSV());
            Assert.Equal(native, driver.Native);
            Assert.Equal(native.Skip(1), driver.NativeNoType);
            Assert.Equal(native.Skip(2), driver.CardNumber.Native);
            Assert.Equal("DF000012345670", driver.CardNumber.DriverIdentification);

            FullCardNumber workshop = new FullCardNumber(Bytes.Of(Bytes.H("02 0D"), Bytes.T("DW00000000123401")));
            // For this type-2 card, NativeNoType equals Native, unlike the driver card above.
            Assert.Equal(workshop.Native, workshop.NativeNoType);
        }

        [Fact]
        public void ReadsCardIdentificationAsCardReaderDoes()
        {
            // Layout: nation byte, 16-character number, code page plus a 35-character name, three
            // 4-byte times, two code-page-prefixed 35-character names, a 4-byte BCD date and 2
            // language characters, 143 bytes in all.
            BsBufferItem b = Bytes.Of(Bytes.H("0D"), Bytes.T("DF00001234567001"), Bytes.H("01"), Bytes.T("Sample Authority".PadRight(35)),
                Bytes.H("65 E1 1A 80 65 E1 1A 80 6F 47 1C 00 01"), Bytes.T("MUSTERFRAU".PadRight(35)),
                Bytes.H("01"), Bytes.T("ERIKA ANNA".PadRight(35)), Bytes.H("19 85 06 14"), Bytes.T("de"));
            CardIdentification card = new CardIdentification(b);
            // The holder data is read from where the card data stopped, so the two reads must keep
            // this order.
            DriverCardHolderIdentification holder = new DriverCardHolderIdentification(b);
            Assert.Equal(143, b.Pos);
            Assert.Equal(NationNumeric.D, card.CardIssuingMemberState);
            Assert.Equal("DF00001234567001", card.CardNumber.ToString());
            Assert.Equal("Sample Authority", card.CardIssuingAuthorityName.Name);
            Assert.Equal(new DateTime(2024, 3, 1), card.CardIssueDate);
            Assert.Equal(new DateTime(2029, 2, 28), card.CardExpiryDate);
            Assert.Equal("MUSTERFRAU", holder.CardHolderName.HolderSurname);
            Assert.Equal("ERIKA ANNA", holder.CardHolderName.HolderFirstNames);
            Assert.Equal(new DateTime(1985, 6, 14), holder.CardHolderBirthDate);
            Assert.Equal("de", holder.CardHolderPreferredLanguage);
        }
    }
}
