/*
 * Decodes fixed-layout binary records from an IBsBuffer into immutable structs. Each constructor
 * hands the same buffer to a chain of readers (INTEGER_U8/U16/U24/U32, IA5_STRING, OCTET_STRING,
 * NameCP, TimeReal, FullCardNumber) and to other structs in this file, so the order of assignments
 * in a constructor is the byte layout of that record. Larger records nest smaller ones:
 * WorkshopCardCalibrationRecord and VuCalibrationRecord both embed CalibrationRecord, which embeds
 * VehicleRegistrationIdentification, which PreviousVehicleInfo and FaultRecord also embed. Three
 * structs additionally keep the raw bytes they covered through BsBufferItem. Several offer ToCSV,
 * which gives semicolon-joined numeric columns, and ToString, which gives readable summaries.
 */
using System;
using System.Linq;

namespace DradeVik.Melrilin {
    /// <summary>
    /// Nation byte followed by a registration number, kept together with the raw bytes both were
    /// read from.
    /// </summary>
    public struct VehicleRegistrationIdentification
    {
        /// <summary>
        /// Created before the first field is read and closed with b.Pos after the last one, so
        /// Native spans the bytes of this struct, including those taken by the nested
        /// VehicleRegistrationNumber.
        /// </summary>
        private readonly BsBufferItem thisItem;

        private readonly NationNumeric vehicleRegistrationNation;
        private readonly VehicleRegistrationNumber vehicleRegistrationNumber;

        public NationNumeric VehicleRegistrationNation { get { return vehicleRegistrationNation; } }
        public VehicleRegistrationNumber VehicleRegistrationNumber { get { return vehicleRegistrationNumber; } }

        public VehicleRegistrationIdentification(IBsBuffer b)
        {
          thisItem = new BsBufferItem(b);
          // The reader is narrowed to a byte before the enum cast, so the enum receives the single
          // stored byte; any value from 0 to 255 is accepted even when NationNumeric names no
          // member for it.
          vehicleRegistrationNation = (NationNumeric)(byte) new INTEGER_U8(b);
          vehicleRegistrationNumber = new VehicleRegistrationNumber(b);
          // Must stay after the last read; moving it earlier would cut the trailing bytes out of
          // Native.
          thisItem.SetEndPos(b.Pos);
        }

        public byte[] Native { get { return thisItem.Native; } }

        /// <summary>
        /// The nation goes out as its numeric byte, not the enum name, followed by the registration
        /// number's own CSV; a nation stored as 13 makes the output begin with "13;".
        /// </summary>
        public string ToCSV()
        {
          return string.Join(";", new[] {((byte) vehicleRegistrationNation).ToString(), vehicleRegistrationNumber.ToCSV()});
        }

        public override string ToString()
        {
          // Concatenating the enum prints its member name, or the bare number when the byte
          // matches no member; the registration part uses VehicleRegistrationNumber's own
          // ToString.
          return vehicleRegistrationNumber + " ( " + vehicleRegistrationNation + " )";
        }
    }

    /// <summary>
    /// The two TimeReal values are converted to DateTime on assignment, so only the converted times
    /// are kept, not the readers.
    /// </summary>
    public struct VuDownloadablePeriod
    {
        private readonly DateTime minDownloadableTime;
        private readonly DateTime maxDownloadableTime;

        public DateTime MinDownloadableTime { get { return minDownloadableTime; } }
        public DateTime MaxDownloadableTime { get { return maxDownloadableTime; } }

        public VuDownloadablePeriod(IBsBuffer b)
        {
            // Both bounds come from identical readers, so only this order decides which is the
            // minimum; swapping the lines swaps the bounds.
            minDownloadableTime = new TimeReal(b);
            maxDownloadableTime = new TimeReal(b);
        }

        public override string ToString()
        {
          // Both times use DateTime's default, culture-dependent formatting, joined by a dash.
          return minDownloadableTime + "-" + maxDownloadableTime;
        }
    }

    /// <summary>
    /// Fixed-width calibration block: a 17-character VIN, the registration, three 16-bit constants,
    /// a 15-character tyre size, a speed byte, two 24-bit odometer readings and three timestamps,
    /// in that order.
    /// </summary>
    public struct CalibrationRecord
    {
        private readonly IA5_STRING vehicleIdentificationNumber;
        private readonly VehicleRegistrationIdentification vehicleRegistrationIdentification;
        private readonly ushort wVehicleCharacteristicConstant;
        private readonly ushort kConstantOfRecordingEquipment;
        private readonly ushort lTyreCircumference;
        private readonly IA5_STRING tyreSize;
        private readonly byte authorisedSpeed;
        private readonly uint oldOdometerValue;
        private readonly uint newOdometerValue;
        private readonly DateTime oldTimeValue;
        private readonly DateTime newTimeValue;
        private readonly DateTime nextCalibrationDate;

        public IA5_STRING VehicleIdentificationNumber { get { return vehicleIdentificationNumber; } }
        public VehicleRegistrationIdentification VehicleRegistrationIdentificationVal { get { return vehicleRegistrationIdentification; } }
        public ushort WVehicleCharacteristicConstant { get { return wVehicleCharacteristicConstant; } }
        public ushort KConstantOfRecordingEquipment { get { return kConstantOfRecordingEquipment; } }
        /// <summary>
        /// Raw value as read; the millimetre property below divides it by 8.0 in floating point so
        /// fractions survive, e.g. raw 20001 gives 2500.125, where integer division by 8 would give
        /// 2500.
        /// </summary>
        public ushort LTyreCircumference { get { return lTyreCircumference; } }
        //tyre circumference will be in millimeter
        public float LTyreCircumferenceInMilliMeters { get { return (float)(lTyreCircumference / 8.0); } }
        public IA5_STRING TyreSize { get { return tyreSize; } }
        public byte AuthorisedSpeed { get { return authorisedSpeed; } }
        public uint OldOdometerValue { get { return oldOdometerValue; } }
        public uint NewOdometerValue { get { return newOdometerValue; } }
        public DateTime OldTimeValue { get { return oldTimeValue; } }
        public DateTime NewTimeValue { get { return newTimeValue; } }
        public DateTime NextCalibrationDate { get { return nextCalibrationDate; } }

        public CalibrationRecord(IBsBuffer b)
        {
            // The fixed length of 17 decides how many bytes the string reader takes; changing it
            // shifts every field read after it.
            vehicleIdentificationNumber = new IA5_STRING(b, 17);
            vehicleRegistrationIdentification = new VehicleRegistrationIdentification(b);
            wVehicleCharacteristicConstant = (ushort)new INTEGER_U16(b);
            kConstantOfRecordingEquipment = (ushort)new INTEGER_U16(b);
            lTyreCircumference = (ushort)new INTEGER_U16(b);
            tyreSize = new IA5_STRING(b, 15);
            authorisedSpeed = (byte)new INTEGER_U8(b);
            // 24-bit readings are widened to uint, so they lie between 0 and 16,777,215 and the
            // top byte of the uint is always zero.
            oldOdometerValue = (uint)new INTEGER_U24(b);
            newOdometerValue = (uint)new INTEGER_U24(b);
            oldTimeValue = new TimeReal(b);
            newTimeValue = new TimeReal(b);
            // This record has no BsBufferItem, so unlike VehicleRegistrationIdentification it
            // keeps no copy of its raw bytes.
            nextCalibrationDate = new TimeReal(b);
        }

        public override string ToString()
        {
            // Shows only the VIN and the registration; the constants, odometer readings and times
            // are left out.
            return vehicleIdentificationNumber + " " + vehicleRegistrationIdentification;
        }
    }


    /// <summary>
    /// A purpose byte, then the shared CalibrationRecord, then a 16-character VU part number and
    /// two extended serial numbers, VU first and sensor second.
    /// </summary>
    public struct WorkshopCardCalibrationRecord
    {
        private readonly CalibrationPurpose calibrationPurpose;
        private readonly CalibrationRecord calibrationRecord;
        private readonly IA5_STRING vuPartNumber;
        private readonly ExtendedSerialNumber vuSerialNumber;
        private readonly ExtendedSerialNumber sensorSerialNumber;

        public CalibrationPurpose CalibrationPurposeVal { get { return calibrationPurpose; } }
        public CalibrationRecord CalibrationRecordVal { get { return calibrationRecord; } }
        public IA5_STRING VuPartNumber { get { return vuPartNumber; } }
        public ExtendedSerialNumber VuSerialNumber { get { return vuSerialNumber; } }
        public ExtendedSerialNumber SensorSerialNumber { get { return sensorSerialNumber; } }

        public WorkshopCardCalibrationRecord(IBsBuffer b)
        {
            // Read before calibrationRecord because the purpose byte precedes the embedded record
            // in the buffer.
            calibrationPurpose = (CalibrationPurpose)(byte)new INTEGER_U8(b);
            calibrationRecord = new CalibrationRecord(b);
            vuPartNumber = new IA5_STRING(b, 16);
            vuSerialNumber = new ExtendedSerialNumber(b);
            sensorSerialNumber = new ExtendedSerialNumber(b);
        }

        public override string ToString()
        {
            // Delegates to the embedded record, so the purpose, part number and serial numbers
            // don't appear in the text.
            return calibrationRecord.ToString();
        }
    }


    /// <summary>
    /// Embeds the same CalibrationRecord as the workshop card variant, but preceded by workshop
    /// name, address, card number and expiry date rather than followed by part and serial numbers.
    /// </summary>
    public struct VuCalibrationRecord
    {
        private readonly CalibrationPurpose calibrationPurpose;
        private readonly NameCP workshopName;
        private readonly NameCP workshopAddress;
        private readonly FullCardNumber workshopCardNumber;
        private readonly DateTime workshopCardExpiryDate;
        private readonly CalibrationRecord calibrationRecord;

        public CalibrationPurpose CalibrationPurposeVal { get { return calibrationPurpose; } }
        public NameCP WorkshopName { get { return workshopName; } }
        public NameCP WorkshopAddress { get { return workshopAddress; } }
        public FullCardNumber WorkshopCardNumber { get { return workshopCardNumber; } }
        public DateTime WorkshopCardExpiryDate { get { return workshopCardExpiryDate; } }
        public CalibrationRecord CalibrationRecordVal { get { return calibrationRecord; } }

        public VuCalibrationRecord(IBsBuffer b)
        {
            calibrationPurpose = (CalibrationPurpose)(byte)new INTEGER_U8(b);
            workshopName = new NameCP(b);
            workshopAddress = new NameCP(b);
            workshopCardNumber = new FullCardNumber(b);
            workshopCardExpiryDate = new TimeReal(b);
            // Read last here, whereas WorkshopCardCalibrationRecord reads it second, so the two
            // layouts can't be parsed with each other's constructor.
            calibrationRecord = new CalibrationRecord(b);
        }

        public override string ToString()
        {
            return calibrationRecord.ToString();
        }
    }


    /// <summary>
    /// One byte packing two 4-bit slot codes.
    /// </summary>
    public struct CardSlotsStatus
    {
        private readonly byte status;
        private readonly EquipmentType cardSlot1Status;
        private readonly EquipmentType cardSlot2Status;

        public EquipmentType CardSlot1Status { get { return cardSlot1Status; } }
        public EquipmentType CardSlot2Status { get { return cardSlot2Status; } }

        public CardSlotsStatus(IBsBuffer b)
        {
            status = (byte)new INTEGER_U8(b);
            // The mask keeps the low nibble for slot 1; a status byte of 0x21 gives slot 1 the
            // value 1.
            cardSlot1Status = (EquipmentType)(byte)(status & (byte)0x0F);
            // Shifting right by four keeps the high nibble for slot 2; since status is a byte, no
            // mask is needed after the shift, and 0x21 gives 2.
            cardSlot2Status = (EquipmentType) (status >> 4);
        }

        public string ToCSV()
        {
          // Both slots go out as numbers, so a status byte of 0x21 renders as "1;2".
          return ((byte) cardSlot1Status) + ";" + ((byte) cardSlot2Status);
        }

        public override string ToString()
        {
            return "Slot1: " + cardSlot1Status + " Slot2: " + cardSlot2Status;
        }
    }

    /// <summary>
    /// Download record that keeps its raw bytes and their count alongside the decoded time, company
    /// card number and name.
    /// </summary>
    public struct VuDownloadActivityData
    {
        private readonly BsBufferItem thisItem;

        private readonly DateTime downloadingTime;
        private readonly FullCardNumber companyCardNumber;
        private readonly string companyOrWorkshopName;


        public byte[] Native { get { return thisItem.Native; } }
        /// <summary>
        /// The byte count recorded by thisItem between construction and SetEndPos.
        /// </summary>
        public int Length { get { return thisItem.Length; } }

        public DateTime DownloadingTime { get { return downloadingTime; } }
        public FullCardNumber CompanyCardNumber { get { return companyCardNumber; } }
        public string CompanyOrWorkshopName { get { return companyOrWorkshopName; } }


        public VuDownloadActivityData(IBsBuffer b)
        {
            thisItem = new BsBufferItem(b);
            downloadingTime = ( DateTime) new TimeReal(b);
            companyCardNumber = new FullCardNumber(b);
            // The NameCP is converted to a plain string at read time, so the wrapper is not kept,
            // unlike VuCalibrationRecord, which stores NameCP fields.
            companyOrWorkshopName = (string)new NameCP(b);
            // Closed after the name, so Native and Length include all three fields.
            thisItem.SetEndPos(b.Pos);
        }

        public override string ToString()
        {
            return downloadingTime + " by " + companyOrWorkshopName;
        }
    }

    /// <summary>
    /// Lock period with the company's name, address and card number, plus the raw bytes they were
    /// read from.
    /// </summary>
    public struct VuCompanyLocksRecord
    {
        private readonly BsBufferItem thisItem;

        /// <summary>
        /// Lock-in is read before lock-out; both come from identical TimeReal readers, so the line
        /// order alone decides which is which.
        /// </summary>
        private readonly DateTime lockInTime;
        private readonly DateTime lockOutTime;
        private readonly string companyName;
        private readonly string companyAddress;
        private readonly FullCardNumber companyCardNumber;


        public byte[] Native { get { return thisItem.Native; } }
        public int Length { get { return thisItem.Length; } }

        public DateTime LockInTime { get { return lockInTime; } }
        public DateTime LockOutTime { get { return lockOutTime; } }
        public string CompanyName { get { return companyName; } }
	public string CompanyAddress { get { return companyAddress; } }
        public FullCardNumber CompanyCardNumber { get { return companyCardNumber; } }


        public VuCompanyLocksRecord(IBsBuffer b)
        {
            thisItem = new BsBufferItem(b);
            lockInTime = (DateTime) new TimeReal(b);
            lockOutTime = (DateTime)new TimeReal(b);
            // Name and address are both NameCP reads converted straight to strings, name first.
            companyName = (string)new NameCP(b);
            companyAddress = (string)new NameCP(b);
            companyCardNumber = new FullCardNumber(b);
            // Closed after the card number, the last field, so Native and Length cover the whole
            // record.
            thisItem.SetEndPos(b.Pos);
        }

        public override string ToString()
        {
            // Times use default DateTime formatting; the card number uses FullCardNumber's own
            // ToString.
            return lockInTime + "-" + lockOutTime + " " + companyCardNumber + " " + companyName;
        }
    }

    /// <summary>
    /// Stores the TimeReal values themselves so ToCSV can call TimeReal.ToCSV, while the properties
    /// convert them to DateTime when read.
    /// </summary>
    public struct VuControlActivityRecord
    {
        private readonly ControlType controlType;
        private readonly TimeReal controlTime;
        private readonly FullCardNumber controlCardNumber;
        private readonly TimeReal controlDownloadPeriodBegin;
        private readonly TimeReal controlDownloadPeriodEnd;

        public ControlType ControlTypeVal { get { return controlType; } }
        public DateTime ControlTime { get { return controlTime; } }
        public FullCardNumber ControlCardNumber { get { return controlCardNumber; } }
        public DateTime ControlDownloadPeriodBegin { get { return controlDownloadPeriodBegin; } }
        public DateTime ControlDownloadPeriodEnd { get { return controlDownloadPeriodEnd; } }


        public VuControlActivityRecord(IBsBuffer b)
        {
            controlType = (ControlType)(byte)new INTEGER_U8(b);
            controlTime = new TimeReal(b);
            controlCardNumber = new FullCardNumber(b);
            controlDownloadPeriodBegin = new TimeReal(b);
            controlDownloadPeriodEnd = new TimeReal(b);
        }

        public string ToCSV()
        {
          // The control type goes out as its byte value, then the download period begin and end;
          // controlTime and the card number are not written.
          return string.Join(";", new[] { ((byte)controlType).ToString(), controlDownloadPeriodBegin.ToCSV(), controlDownloadPeriodEnd.ToCSV() });
        }

        public override string ToString()
        {
            // Goes through the DateTime properties so ToShortDateString is available; only dates
            // are shown, in the current culture's short format.
            return $"{controlType}({ControlTime.ToShortDateString()}) Download Period: {ControlDownloadPeriodBegin.ToShortDateString()}-{ControlDownloadPeriodEnd.ToShortDateString()}";
        }
    }

    /// <summary>
    /// Two timestamps followed by a one-byte overspeed count.
    /// </summary>
    public struct VuOverSpeedingControlData
    {
        private readonly TimeReal lastOverspeedControlTime;
        private readonly TimeReal firstOverspeedSince;
        private readonly byte numberOfOverspeedSince;

        public DateTime LastOverspeedControlTime { get { return lastOverspeedControlTime; } }
        public DateTime FirstOverspeedSince { get { return firstOverspeedSince; } }
        public byte NumberOfOverspeedSince { get { return numberOfOverspeedSince; } }


        public VuOverSpeedingControlData(IBsBuffer b)
        {
            lastOverspeedControlTime = new TimeReal(b);
            firstOverspeedSince = new TimeReal(b);
            // A single byte, so the count stored here never exceeds 255.
            numberOfOverspeedSince = (byte)new INTEGER_U8(b);
        }

        public string ToCSV()
        {
          // Writes the count first, then the first-overspeed time; the last control time is not in
          // the CSV.
          return string.Join(";", new[] {numberOfOverspeedSince.ToString(), firstOverspeedSince.ToCSV()});
        }


        public override string ToString()
        {
            return $"since {LastOverspeedControlTime.ToShortDateString()}: {numberOfOverspeedSince} overspeeds, first at {FirstOverspeedSince.ToShortDateString()}";
        }
    }


    /// <summary>
    /// Company name and address, followed by a 2-character preferred language.
    /// </summary>
    public struct CompanyCardHolderIdentification
    {
        private readonly NameCP companyName;
        private readonly NameCP companyAddress;
        private readonly IA5_STRING cardHolderPreferredLanguage;

        /// <summary>
        /// The NameCP is turned into a string on every access rather than once at read time.
        /// </summary>
        public string CompanyName { get { return companyName.ToString(); } }
        public string CompanyAddress { get { return companyAddress.ToString(); } }
        public string CardHolderPreferredLanguage { get { return cardHolderPreferredLanguage; } }

        public CompanyCardHolderIdentification(IBsBuffer b)
        {
            companyName = new NameCP(b);
            companyAddress = new NameCP(b);
            cardHolderPreferredLanguage = new IA5_STRING(b, 2);
        }

        public string ToCSV()
        {
          // Only name and address are written; the preferred language is omitted.
          return companyName.ToCSV() + ";" + companyAddress.ToCSV();
        }

        public override string ToString()
        {
            // Trim removes surrounding whitespace from each part before they are joined with a
            // space.
            return CompanyName.Trim() + " " + CompanyAddress.Trim();
        }
    }

    /// <summary>
    /// Same layout as CompanyCardHolderIdentification, with a HolderName read between the address
    /// and the language.
    /// </summary>
    public struct CardHolderIdentification
    {
        private readonly NameCP name;
        private readonly NameCP address;
        private readonly HolderName cardHolderName;
        private readonly IA5_STRING cardHolderPreferredLanguage;

        public string Name { get { return name.ToString(); } }
        public string Address { get { return address.ToString(); } }
        public HolderName CardHolderName { get { return cardHolderName; } }
        public string CardHolderPreferredLanguage { get { return cardHolderPreferredLanguage; } }

        public CardHolderIdentification(IBsBuffer b)
        {
            name = new NameCP(b);
            address = new NameCP(b);
            // Read after both NameCP fields and before the 2-character language, matching the byte
            // order.
            cardHolderName = new HolderName(b);
            cardHolderPreferredLanguage = new IA5_STRING(b, 2);
        }

        public string ToCSV()
        {
          // Only name and address; cardHolderName and the language are not written.
          return name.ToCSV() + ";" + address.ToCSV();
        }

        public override string ToString()
        {
            return Name.Trim() + " " + Address.Trim();
        }
    }


    /// <summary>
    /// Card insertion and withdrawal record: holder, card number, expiry, insertion time and
    /// odometer, slot, withdrawal time and odometer, previous vehicle, then the manual input flag.
    /// </summary>
    public struct VuCardIWRecord
    {
        private readonly HolderName cardHolderName;
        private readonly FullCardNumber fullCardNumber;
        private readonly DateTime cardExpiryDate;
        private readonly DateTime cardInseritionTime;
        private uint vehicleOdometerValueAtInsertion;	// Range 0 to 2^24-1 
        private CardSlotNumber cardSlotNumber;
        private readonly DateTime cardWithdrawalTime;
        private uint vehicleOdometerValueAtWithdrawal;	// Range 0 to 2^24-1 
        private readonly PreviousVehicleInfo previousVehicleInfo;
        private ManualInputFlag manualInputFlag;		// 0=manual input not occured, 1= Manual input ocurred 

        public HolderName CardHolderName { get { return cardHolderName; } }
        public FullCardNumber FullCardNumberVal { get { return fullCardNumber; } }
        public DateTime CardExpiryDate { get { return cardExpiryDate; } }
        public DateTime CardInseritionTime { get { return cardInseritionTime; } }
        public uint VehicleOdometerValueAtInsertion { get { return vehicleOdometerValueAtInsertion; } }
        public CardSlotNumber CardSlotNumberVal { get { return cardSlotNumber; } }
        public DateTime CardWithdrawalTime { get { return cardWithdrawalTime; } }
        public uint VehicleOdometerValueAtWithdrawal { get { return vehicleOdometerValueAtWithdrawal; } }
        public PreviousVehicleInfo PreviousVehicleInfoVal { get { return previousVehicleInfo; } }
        public ManualInputFlag ManualInputFlagVal { get { return manualInputFlag; } }


        public VuCardIWRecord(IBsBuffer b)
        {
            cardHolderName = new HolderName(b);
            fullCardNumber = new FullCardNumber(b);
            cardExpiryDate = new TimeReal(b);
            cardInseritionTime = new TimeReal(b);
            vehicleOdometerValueAtInsertion =(uint) new INTEGER_U24(b);
            // One byte is narrowed and cast to the slot enum; values the enum doesn't name are
            // kept as raw numbers.
            cardSlotNumber = (CardSlotNumber)(byte)new INTEGER_U8(b);
            cardWithdrawalTime = new TimeReal(b);
            vehicleOdometerValueAtWithdrawal = (uint)new INTEGER_U24(b);
            // The nested PreviousVehicleInfo reads its registration and time from the current
            // position, so it has to stay between the withdrawal odometer and the flag.
            previousVehicleInfo = new PreviousVehicleInfo(b);
            manualInputFlag = (ManualInputFlag)(byte)new INTEGER_U8(b);
        }

        public override string ToString()
        {
            // Holder name with the insertion-to-withdrawal span, in default DateTime formatting.
            return cardHolderName + " " + cardInseritionTime + "-" + cardWithdrawalTime;
        }
    }

    /// <summary>
    /// Registration of the vehicle used before, plus a withdrawal time read straight after it.
    /// </summary>
    public struct PreviousVehicleInfo
    {
        private readonly VehicleRegistrationIdentification vehicleRegistrationIdentification;
        private readonly DateTime cardWithdrawalTime;

        public VehicleRegistrationIdentification vehicleRegistrationIdentificationVal { get { return vehicleRegistrationIdentification; } }
        public DateTime CardWithdrawalTime { get { return cardWithdrawalTime; } }

        public PreviousVehicleInfo(IBsBuffer b)
        {
            vehicleRegistrationIdentification = new VehicleRegistrationIdentification(b);
            cardWithdrawalTime = new TimeReal(b);
        }

        public override string ToString()
        {
            return vehicleRegistrationIdentification + " withdrawn:" + cardWithdrawalTime;
        }
    }

    /// <summary>
    /// VU identity: manufacturer name and address, a 16-character part number, a serial number,
    /// software identification, a manufacturing date and an 8-character approval number.
    /// </summary>
    public struct VuIdentification
    {
        private readonly NameCP vuManufacturerName;
        private readonly NameCP vuManufacturerAddress;
        private readonly IA5_STRING vuPartNumber;
        private readonly ExtendedSerialNumber vuSerialNumber;
        private readonly VuSoftwareIdentification vuSoftwareIdentification;
        private readonly DateTime vuManufacturingDate;
        private readonly IA5_STRING vuApprovalNumber;

        public NameCP VuManufacturerName { get { return vuManufacturerName; } }
        public NameCP VuManufacturerAddress { get { return vuManufacturerAddress; } }
        public IA5_STRING VuPartNumber { get { return vuPartNumber; } }
        public ExtendedSerialNumber VuSerialNumber { get { return vuSerialNumber; } }
        public VuSoftwareIdentification VuSoftwareIdentificationVal { get { return vuSoftwareIdentification; } }
        public DateTime VuManufacturingDate { get { return vuManufacturingDate; } }
        public IA5_STRING VuApprovalNumber { get { return vuApprovalNumber; } }

        public VuIdentification(IBsBuffer b)
        {
            vuManufacturerName = new NameCP(b);
            vuManufacturerAddress = new NameCP(b);
            vuPartNumber = new IA5_STRING(b, 16);
            vuSerialNumber = new ExtendedSerialNumber(b);
            // The nested software identification takes a 4-character version and a timestamp
            // before the manufacturing date is read.
            vuSoftwareIdentification = new VuSoftwareIdentification(b);
            vuManufacturingDate = new TimeReal(b);
            vuApprovalNumber = new IA5_STRING(b, 8);
        }

        public override string ToString()
        {
            return vuManufacturerName + " " + vuSerialNumber;
        }
    }


    /// <summary>
    /// A 32-bit serial number, a 2-byte month-year value held as a string, a type byte and a
    /// manufacturer code byte.
    /// </summary>
    public struct ExtendedSerialNumber
    {
        private readonly uint serialNumber;
        private readonly string monthYear;
        private readonly byte type;
        private readonly byte manufacturerCode;

        public uint SerialNumber { get { return serialNumber; } }
        public string MonthYear { get { return monthYear; } }
        public byte Type { get { return type; } }
        public byte ManufacturerCode { get { return manufacturerCode; } }

        public ExtendedSerialNumber(IBsBuffer b)
        {
            serialNumber = (uint)new INTEGER_U32(b);
            // The 2-byte octet string is converted to string on assignment; only the converted
            // text is kept.
            monthYear = new OCTET_STRING(b, 2);
            type = (byte)new INTEGER_U8(b);
            manufacturerCode = (byte)new INTEGER_U8(b);
        }

        public override string ToString()
        {
            // A manufacturer code of 0x01 returns a fixed message instead of the fields; any other
            // code is printed in uppercase hex without padding, so 0x0A prints "A", followed by
            // the decimal serial and month-year.
            if (manufacturerCode == 0x01)
                return "This is not a extendedSerialNumber, try CertificateAuthorityKID instead";
            else
                return manufacturerCode.ToString("X") + " " + serialNumber + " " + monthYear;
        }
    }

    /// <summary>
    /// A 4-character software version followed by its installation time.
    /// </summary>
    public struct VuSoftwareIdentification
    {
        private readonly IA5_STRING vuSoftwareVersion;
        private readonly DateTime vuSoftInstallationDate;

        public IA5_STRING VuSoftwareVersion { get { return vuSoftwareVersion; } }
        public DateTime VuSoftInstallationDate { get { return vuSoftInstallationDate; } }

        public VuSoftwareIdentification(IBsBuffer b)
        {
            vuSoftwareVersion = new IA5_STRING(b, 4);
            vuSoftInstallationDate = new TimeReal(b);
        }

        public override string ToString()
        {
            // Only the date part of the installation time is shown.
            return vuSoftwareVersion + " " + vuSoftInstallationDate.ToShortDateString();
        }
    }

    /// <summary>
    /// Sensor serial number, 8-character approval number and first pairing time, read in that
    /// order.
    /// </summary>
    public struct SensorPaired
    {
        private readonly ExtendedSerialNumber sensorSerialNumber;
        private readonly IA5_STRING sensorApprovalNumber;
        private readonly DateTime sensorPairingDateFirst;

        public ExtendedSerialNumber SensorSerialNumber { get { return sensorSerialNumber; } }
        public IA5_STRING SensorApprovalNumber { get { return sensorApprovalNumber; } }
        public DateTime SensorPairingDateFirst { get { return sensorPairingDateFirst; } }

        public SensorPaired(IBsBuffer b)
        {
            sensorSerialNumber = new ExtendedSerialNumber(b);
            sensorApprovalNumber = new IA5_STRING(b, 8);
            sensorPairingDateFirst = new TimeReal(b);
        }

        public override string ToString()
        {
            return sensorSerialNumber + " " + sensorPairingDateFirst.ToShortDateString();
        }
    }

    /// <summary>
    /// Issuing authority, a nation byte and a 16-character licence number.
    /// </summary>
    public struct CardDrivingLicenceInformation
    {
        private readonly NameCP drivingLicenceIssuingAuthority;
        private readonly NationNumeric drivingLicenceIssuingNation;
        private readonly IA5_STRING drivingLicenceNumber;

        public NameCP DrivingLicenceIssuingAuthority { get { return drivingLicenceIssuingAuthority; } }
        public NationNumeric DrivingLicenceIssuingNation { get { return drivingLicenceIssuingNation; } }
        /// <summary>
        /// The IA5_STRING is converted to a plain string whenever this property is read.
        /// </summary>
        public string DrivingLicenceNumber { get { return drivingLicenceNumber; } }

        public CardDrivingLicenceInformation(IBsBuffer b)
        {
            drivingLicenceIssuingAuthority = new NameCP(b);
            drivingLicenceIssuingNation = (NationNumeric)(byte)new INTEGER_U8(b);
            drivingLicenceNumber = new IA5_STRING(b, 16);
        }

        public override string ToString()
        {
            // The explicit casts turn both wrappers into strings before concatenation; the nation
            // prints as its enum name or bare number.
            return (string)drivingLicenceNumber + ", " + (string)drivingLicenceIssuingAuthority + " ( " + drivingLicenceIssuingNation + " ) ";
        }
    }



    /// <summary>
    /// Fault type byte, begin and end times kept as TimeReal, and the vehicle registration.
    /// </summary>
    public struct FaultRecord
    {
        private readonly EventFaultType faultType;
        private readonly TimeReal faultBeginTime;
        private readonly TimeReal faultEndTime;
        private readonly VehicleRegistrationIdentification faultVehicleRegistration;

        public EventFaultType FaultType { get { return faultType; } }
        public DateTime FaultBeginTime { get { return faultBeginTime; } }
        public DateTime FaultEndTime { get { return faultEndTime; } }
        public VehicleRegistrationIdentification FaultVehicleRegistration { get { return faultVehicleRegistration; } }

        public FaultRecord(IBsBuffer b)
        {
            faultType = (EventFaultType)(byte)new INTEGER_U8(b);
            faultBeginTime = new TimeReal(b);
            faultEndTime = new TimeReal(b);
            faultVehicleRegistration = new VehicleRegistrationIdentification(b);
        }

        public string ToCSV()
        {
          // Type as its byte value, then begin and end via TimeReal.ToCSV; the registration is not
          // written.
          return string.Join(";", new[] {((byte) faultType).ToString(), faultBeginTime.ToCSV(), faultEndTime.ToCSV()});
        }

        public override string ToString()
        {
            // Concatenation uses TimeReal's own ToString, not the DateTime property.
            return faultBeginTime + " " + faultType;
        }
    }

    /// <summary>
    /// VU fault: type, purpose, begin and end, then four card numbers for driver and co-driver
    /// slots at the fault's begin and end.
    /// </summary>
    public struct VuFaultRecord
    {
        private readonly EventFaultType faultType;
        private readonly EventFaultRecordPurpose faultPurpose;
        private readonly TimeReal faultBeginTime;
        private readonly TimeReal faultEndTime;
        private readonly FullCardNumber cardNumberDriverSlotBegin;
        private readonly FullCardNumber cardNumberCodriverSlotBegin;
        private readonly FullCardNumber cardNumberDriverSlotEnd;
        private readonly FullCardNumber cardNumberCodriverSlotEnd;

        public EventFaultType FaultType { get { return faultType; } }
        public EventFaultRecordPurpose FaultPurpose { get { return faultPurpose; } }
        public DateTime FaultBeginTime { get { return faultBeginTime; } }
        public DateTime FaultEndTime { get { return faultEndTime; } }
        public FullCardNumber CardNumberDriverSlotBegin { get { return cardNumberDriverSlotBegin; } }
        public FullCardNumber CardNumberCodriverSlotBegin { get { return cardNumberCodriverSlotBegin; } }
        public FullCardNumber CardNumberDriverSlotEnd { get { return cardNumberDriverSlotEnd; } }
        public FullCardNumber CardNumberCodriverSlotEnd { get { return cardNumberCodriverSlotEnd; } }

        public VuFaultRecord(IBsBuffer b)
        {
            faultType = (EventFaultType)(byte)new INTEGER_U8(b);
            faultPurpose = (EventFaultRecordPurpose)(byte)new INTEGER_U8(b);
            faultBeginTime = new TimeReal(b);
            faultEndTime = new TimeReal(b);
            // The order of these four reads fixes which card lands in which property; swapping any
            // two would assign cards to the wrong slot or moment.
            cardNumberDriverSlotBegin = new FullCardNumber(b);
            cardNumberCodriverSlotBegin = new FullCardNumber(b);
            cardNumberDriverSlotEnd = new FullCardNumber(b);
            cardNumberCodriverSlotEnd = new FullCardNumber(b);
        }

        public string ToCSV()
        {
          // Same three columns as FaultRecord.ToCSV; purpose and card numbers are left out.
          return string.Join(";", new[] {((byte) faultType).ToString(), faultBeginTime.ToCSV(), faultEndTime.ToCSV()});
        }

        public override string ToString()
        {
            // Begin time uses TimeReal's ToString, followed by the enum name of the fault type.
            return faultBeginTime + " " + faultType;
        }
    }
}
