/*
 * Decodes records read from a vehicle unit or a card, each as an immutable struct filled field by
 * field from an IBsBuffer in byte order. Time fields are read as TimeReal; some are stored as
 * TimeReal and exposed as DateTime, and others are converted at once. Enum fields come from single
 * bytes cast without validation. ToString gives a short readable summary, and the two event
 * records also offer a semicolon-separated ToCSV line. ActivityChangeInfo packs a time of day and
 * several flags into one 16-bit value and unpacks them with masks.
 */
using System;

namespace DradeVik.Melrilin
{
    /// <summary>
    /// Vu event record (VuEventRecord)
    /// </summary>
    public struct VuEventRecord
    {
        private readonly EventFaultType faultType;  // classified type
        private readonly EventFaultRecordPurpose faultPurpose;
        private readonly TimeReal faultBeginTime;
        private readonly TimeReal faultEndTime;
        private readonly FullCardNumber cardNumberDriverSlotBegin;   // DriverSlot
        private readonly FullCardNumber cardNumberCodriverSlotBegin; // CodriverSlot
        private readonly FullCardNumber cardNumberDriverSlotEnd;     // DriverSlot
        private readonly FullCardNumber cardNumberCodriverSlotEnd;   // CodriverSlot
        private byte similarEventsNumber;

        public EventFaultType FaultType { get { return faultType; } }
        public EventFaultRecordPurpose FaultPurpose { get { return faultPurpose; } }
        public DateTime FaultBeginTime { get { return faultBeginTime; } }
        public DateTime FaultEndTime { get { return faultEndTime; } }
        public FullCardNumber CardNumberDriverSlotBegin { get { return cardNumberDriverSlotBegin; } }
        public FullCardNumber CardNumberCodriverSlotBegin { get { return cardNumberCodriverSlotBegin; } }
        public FullCardNumber CardNumberDriverSlotEnd { get { return cardNumberDriverSlotEnd; } }
        public FullCardNumber CardNumberCodriverSlotEnd { get { return cardNumberCodriverSlotEnd; } }
        public byte SimilarEventsNumber { get { return similarEventsNumber; } }

        /// <summary>
        /// Reads, in order: one type byte, one purpose byte, begin and end times, four card numbers
        /// (driver and co-driver slot at the begin, then the same at the end), and one count byte.
        /// </summary>
        public VuEventRecord(IBsBuffer b)
        {
            faultType = (EventFaultType)(byte)new INTEGER_U8(b);
            faultPurpose = (EventFaultRecordPurpose)(byte)new INTEGER_U8(b);
            faultBeginTime = new TimeReal(b);
            faultEndTime = new TimeReal(b);
            cardNumberDriverSlotBegin = new FullCardNumber(b);
            cardNumberCodriverSlotBegin = new FullCardNumber(b);
            cardNumberDriverSlotEnd = new FullCardNumber(b);
            cardNumberCodriverSlotEnd = new FullCardNumber(b);
            similarEventsNumber = (byte)new INTEGER_U8(b);
        }

        /// <summary>
        /// Produces "type;begin;end". The type is written as its numeric byte value, so type 5
        /// gives "5;…;…". Purpose, card numbers and similar-event count are left out.
        /// </summary>
        public string ToCSV()
        {
            return String.Join(";", new string[] {
                ((byte)this.faultType).ToString(), this.faultBeginTime.ToCSV(),
                this.faultEndTime.ToCSV()});
        }

        public override string ToString()
        {
            // Shows the begin time followed by the fault type's name.
            return string.Format("{0} {1}", faultBeginTime, faultType);
        }
    }

    /// <summary>
    /// Over speeding event record (VuOverSpeedingEventRecord)
    /// </summary>
    public struct VuOverSpeedingEventRecord
    {
        private readonly EventFaultType faultType;  // classified type
        private readonly EventFaultRecordPurpose faultPurpose;
        private readonly TimeReal faultBeginTime;
        private readonly TimeReal faultEndTime;
        private byte maxSpeedValue;
        private byte averageSpeedValue;
        private readonly FullCardNumber cardNumberDriverSlotBegin;   // DriverSlot
        private byte similarEventsNumber;

        public EventFaultType FaultType { get { return faultType; } }
        public EventFaultRecordPurpose FaultPurpose { get { return faultPurpose; } }
        public DateTime FaultBeginTime { get { return faultBeginTime; } }
        public DateTime FaultEndTime { get { return faultEndTime; } }
        public byte MaxSpeedValue { get { return maxSpeedValue; } }
        public byte AverageSpeedValue { get { return averageSpeedValue; } }
        public FullCardNumber CardNumberDriverSlotBegin { get { return cardNumberDriverSlotBegin; } }
        public byte SimilarEventsNumber { get { return similarEventsNumber; } }

        /// <summary>
        /// Same start as VuEventRecord, but after the two times come the maximum and average speeds
        /// as single bytes (0 to 255), then one driver-slot card number and the count byte.
        /// </summary>
        public VuOverSpeedingEventRecord(IBsBuffer b)
        {
            faultType = (EventFaultType)(byte)new INTEGER_U8(b);
            faultPurpose = (EventFaultRecordPurpose)(byte)new INTEGER_U8(b);
            faultBeginTime = new TimeReal(b);
            faultEndTime = new TimeReal(b);
            maxSpeedValue = (byte)new INTEGER_U8(b);
            averageSpeedValue = (byte)new INTEGER_U8(b);
            cardNumberDriverSlotBegin = new FullCardNumber(b);
            similarEventsNumber = (byte)new INTEGER_U8(b);
        }

        /// <summary>
        /// Extends the event CSV layout with the maximum and average speed, giving five fields in
        /// all.
        /// </summary>
        public string ToCSV()
        {
            return String.Join(";", new string[] {
                ((byte)this.faultType).ToString(), this.faultBeginTime.ToCSV(),
                this.faultEndTime.ToCSV(), this.maxSpeedValue.ToString(), this.averageSpeedValue.ToString()});
        }

        public override string ToString()
        {
            // Shows begin time, type, and the maximum and average speeds.
            return
                faultBeginTime + " " +
                faultType + " MaxSpeed: " + maxSpeedValue + " AvgSpeed: " + averageSpeedValue;
        }
    }

    /// <summary>
    /// Signed activity change info (2 bytes) (ActivityChangeInfo)
    /// </summary>
    public struct ActivityChangeInfo
    {
        /// <summary>
        /// The raw 16-bit value. The low 11 bits hold minutes since the start of the day, and the
        /// top 5 bits hold the event flags.
        /// </summary>
        private readonly UInt16 bitmap;

        public ActivityChangeInfo(IBsBuffer b)
        {
            // Loads two bytes into one value; how the bytes are ordered depends on BsUtil.Load.
            bitmap = (UInt16)BsUtil.Load(b, 2);
        }

        /// <summary>
        /// Keeps the low 11 bits, 0 to 2047. For example, 0xA1E0 gives 0x1E0, which is 480 minutes.
        /// </summary>
        private int MaskTime() { return bitmap & 0x07FF; }
        /// <summary>
        /// Shifts the top 5 bits down. For example, 0xA1E0 &gt;&gt; 11 gives 0x14, and the masks
        /// below pick single flags from that value.
        /// </summary>
        private byte MaskEvent() { return (byte)(bitmap >> 11); }

        public DateTime AddTime(DateTime day)
        {
            // Adds the minute value to the given day, so a midnight value for the day gives the
            // time of the change.
            return day.AddMinutes(MaskTime());
        }
        public TimeSpan Time { get { return new TimeSpan(0, MaskTime(), 0); } }
        public UInt16 Bitmap { get { return bitmap; } }
        public ActivitiyType Activitiy { get { return (ActivitiyType)(MaskEvent() & (UInt16)ActivitiyType.Mask); } }
        /// <summary>
        /// For the example 0x14, masking with 0x04 leaves 0x04, which is Removed.
        /// </summary>
        public ActivitiyCardStatus CardStatus { get { return (ActivitiyCardStatus)(MaskEvent() & (UInt16)ActivitiyCardStatus.Mask); } }
        public ActivitiyVehicleGuidance VehicleGuidance { get { return (ActivitiyVehicleGuidance)(MaskEvent() & (UInt16)ActivitiyVehicleGuidance.Mask); } }
        /// <summary>
        /// For the example 0x14, masking with 0x10 leaves 0x10, which is CoDriver.
        /// </summary>
        public ActivitiySlot Slot { get { return (ActivitiySlot)(MaskEvent() & (UInt16)ActivitiySlot.Mask); } }

        public override string ToString()
        {
            // Hours and minutes are not zero-padded: 480 minutes prints as "8:0" and 485 as "8:5".
            // The raw event bits follow the decoded flags.
            return String.Format("{0}:{1} {2} {3} {4} ({5}) {6}",
                        MaskTime() / 60, MaskTime() % 60, Activitiy, CardStatus, VehicleGuidance, Slot, BsUtil.ToXString(MaskEvent()));
        }

        /// <summary>
        /// Gives back the raw bitmap unchanged.
        /// </summary>
        public static implicit operator UInt16(ActivityChangeInfo bsval) { return bsval.bitmap; }
    }

    /// <summary>
    /// Card vehicle record (CardVehicleRecord)
    /// </summary>
    public struct CardVehicleRecord
    {
        private readonly UInt32 vehicleOdometerBegin;
        private readonly UInt32 vehicleOdometerEnd;
        private readonly DateTime vehicleFirstUse;
        private readonly DateTime vehicleLastUse;
        private readonly VehicleRegistrationIdentification vehicleRegistration;
        private readonly UInt16 vuDataBlockCounter;

        public UInt32 VehicleOdometerBegin { get { return vehicleOdometerBegin; } }
        public UInt32 VehicleOdometerEnd { get { return vehicleOdometerEnd; } }
        public DateTime VehicleFirstUse { get { return vehicleFirstUse; } }
        public DateTime VehicleLastUse { get { return vehicleLastUse; } }
        public VehicleRegistrationIdentification VehicleRegistration { get { return vehicleRegistration; } }
        public UInt16 VuDataBlockCounter { get { return vuDataBlockCounter; } }

        /// <summary>
        /// Reads two 3-byte odometer values (0 to 16777215), first and last use times, the
        /// registration, and a counter decoded from BCD.
        /// </summary>
        public CardVehicleRecord(IBsBuffer b)
        {
            vehicleOdometerBegin = (UInt32)new INTEGER_U24(b);
            vehicleOdometerEnd = (UInt32)new INTEGER_U24(b);
            vehicleFirstUse = new TimeReal(b);
            vehicleLastUse = new TimeReal(b);
            vehicleRegistration = new VehicleRegistrationIdentification(b);
            vuDataBlockCounter = (UInt16)new BCDString_16(b);
        }

        public override string ToString()
        {
            // Shows the use period, the registration and the odometer range; the block counter is
            // left out.
            return vehicleFirstUse + " - "
                + vehicleLastUse + " " + vehicleRegistration
                + " km: " + vehicleOdometerBegin + "-" + vehicleOdometerEnd;
        }
    }

    /// <summary>
    /// Card place record (PlaceRecord)
    /// </summary>
    public struct PlaceRecord
    {
        private readonly DateTime entryTime;
        private readonly EntryTypeDailyWorkPeriod entryTypeDailyWorkPeriod;
        private readonly NationNumeric dailyWorkPeriodCountry;  // country code (WW for unknown)
        private readonly RegionNumeric dailyWorkPeriodRegion;   // regional code (dependant of nation) (0xFF for unknown)
        private readonly UInt32 vehicleOdometerValue;

        public DateTime EntryTime { get { return entryTime; } }
        public EntryTypeDailyWorkPeriod EntryTypeDailyWorkPeriod { get { return entryTypeDailyWorkPeriod; } }
        public NationNumeric DailyWorkPeriodCountry { get { return dailyWorkPeriodCountry; } }   // country code (WW for unknown)
        public RegionNumeric DailyWorkPeriodRegion { get { return dailyWorkPeriodRegion; } }   // regional code (dependant of nation) (0xFF for unknown)
        public UInt32 VehicleOdometerValue { get { return vehicleOdometerValue; } }

        public PlaceRecord(IBsBuffer b)
        {
            // Reads the entry time, three single-byte codes (entry type, country, region), and
            // then a 3-byte odometer value.
            entryTime = new TimeReal(b);
            entryTypeDailyWorkPeriod = (EntryTypeDailyWorkPeriod)(byte)new INTEGER_U8(b);
            dailyWorkPeriodCountry = (NationNumeric)(byte)new INTEGER_U8(b);
            dailyWorkPeriodRegion = (RegionNumeric)(byte)new INTEGER_U8(b);
            vehicleOdometerValue = (UInt32)new INTEGER_U24(b);   // km
        }

        public override string ToString()
        {
            // Region and odometer value are left out of the text.
            return entryTime.ToString() + " " + dailyWorkPeriodCountry + " " + entryTypeDailyWorkPeriod;
        }
    }

    /// <summary>
    /// Current card usage (CardCurrentUse)
    /// </summary>
    public struct CardCurrentUse
    {
        private DateTime sessionOpenTime;
        private VehicleRegistrationIdentification sessionOpenVehicle;

        public DateTime SessionOpenTime { get { return sessionOpenTime; } }
        public VehicleRegistrationIdentification SessionOpenVehicle { get { return sessionOpenVehicle; } }

        public CardCurrentUse(IBsBuffer b)
        {
            // Reads the open time first, then the vehicle registration that directly follows it.
            sessionOpenTime = new TimeReal(b);
            sessionOpenVehicle = new VehicleRegistrationIdentification(b);
        }

        public override string ToString()
        {
            return sessionOpenTime + ", " + sessionOpenVehicle;
        }
    }

    /// <summary>
    /// Record for history data (CardControlActivityDataRecord for driver card)
    /// </summary>
    public struct CardControlActivityDataRecord
    {
        private readonly ControlType controlType;
        private readonly DateTime controlTime;
        private readonly FullCardNumber controlCardNumber;
        private readonly VehicleRegistrationIdentification controlVehicleRegistration;
        private readonly DateTime controlDownloadPeriodBegin;
        private readonly DateTime controlDownloadPeriodEnd;

        public ControlType ControlType { get { return controlType; } }
        public DateTime ControlTime { get { return controlTime; } }
        public FullCardNumber ControlCardNumber { get { return controlCardNumber; } }
        public VehicleRegistrationIdentification ControlVehicleRegistration { get { return controlVehicleRegistration; } }
        public DateTime ControlDownloadPeriodBegin { get { return controlDownloadPeriodBegin; } }
        public DateTime ControlDownloadPeriodEnd { get { return controlDownloadPeriodEnd; } }


        public CardControlActivityDataRecord(IBsBuffer b)
        {
            // Reads one type byte, the control time, the control card number, the vehicle
            // registration, and then the start and end of the download period.
            controlType = (ControlType)(byte)new INTEGER_U8(b);
            controlTime = new TimeReal(b);
            controlCardNumber = new FullCardNumber(b);
            controlVehicleRegistration = new VehicleRegistrationIdentification(b);
            controlDownloadPeriodBegin = new TimeReal(b);
            controlDownloadPeriodEnd = new TimeReal(b);
        }

        public override string ToString()
        {
            // The control type appears twice: once by name and once as hexadecimal, so values
            // without a named member still show their raw bits.
            return controlTime + ", " + controlType + 
                " (" + controlType.ToString("X") + "), " + controlVehicleRegistration;
        }
    }

    /// <summary>
    /// Company activity record (CompanyActivityRecord)
    /// </summary>
    public struct CompanyActivityRecord
    {
        private readonly CompanyActivityType companyActivityType;
        private readonly DateTime companyActivityTime;
        private readonly FullCardNumber cardNumberInformation;
        private readonly VehicleRegistrationIdentification vehicleRegistrationInformation;
        private readonly DateTime downloadPeriodBegin;
        private readonly DateTime downloadPeriodEnd;

        public CompanyActivityType CompanyActivityType { get { return companyActivityType; } }
        public DateTime CompanyActivityTime { get { return companyActivityTime; } }
        public FullCardNumber CardNumberInformation { get { return cardNumberInformation; } }
        public VehicleRegistrationIdentification VehicleRegistrationInformation { get { return vehicleRegistrationInformation; } }
        public DateTime DownloadPeriodBegin { get { return downloadPeriodBegin; } }
        public DateTime DownloadPeriodEnd { get { return downloadPeriodEnd; } }

        public CompanyActivityRecord(IBsBuffer b)
        {
            // Uses the same field order as the control record, with a company activity type in the
            // first byte.
            companyActivityType = (CompanyActivityType)(byte)new INTEGER_U8(b);
            companyActivityTime = new TimeReal(b);
            cardNumberInformation = new FullCardNumber(b);
            vehicleRegistrationInformation = new VehicleRegistrationIdentification(b);
            downloadPeriodBegin = new TimeReal(b);
            downloadPeriodEnd = new TimeReal(b);
        }

        public override string ToString()
        {
            // As with the control record, the activity type appears both by name and in
            // hexadecimal; card number and download period are left out.
            return companyActivityTime + ", " + companyActivityType +
                " (" + companyActivityType.ToString("X") + "), " + vehicleRegistrationInformation;
        }
    }

}
