/*
 * Decodes fixed-layout card records from an IBsBuffer. Every constructor reads its bytes at the
 * buffer's current position and advances it, so composite types are built by constructing their
 * parts in the exact order of the byte layout. Text fields are BsBufferItem slices decoded through
 * an encoding chosen from a codepage number, integers are big-endian reads through BsUtil,
 * TimeReal counts seconds from the Unix epoch and Datef is packed BCD. Most types give a display
 * form through ToString and a semicolon-separated form through ToCSV, in which text fields escape
 * their own semicolons.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace DradeVik.Melrilin {

    /// <summary>
    /// Raw byte field of the given size; its display and CSV forms are the inherited hex and
    /// base64.
    /// </summary>
    public class OCTET_STRING : BsBufferItem {
        public OCTET_STRING (IBsBuffer b, int size) : base (b,size) {}
    }

    public class ISO8859_STRING : BsBufferItem {
        /// <summary>
        /// Use Unknown/default codepage to decoded strings
        /// </summary>
        private const string defaultcp = "ISO-8859-1";
        /// <summary>
        /// Holds the codepage exactly as passed, before 255 is mapped to 0, so the CSV and display
        /// output show the number read from the data.
        /// </summary>
        private readonly int codepage;
        /// <summary>
        /// encodig to use for thsi inctance of string
        /// </summary>
        private Encoding encoding;
        /// <summary>
        /// tell wether string was encoded or not
        /// </summary>
        private string msg = "";

        /// <summary>
        /// Creates an instance of ISO8859_STRING with possible bad characther
        /// </summary>
        public ISO8859_STRING (IBsBuffer b, int size,int codepage) : base (b,size) {
            this.codepage = codepage;
            // 255 is handled like 0 and falls through to the default encoding; only the local
            // parameter changes, not the stored field.
            if (codepage == 255) {
                codepage = 0;
            }

            // A codepage n selects the encoding named "ISO-8859-n", so 2 gives "ISO-8859-2". If
            // GetEncoding throws for that name, the code-page-0 default is used instead and msg is
            // set to "?", which ToCSV and ToString report.
            if (codepage > 0) {
                try {
                    encoding = Encoding.GetEncoding("ISO-8859-" + codepage);
                } catch (Exception) {
                    encoding = Encoding.GetEncoding(0);
                    msg = "?";
                } 
            } else {
                encoding = Encoding.GetEncoding(0);
            }
        }

        /// <summary>
        /// Turns form feed, newline, carriage return and vertical tab into visible backslash
        /// escapes and drops NUL characters, so a field padded with NULs after "AB" becomes "AB".
        /// </summary>
        private String RemoveNonPrintable(String s) {
            return s.Replace("\f","\\f").Replace("\n","\\n").Replace("\r","\\r").Replace("\v","\\v").Replace("\0","");
        }
        /// <summary>
        /// The text is left untrimmed and each semicolon is escaped with a backslash, so the field
        /// cannot split a CSV line.
        /// </summary>
        protected string CsvText() {
            return encoding.GetString(Buffer, Start, Length).Replace(";", "\\;"); 
        }

        /// <summary>
        /// Trim runs before NULs are removed, and NUL is not whitespace, so spaces that sit in
        /// front of trailing NULs remain in the result.
        /// </summary>
        protected string StringText() {
            return RemoveNonPrintable(encoding.GetString(Buffer, Start, Length).Trim());
        }

        /// <summary>
        /// Gives three CSV fields: the text, the codepage as passed, and whether the encoding
        /// lookup succeeded, for example ABC;2;encoded.
        /// </summary>
        public override string ToCSV() {
            return string.Join(";", new string[] { CsvText(), this.codepage.ToString(), msg == "?" ? "unencoded" : "encoded" });
        }

		/// <summary>
		/// A failed encoding lookup appends " Cp:", the codepage and "?" to the trimmed text.
		/// </summary>
		public override string ToString() {
			return StringText() + (msg == "?" ? " Cp:" + this.codepage.ToString() + "?" : "");
		}
    }

    /// <summary>
    /// Text field that always uses the code-page-0 default encoding; both outputs give only the
    /// text, with no codepage or status fields.
    /// </summary>
    public class IA5_STRING : ISO8859_STRING {
		public IA5_STRING(IBsBuffer b, int size) : base(b, size, 00) { }

		public override string ToCSV() {
            return CsvText();
        }

        public override string ToString() {
            return StringText();
        }

    }

    /// <summary>
    /// One-byte unsigned field; each constructor advances the buffer by SIZE after reading.
    /// </summary>
    public struct INTEGER_U8 {
        public const int SIZE = 1;
        readonly private byte val;
        public INTEGER_U8  (IBsBuffer b) {
            val = b.Buffer[b.Pos];
            b.Pos += 1;
        }
        public INTEGER_U8 (IBsBuffer b, byte reference) {
            val = b.Buffer[b.Pos];
            // A mismatch throws ApplicationException rather than ParserException, and the position
            // is not advanced.
            if (val != reference) {
                throw new System.ApplicationException ("expected: " 
                    + BsUtil.ToXString(reference) +
                     " is:"+ BsUtil.ToXString(val));
            }
            b.Pos += 1;
        }

        public string ToCSV() { return val.ToString(); }
        public byte[] Native 
        {
            get {
                return new byte[1];
            }
        }
        public override string ToString () { 
            return BsUtil.ToXString (val); 
        }
        /// <summary>
        /// Lets the field be used directly as a byte, which the enum casts and the NameCP codepage
        /// rely on.
        /// </summary>
        public static implicit operator byte (INTEGER_U8 bsval) { 
            return bsval.val; 
        }
    }

    public struct INTEGER_U16 {
        public const int SIZE = 2;
        readonly private ushort val;
        public INTEGER_U16 (IBsBuffer b) {
            // Load with size 2 yields at most 65535, so the ushort cast keeps every bit.
            val = (ushort) BsUtil.Load (b,SIZE);
        }
        public INTEGER_U16 (IBsBuffer b, ushort reference) {
            // Check throws ParserException and leaves the position unchanged when the value read
            // differs from reference.
            val = (ushort) BsUtil.Check (b,SIZE,reference);
        }


        public string ToCSV() { return val.ToString(); }
        
        public override string ToString () { 
            return BsUtil.ToXString (val); 
        }
        public static implicit operator ushort (INTEGER_U16 bsval) { 
            return bsval.val; 
        }
    }


    /// <summary>
    /// Three-byte big-endian value held in a uint, ranging from 0 to 16777215.
    /// </summary>
    public struct INTEGER_U24 {
        public const int SIZE = 3;
        readonly private System.UInt32 val;
        public INTEGER_U24 (IBsBuffer b) {
            val = BsUtil.Load (b,SIZE);
        }
        public INTEGER_U24 (IBsBuffer b, UInt32 reference) {
            val = BsUtil.Check (b,SIZE,reference);
        }
        public string ToCSV() { return val.ToString(); }
        public override string ToString () { 
            return BsUtil.ToXString (val); 
        }
        public static implicit operator UInt32 (INTEGER_U24 bsval) { 
            return bsval.val; 
        }
    }

    public struct INTEGER_U32 {
        public const int SIZE = 4;
        readonly private uint val;
        public INTEGER_U32 (IBsBuffer b) {
            val = BsUtil.Load (b,SIZE);
        }
        public INTEGER_U32 (IBsBuffer b, uint reference) {
            val = BsUtil.Check (b,SIZE,reference);
        }
        public string ToCSV() { return val.ToString(); }
        public override string ToString () { 
            return BsUtil.ToXString (val); 
        }
        public static implicit operator uint (INTEGER_U32 bsval) { 
            return bsval.val; 
        }
    }

    /// <summary>
    /// Five bytes exceed the 4-byte limit of Load, so Load64 reads this field into a ulong.
    /// </summary>
    public struct INTEGER_U40 {
        public const int SIZE = 5;
        readonly private ulong val;
        public INTEGER_U40 (IBsBuffer b) {
            val = BsUtil.Load64 (b,SIZE);
        }
        public INTEGER_U40 (IBsBuffer b, ulong reference) {
            val = BsUtil.Check(b,SIZE,reference);
        }
        public string ToCSV() { return val.ToString(); }
        public override string ToString () { 
            return BsUtil.ToXString (val); 
        }
        public static implicit operator ulong (INTEGER_U40 bsval) { 
            return bsval.val; 
        }
    }
    public struct INTEGER_U64 : IComparable {
        public const int SIZE = 8;
        readonly private ulong val;
        public INTEGER_U64 (IBsBuffer b) {
            val = BsUtil.Load64 (b,SIZE);
        }
        public INTEGER_U64 (IBsBuffer b, ulong reference) {
            val = BsUtil.Check (b,SIZE,reference);
        }
        /// <summary>
        /// Orders by numeric value; any other type, null included, throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj) {
            if (obj is INTEGER_U64) {
                INTEGER_U64 other = (INTEGER_U64)obj;
                return this.val.CompareTo(other.val);
            }
            throw new ArgumentException("object is not a INTEGER_U64");
        }

        public string ToCSV() { return val.ToString(); }

        public override string ToString () { 
            return BsUtil.ToXString (val); 
        }
        public static implicit operator ulong (INTEGER_U64 bsval) { 
            return bsval.val; 
        }
    }

    /// <summary>
    /// Four-byte big-endian count of seconds since the Unix epoch, kept both as the raw count and
    /// as a DateTime of unspecified kind.
    /// </summary>
    public struct TimeReal {
        public const int SIZE = 4;
        readonly private UInt32 val;
        readonly private DateTime time;
        public TimeReal (IBsBuffer b) {
            val = BsUtil.Load (b,SIZE);
            time = new DateTime (1970 , 1 , 1);
            // For example 0x00015180 = 86400 seconds gives a time exactly one day after the epoch.
            time = time.AddSeconds ((double)val);
        }
        public TimeReal (DateTime time) {
            this.time = time;
            // Converts back to whole seconds since the epoch; there are 10,000,000 ticks per
            // second, and the integer division drops any fraction.
            val = (uint) ((this.time.Ticks - new DateTime(1970,1,1).Ticks) / 10000000);
        }
        /// <summary>
        /// Exports the raw seconds count, not a formatted date.
        /// </summary>
        public string ToCSV() { return val.ToString(DateTimeFormatInfo.InvariantInfo); }

        public byte[] Native {
            get {
                byte[] buff = new byte[SIZE];
                // Writes the count as four big-endian bytes, the same layout the reading
                // constructor consumes.
                BsUtil.Write (val, buff, 0, SIZE);
                return buff;
            }
        }
        public override string ToString () { 
            // Shows the time in the current culture's format, followed by the raw count in decimal
            // and hex.
            return time.ToString () + " " + BsUtil.ToXString (val); 
        }
        public string ToDateTimeString() {
            return time.ToString();
        }

        public static implicit operator DateTime (TimeReal bsval) { 
            return bsval.time; 
        }
    }

    /// <summary>
    /// Four-byte packed BCD date: two bytes give a four-digit year, then one byte each gives the
    /// month and the day.
    /// </summary>
    public struct Datef {
        readonly private DateTime time;
        public Datef (IBsBuffer b) {
            int year = (int) BsUtil.BCDLoad (b,2);
            int month = (int) BsUtil.BCDLoad (b,1);
            int day = (int) BsUtil.BCDLoad (b,1);
            // All four bytes are consumed before this point, so an impossible date such as month
            // 13 still advances the buffer and yields DateTime.MinValue instead of an exception.
            try {
                time = new DateTime (year,month,day);
            } catch {
                time = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Formats with the invariant culture's general pattern, so the output does not depend on
        /// the machine's culture.
        /// </summary>
        public string ToCSV() { return time.ToString(DateTimeFormatInfo.InvariantInfo); }

        public override string ToString () { 
            return time.ToShortDateString(); 
        }
        public static implicit operator DateTime (Datef bsval) { 
            return bsval.time; 
        }
    }

    /// <summary>
    /// 36 bytes: one codepage byte followed by a 35-byte name decoded with that codepage.
    /// </summary>
    public struct NameCP {
        readonly private byte codePage;
        readonly private ISO8859_STRING name;
        public byte CodePage {
            get {
                return this.codePage;
            }
        }
        public string Name {
            get {
                return this.name.ToString();
            }
        }

        public NameCP (IBsBuffer b) {
            codePage = new INTEGER_U8 (b);
			// The codepage has to be read first because the name's decoding depends on it.
			name = new ISO8859_STRING (b, 35, codePage);
        }

        /// <summary>
        /// Delegates to the string's three-field CSV form, which already carries the codepage and
        /// the decoding status.
        /// </summary>
        public string ToCSV() { return name.ToCSV(); }

        public byte[] Native 
        { 
            get { 
                // Rebuilds the 36 raw bytes; each use of name.Native yields a fresh copy of the 35
                // name bytes.
                byte [] nbytes = new byte[name.Native.Length + 1];
                nbytes[0] = codePage;
                name.Native.CopyTo (nbytes,1);
                return nbytes;
            } 
        }
        public override string ToString () { 
            // The conversion goes through BsBufferItem's implicit string operator, which calls the
            // virtual ToString, so the decoded, trimmed text comes back rather than hex.
            return this.name; 
        }
        public static implicit operator string (NameCP bsval) { 
            return bsval.name;
        }
    }

    /// <summary>
    /// 72 bytes: the surname NameCP followed by the first-names NameCP, read in that order.
    /// </summary>
    public struct HolderName {
        readonly private NameCP holderSurname;
        readonly private NameCP holderFirstNames;
        public string HolderSurname {
            get {
                return this.holderSurname.ToString();
            }
        }
        public string HolderFirstNames {
            get {
                return this.holderFirstNames.ToString();
            }
        }

        public HolderName (IBsBuffer b) {
            holderSurname = new NameCP (b);
            holderFirstNames = new NameCP (b);
        }

        public string ToCSV() {
            // Each NameCP contributes the three fields of its string's CSV form, so the line has
            // six fields.
            return holderSurname.ToCSV () + ";" + holderFirstNames.ToCSV(); 
        }
        public override string ToString () {
            // Each part is trimmed again so that a single space is the only separator.
            return HolderSurname.Trim() + " " + HolderFirstNames.Trim();
        }
    }

    /// <summary>
    /// 16 bytes: a 13-character owner identification followed by three one-character indexes.
    /// </summary>
    public class CardNumber {
        readonly BsBufferItem thisItem;
        readonly private IA5_STRING ownerIdentification;
        readonly private IA5_STRING cardConsecutiveIndex;
        readonly internal IA5_STRING cardReplacementIndex;
        readonly private IA5_STRING cardRenewalIndex;
        public IA5_STRING OwnerIdentification {
            get {
                return this.ownerIdentification;
            }
        }
        public IA5_STRING CardConsecutiveIndex {
            get {
                return this.cardConsecutiveIndex;
            }
        }
        public IA5_STRING CardReplacementIndex {
            get {
                return this.cardReplacementIndex;
            }
        }
        public IA5_STRING CardRenewalIndex {
            get {
                return this.cardRenewalIndex;
            }
        }

        public CardNumber (IBsBuffer b) {
            // Zero-length marker at the current position; once the four parts are read, SetEndPos
            // turns it into a 16-byte slice covering them, and that slice backs Native and Length.
            thisItem = new BsBufferItem (b);
            ownerIdentification = new IA5_STRING (b, 13);
            cardConsecutiveIndex = new IA5_STRING ( b, 1);
            cardReplacementIndex = new IA5_STRING ( b, 1);
            cardRenewalIndex = new IA5_STRING ( b, 1);
            thisItem.SetEndPos (b.Pos);
        }

        public byte[] Native { get { return thisItem.Native; } }
        public int Length {
            get {
                return thisItem.Length;
            }
        }
        /// <summary>
        /// Joins the trimmed texts of the owner identification and the consecutive index, leaving
        /// out the replacement and renewal indexes.
        /// </summary>
        public string DriverIdentification { get { return ownerIdentification+cardConsecutiveIndex; } }

        public string ToCSV() {
            // Uses each field's untrimmed CSV text, so padding spaces survive here but are trimmed
            // in ToString.
            return string.Join(";", new string[] { 
					ownerIdentification.ToCSV(),
					cardConsecutiveIndex.ToCSV(),
					cardReplacementIndex.ToCSV(),
					cardRenewalIndex.ToCSV()});
        }

        public override string ToString () {
            // The empty strings force string concatenation, so each part contributes its trimmed
            // text.
            return ownerIdentification + ""+
                cardConsecutiveIndex +""+
                cardReplacementIndex +""+
                cardRenewalIndex;
        }
        public static implicit operator string (CardNumber bsval) { 
            return bsval.ToString(); 
        }
    }

    /// <summary>
    /// Three bytes: a one-byte card type followed by a two-byte structure version.
    /// </summary>
    public struct ApplicationIdentification {
        readonly private EquipmentType typeOfTachographCardId;
        readonly private OCTET_STRING cardStructureVersion;
        public EquipmentType TypeOfTachographCardId {
            get {
                return this.typeOfTachographCardId;
            }
        }
        public OCTET_STRING CardStructureVersion {
            get {
                return this.cardStructureVersion;
            }
        }

        public ApplicationIdentification (IBsBuffer b) {
            // INTEGER_U8 converts implicitly to byte, and the byte is then cast to the enum; a
            // value with no named member is kept as a plain number.
            typeOfTachographCardId = (EquipmentType) (byte) new INTEGER_U8 (b);
            cardStructureVersion = new OCTET_STRING (b, 2);
        }
        public override string ToString () {
            return typeOfTachographCardId.ToString();
        }
    }

    public struct CompanyCardApplicationIdentification {
        readonly private INTEGER_U16 noOfCompanyActivityRecords;
        public INTEGER_U16 NoOfCompanyActivityRecords {
            get {
                return this.noOfCompanyActivityRecords;
            }
        }

        public CompanyCardApplicationIdentification (IBsBuffer b) {
            noOfCompanyActivityRecords = new INTEGER_U16 (b);
        }
        public override string ToString () {
            return "noOfCompanyActivityRecords: " + noOfCompanyActivityRecords;
        }
    }

    public struct ControlCardApplicationIdentification {
        readonly private INTEGER_U16 noOfControlActivityRecords;
        public INTEGER_U16 NoOfControlActivityRecords {
            get {
                return this.noOfControlActivityRecords;
            }
        }
        public ControlCardApplicationIdentification (IBsBuffer b) {
            noOfControlActivityRecords = new INTEGER_U16 (b);
        }
        public override string ToString () {
            return "noOfControlActivityRecords: " + noOfControlActivityRecords;
        }
    }
    public struct DriverCardApplicationIdentification {
        readonly private INTEGER_U8 noOfEventsPerType;
        readonly private INTEGER_U8 noOfFaultsPerType;
        readonly private INTEGER_U16 activityStructureLength;
        readonly private INTEGER_U16 noOfCardVehicleRecords;
        readonly private INTEGER_U8 noOfCardPlaceRecords;
        public INTEGER_U8 NoOfEventsPerType {
            get {
                return this.noOfEventsPerType;
            }
        }
        public INTEGER_U8 NoOfFaultsPerType {
            get {
                return this.noOfFaultsPerType;
            }
        }
        public INTEGER_U16 ActivityStructureLength {
            get {
                return this.activityStructureLength;
            }
        }
        public INTEGER_U16 NoOfCardVehicleRecords {
            get {
                return this.noOfCardVehicleRecords;
            }
        }
        public INTEGER_U8 NoOfCardPlaceRecords {
            get {
                return this.noOfCardPlaceRecords;
            }
        }
        /// <summary>
        /// Seven bytes read in this order: 1, 1, 2, 2 and 1 bytes.
        /// </summary>
        public DriverCardApplicationIdentification (IBsBuffer b) {
            noOfEventsPerType = new INTEGER_U8 (b);
            noOfFaultsPerType = new INTEGER_U8 (b);
            activityStructureLength = new INTEGER_U16 (b);
            noOfCardVehicleRecords = new INTEGER_U16 (b);
            noOfCardPlaceRecords = new INTEGER_U8 (b);
        }
        public override string ToString () {
            return string.Format ("StorageSizes: Events {0}, Faults {1}, Activity {2}, Vehicle {3}, Place {4}",
                noOfEventsPerType, noOfFaultsPerType, activityStructureLength,
                noOfCardVehicleRecords, noOfCardPlaceRecords);
        }
    }

    public struct WorkshopCardApplicationIdentification {
        readonly INTEGER_U8 noOfEventsPerType;
        readonly INTEGER_U8 noOfFaultsPerType;
        readonly INTEGER_U16 activityStructureLength;
        readonly INTEGER_U16 noOfCardVehicleRecords;
        readonly INTEGER_U8 noOfCardPlaceRecords;
        readonly INTEGER_U8 noOfCalibrationRecords;
        public INTEGER_U8 NoOfEventsPerType {
            get {
                return this.noOfEventsPerType;
            }
        }
        public INTEGER_U8 NoOfFaultsPerType {
            get {
                return this.noOfFaultsPerType;
            }
        }
        public INTEGER_U16 ActivityStructureLength {
            get {
                return this.activityStructureLength;
            }
        }
        public INTEGER_U16 NoOfCardVehicleRecords {
            get {
                return this.noOfCardVehicleRecords;
            }
        }
        public INTEGER_U8 NoOfCardPlaceRecords {
            get {
                return this.noOfCardPlaceRecords;
            }
        }
        public INTEGER_U8 NoOfCalibrationRecords {
            get {
                return this.noOfCalibrationRecords;
            }
        }
        /// <summary>
        /// Eight bytes: the same layout as the driver variant, plus a trailing one-byte calibration
        /// count.
        /// </summary>
        public WorkshopCardApplicationIdentification (IBsBuffer b) {
            noOfEventsPerType = new INTEGER_U8 (b);
            noOfFaultsPerType = new INTEGER_U8 (b);
            activityStructureLength = new INTEGER_U16 (b);
            noOfCardVehicleRecords = new INTEGER_U16 (b);
            noOfCardPlaceRecords = new INTEGER_U8 (b);
            noOfCalibrationRecords = new INTEGER_U8 (b);
        }
        public override string ToString () {
            return string.Format ("StorageSizes: Events {0}, Faults {1}, Activity {2}, Vehicle {3}, Place {4}, , Calibration {5}",
                noOfEventsPerType, noOfFaultsPerType, activityStructureLength,
                noOfCardVehicleRecords, noOfCardPlaceRecords, noOfCalibrationRecords);
        }
    }

    /// <summary>
    /// 65 bytes: a nation byte, a 16-byte card number, a 36-byte authority name and three 4-byte
    /// TimeReal values.
    /// </summary>
    public struct CardIdentification {
        readonly private NationNumeric cardIssuingMemberState;
        readonly private CardNumber cardNumber;
        readonly private NameCP cardIssuingAuthorityName;
        readonly private DateTime cardIssueDate;
        readonly private DateTime cardValidityBegin;
        readonly private DateTime cardExpiryDate;
        public NationNumeric CardIssuingMemberState {
            get {
                return this.cardIssuingMemberState;
            }
        }
        public CardNumber CardNumber {
            get {
                return this.cardNumber;
            }
        }
        public NameCP CardIssuingAuthorityName {
            get {
                return this.cardIssuingAuthorityName;
            }
        }
        public DateTime CardIssueDate {
            get {
                return this.cardIssueDate;
            }
        }
        public DateTime CardValidityBegin {
            get {
                return this.cardValidityBegin;
            }
        }
        public DateTime CardExpiryDate {
            get {
                return this.cardExpiryDate;
            }
        }
        public CardIdentification (IBsBuffer b) {
            cardIssuingMemberState = (NationNumeric) (byte) new INTEGER_U8 (b);
            cardNumber = new CardNumber (b);
            cardIssuingAuthorityName = new NameCP (b);
            // Each TimeReal converts implicitly to DateTime, so only the time is kept and the raw
            // seconds count is dropped.
            cardIssueDate = new TimeReal (b);
            cardValidityBegin = new TimeReal (b);
            cardExpiryDate = new TimeReal (b);
        }

        public override string ToString () {
            return cardNumber.ToString ();
        }
    }

    /// <summary>
    /// 78 bytes: a 72-byte holder name, a 4-byte BCD birth date and a 2-character language code.
    /// </summary>
    public struct DriverCardHolderIdentification {
        readonly private HolderName cardHolderName;
        readonly private DateTime cardHolderBirthDate;
        readonly private IA5_STRING cardHolderPreferredLanguage;
        public HolderName CardHolderName {
            get {
                return this.cardHolderName ;
            }
        }
        public DateTime CardHolderBirthDate {
            get {
                return this.cardHolderBirthDate ;
            }
        }
        public string CardHolderPreferredLanguage {
            get {
                // The IA5_STRING becomes its trimmed text through the inherited implicit string
                // operator.
                return this.cardHolderPreferredLanguage;
            }
        }
        public DriverCardHolderIdentification (IBsBuffer b) {
            cardHolderName = new HolderName (b);
            // An impossible BCD date is stored here as DateTime.MinValue.
            cardHolderBirthDate = new Datef (b);
            cardHolderPreferredLanguage = new IA5_STRING (b, 2);
        }

        public override string ToString () {
            return cardHolderName.ToString ();
        }
    }

    /// <summary>
    /// Two BCD bytes decoded to a number from 0 to 9999; ToString shows that number in decimal and
    /// hex, so bytes 0x12 0x34 display as "1234 (0x4D2)".
    /// </summary>
    public struct BCDString_16 {
        public const int SIZE = 2;
        readonly private ushort val;
        public BCDString_16(IBsBuffer b) {
            val = (ushort) BsUtil.BCDLoad (b,SIZE);
        }
        public string ToCSV() { return val.ToString(); }
        public override string ToString () { 
            return BsUtil.ToXString (val); 
        }
        public static implicit operator ushort (BCDString_16 bsval) { 
            return bsval.val; 
        }
    }

    /// <summary>
    /// 16 bytes read as two consecutive 8-byte halves; ToString shows both in hex.
    /// </summary>
    public class TDesSessionKey {
        readonly private OCTET_STRING tDesKeyA;
        readonly private OCTET_STRING tDesKeyB;
        public OCTET_STRING TDesKeyA {
            get {
                return tDesKeyA;
            }
        }
        public OCTET_STRING TDesKeyB {
            get {
                return tDesKeyB;
            }
        }
        public TDesSessionKey (IBsBuffer b) {
            tDesKeyA = new OCTET_STRING (b, 8);
            tDesKeyB = new OCTET_STRING (b, 8);
        }
        public override string ToString () {
            return tDesKeyA.ToString () + ", " +
                tDesKeyB.ToString ();
        }
    }

    /// <summary>
    /// Wraps a 16-byte CardNumber and gives its parts as text, with owner identification and
    /// consecutive index joined into one string.
    /// </summary>
    public struct CardNumberDriver {
        readonly private CardNumber cardNumber;

        public string DriverIdentification {
            get {
                return this.cardNumber.DriverIdentification ;
            }
        }

        public string CardReplacementIndex {
            get {
                return this.cardNumber.CardReplacementIndex;
            }
        }
        public string CardRenewalIndex {
            get {
                return this.cardNumber.CardRenewalIndex;
            }
        }

        public CardNumberDriver (IBsBuffer b) {
            cardNumber = new CardNumber (b);
        }

        public string ToCSV () {
            return cardNumber.ToCSV () ;
        }

        public override string ToString () {
            return cardNumber.ToString ();
        }
    }

    /// <summary>
    /// Wraps the same 16-byte CardNumber but gives all four parts as separate texts.
    /// </summary>
    public struct CardNumberOwner {
        readonly private CardNumber cardNumber;

        public string OwnerIdentification {
            get {
                return this.cardNumber.OwnerIdentification;
            }
        }
        public string CardConsecutiveIndex {
            get {
                return this.cardNumber.CardConsecutiveIndex;
            }
        }
        public string CardReplacementIndex {
            get {
                return this.cardNumber.CardReplacementIndex;
            }
        }
        public string CardRenewalIndex {
            get {
                return this.cardNumber.CardRenewalIndex;
            }
        }

        public CardNumberOwner (IBsBuffer b) {
            cardNumber = new CardNumber (b);
        }

        public string ToCSV () {
            return cardNumber.ToCSV ();
        }
        public override string ToString () {
            return cardNumber.ToString ();
        }
    }

    /// <summary>
    /// 18 bytes: a card type byte, a nation byte and a 16-byte card number.
    /// </summary>
    public struct FullCardNumber {
        private const int length = 18;
        readonly private BsBufferItem thisItem;
        readonly private EquipmentType cardType;
        readonly private NationNumeric cardIssuingMemberState;
        readonly private CardNumber cardNumber;
        public EquipmentType CardType {
            get {
                return this.cardType;
            }
        }
        public NationNumeric CardIssuingMemberState {
            get {
                return this.cardIssuingMemberState;
            }
        }
        public CardNumber CardNumber {
            get {
                return this.cardNumber;
            }
        }

        public FullCardNumber (IBsBuffer b) {
            // Marker slice measured with SetEndPos once all three parts are read, so Length
            // reports the bytes actually consumed.
            thisItem = new BsBufferItem (b);
            cardType = (EquipmentType) (byte) new INTEGER_U8 (b);
            cardIssuingMemberState = (NationNumeric) (byte) new INTEGER_U8 (b);
            cardNumber = new CardNumber (b);
            thisItem.SetEndPos (b.Pos);
        }

        public FullCardNumber(EquipmentType cardType, CardIdentification cardIdentification) {
            this.cardType = cardType;
            this.cardIssuingMemberState = cardIdentification.CardIssuingMemberState;
            this.cardNumber = cardIdentification.CardNumber;
            // Assembles the same 18-byte layout that the reading constructor consumes; Array.Copy
            // throws if the card number supplies more than the 16 bytes left after the two header
            // bytes.
            byte[] buffer = new byte[length];
            buffer[0] = (byte)this.cardType;
            buffer[1] = (byte)this.cardIssuingMemberState;

            Array.Copy (this.cardNumber.Native, 0, buffer, 2, this.cardNumber.Native.Length);
            this.thisItem = new BsBufferItem(buffer);
            // Ends the wrapped slice at 18 so that Length matches the value from the reading
            // constructor.
            this.thisItem.SetEndPos(length);            
        }
        public byte[] NativeNoType {
            get {
                // For driver cards the type byte is dropped, giving 17 bytes: the nation followed
                // by the 16 card-number bytes; other card types get the full 18 bytes.
                if (cardType == EquipmentType.DriverCard) {
                    byte[] natives = new byte[17];
                    natives[0] = (byte)cardIssuingMemberState;
                    Array.Copy (cardNumber.Native, 0, natives, 1, 16);
                    return natives;
                } else {
                    return Native;
                }
            }
        }
        public byte[] Native {
            get {
                // Built from the decoded fields rather than from thisItem, with the card-number
                // bytes at offset 2.
                byte[] natives = new byte[length];
                natives[0] = (byte) cardType;
                natives[1] = (byte) cardIssuingMemberState;
                Array.Copy (cardNumber.Native, 0, natives, 2, 16);
                return natives;
            }
        }
        public int Length {
            get {
                return thisItem.Length;
            }
        }

        public string ToCSV() {
            // Writes type and nation as numbers, followed by the four card-number fields, six
            // fields in all.
            return string.Join(";",new string[] { 
                ((byte)cardType).ToString(),
                ((byte)cardIssuingMemberState).ToString(),
                cardNumber.ToCSV() });
        }

		public override string ToString() {
			// The cast uses CardNumber's implicit string operator; the enum fields appear by
			// member name, or as numbers when no member matches.
			return (string) cardNumber + " ( " +
				cardIssuingMemberState + " ), " + cardType;
		}

    }

    /// <summary>
    /// 14 bytes: one codepage byte followed by a 13-byte registration decoded with that codepage.
    /// </summary>
    public struct VehicleRegistrationNumber {
        readonly private byte codePage;
        readonly private ISO8859_STRING vehicleRegNumber;
        public byte CodePage {
            get {
                return this.codePage;
            }
        }
        public string VehicleRegNumber {
            get {
                return this.vehicleRegNumber.ToString();
            }
        }

        public VehicleRegistrationNumber (IBsBuffer b) {
            codePage = (byte) new INTEGER_U8 (b);
            vehicleRegNumber = new ISO8859_STRING ( b, 13, codePage);
        }

        public string ToCSV() {
            return vehicleRegNumber.ToCSV (); 
        }
        public override string ToString () {
            // The implicit string conversion yields the decoded, trimmed text through the virtual
            // ToString.
            return vehicleRegNumber;
        }
    }
}
