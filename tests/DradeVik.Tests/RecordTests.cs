/*
 * Parses byte sequences into driver card and VU record types and checks the decoded fields as well
 * as how far each constructor moved the buffer's Pos, which gives the record's size in bytes.
 * Several records are read back to back from one buffer, so each Pos assertion is cumulative, and
 * a wrong size in one record shifts every record after it.
 */
using System;
using System.Linq;
using DradeVik.Melrilin;
using Xunit;
using static DradeVik.Tests.Bytes;

namespace DradeVik.Tests
{
    /// <summary>
    /// driver card records (Melrilin.ReaderLight) and VU records (PesStruct.cs)
    /// </summary>
    public class RecordTests
    {
        /// <summary>
        /// Four-byte big-endian seconds since 1970: 0x6B0CBC80 is 1795996800 and 0x6B0E5EDC is
        /// 1796103900, the numbers the ToCSV strings below print.
        /// </summary>
        const string Nov302026 = "6B 0C BC 80";             // 2026-11-30 00:00 UTC
        const string Dec012026 = "6B 0E 5E DC";             // 2026-12-01 05:45 UTC
        /// <summary>
        /// 15 bytes: nation byte 0x0D, which prints as D, a code page byte and 13 characters.
        /// </summary>
        static readonly byte[] registration = H("0D 01").Concat(T("M-SV 1234    ")).ToArray();
        static readonly byte[] driverCard = H("01 0D").Concat(T("DF00001234567001")).ToArray();

        #region driver card records

        [Fact]
        public void SplitsActivityChangeInfoBits()
        {
            // 0xB168 bit by bit: slot 1, guidance 0, card status 1, activity 10 (work), then 11
            // bits of minutes, 0x168 = 360, which AddTime turns into 06:00.
            BsBufferItem b = Of(H("B1 68"));                // co-driver, single, card removed, work, 06:00
            ActivityChangeInfo change = new ActivityChangeInfo(b);
            Assert.Equal(2, b.Pos);
            Assert.Equal(ActivitiySlot.CoDriver, change.Slot);
            Assert.Equal(ActivitiyVehicleGuidance.Single, change.VehicleGuidance);
            Assert.Equal(ActivitiyCardStatus.Removed, change.CardStatus);
            Assert.Equal(ActivitiyType.Work, change.Activitiy);
            Assert.Equal(new DateTime(2026, 11, 30, 6, 0, 0), change.AddTime(new DateTime(2026, 11, 30)));

            ActivityChangeInfo team = new ActivityChangeInfo(Of(H("5B 00")));
            Assert.Equal(ActivitiySlot.Driver, team.Slot);
            Assert.Equal(ActivitiyVehicleGuidance.Team, team.VehicleGuidance);
            Assert.Equal(ActivitiyCardStatus.Inserted, team.CardStatus);
            Assert.Equal(ActivitiyType.Drive, team.Activitiy);
            // 0x5B00: slot 0, team 1, inserted 0, activity 11 (drive), minutes 0x300 = 768.
            Assert.Equal(TimeSpan.FromMinutes(768), team.Time);
        }

        [Fact]
        public void ReadsDriverCardRecords()
        {
            BsBufferItem b = Of(H("01 D6 B4 01 D8 62" + Nov302026 + Dec012026), registration, H("00 17"),
                H(Dec012026 + "01 0D 00 01 D8 62"),
                H("80" + Dec012026 + "03 0D"), T("DC00000000001000"), registration, H(Nov302026 + Dec012026),
                H(Dec012026 + "03"),
                H("01 00 00 12 67 03 24 01 0A"), T("e1   123"), H("0A 42 42 42 42 42 00 01"));

            CardVehicleRecord vehicle = new CardVehicleRecord(b);
            // Odometers 3+3, first and last use 4+4, registration 15 and block counter 2 make 31
            // bytes; 0x01D6B4 = 120500 and 0x01D862 = 120930.
            Assert.Equal(31, b.Pos);
            Assert.Equal(120500u, vehicle.VehicleOdometerBegin);
            Assert.Equal(120930u, vehicle.VehicleOdometerEnd);
            Assert.Equal(new DateTime(2026, 11, 30), vehicle.VehicleFirstUse);
            Assert.Equal(new DateTime(2026, 12, 1, 5, 45, 0), vehicle.VehicleLastUse);
            Assert.Equal("M-SV 1234 ( D )", vehicle.VehicleRegistration.ToString());
            Assert.Equal(registration, vehicle.VehicleRegistration.Native);
            // The counter bytes 00 17 give 17, not 23, so the counter is read as BCD.
            Assert.Equal(17, vehicle.VuDataBlockCounter);

            PlaceRecord place = new PlaceRecord(b);
            // Entry time 4, entry type 1, country 1, region 1 and odometer 3 add 10 bytes,
            // reaching 41.
            Assert.Equal(41, b.Pos);
            Assert.Equal(new DateTime(2026, 12, 1, 5, 45, 0), place.EntryTime);
            Assert.Equal(EntryTypeDailyWorkPeriod.End_related_time_card_withdrawal_time_or_time_of_entry, place.EntryTypeDailyWorkPeriod);
            Assert.Equal(NationNumeric.D, place.DailyWorkPeriodCountry);
            Assert.Equal(120930u, place.VehicleOdometerValue);

            CardControlActivityDataRecord control = new CardControlActivityDataRecord(b);
            // Control type 1, time 4, card number 18 (type, nation, 16 characters), registration
            // 15 and download period 4+4 add 46 bytes, reaching 87.
            Assert.Equal(87, b.Pos);
            Assert.Equal(ControlType.Card_downloading, control.ControlType);
            Assert.Equal(EquipmentType.ControlCard, control.ControlCardNumber.CardType);
            Assert.Equal("DC00000000001000", control.ControlCardNumber.CardNumber.ToString());
            Assert.Equal("M-SV 1234", control.ControlVehicleRegistration.VehicleRegistrationNumber.VehicleRegNumber);
            Assert.Equal(new DateTime(2026, 11, 30), control.ControlDownloadPeriodBegin);
            Assert.Equal(new DateTime(2026, 12, 1, 5, 45, 0), control.ControlDownloadPeriodEnd);

            SpecificConditionRecord condition = new SpecificConditionRecord(b);
            Assert.Equal(92, b.Pos);
            Assert.Equal(SpecificConditionType.Ferry_or_train_crossing, condition.SpecificConditionType);

            CardIccIdentification icc = new CardIccIdentification(b);
            // Clock stop 1, extended serial number 8, approval number 8, personaliser 1, embedder
            // 5 and IC identifier 2 add 25 bytes, the size CardImage gives file 0x0002.
            Assert.Equal(117, b.Pos);
            // Serial bytes 00 00 12 67 are 0x1267 = 4711; the last byte of the serial number,
            // 0x0A, is the manufacturer code.
            Assert.Equal(4711u, icc.CardExtendedSerialNumber.SerialNumber);
            Assert.Equal(0x0A, icc.CardExtendedSerialNumber.ManufacturerCode);
            Assert.Equal("e1   123", icc.CardApprovalNumber);
            Assert.Equal(H("00 01"), icc.IcIdentifier.Native);
        }

        #endregion driver card records

        #region VU records

        [Fact]
        public void ReadsVuRecords()
        {
            CardSlotsStatus slots = new CardSlotsStatus(Of(H("21")));
            Assert.Equal(EquipmentType.DriverCard, slots.CardSlot1Status);
            Assert.Equal(EquipmentType.WorkshopCard, slots.CardSlot2Status);
            // The low nibble of 0x21 fills slot 1 (driver card = 1) and the high nibble fills slot
            // 2 (workshop card = 2).
            Assert.Equal("1;2", slots.ToCSV());

            BsBufferItem b = Of(T("WDB9634031L123456"), registration, H("1F 40 1F 40 5D C0"), T("315/80 R22.5   "),
                H("5A 01 D6 B4 01 D8 62" + Nov302026 + Dec012026 + Dec012026));
            CalibrationRecord calibration = new CalibrationRecord(b);
            // VIN 17, registration 15, three 2-byte constants, tyre size 15, speed 1, two
            // odometers 3+3 and three times 4+4+4 make 72 bytes.
            Assert.Equal(72, b.Pos);
            // 0x5DC0 = 24000 in eighths of a millimetre gives 3000, and 0x5A gives the authorised
            // speed of 90.
            Assert.Equal(3000f, calibration.LTyreCircumferenceInMilliMeters);
            Assert.Equal("315/80 R22.5", calibration.TyreSize.ToString());
            Assert.Equal(90, calibration.AuthorisedSpeed);
            Assert.Equal(120930u, calibration.NewOdometerValue);

            b = Of(H("01"), T("MUSTERFRAU".PadRight(35)), H("01"), T("ERIKA".PadRight(35)), driverCard,
                H(Dec012026 + Nov302026 + "01 D6 B4 01" + Dec012026 + "01 D8 62"), registration, H(Nov302026 + "01"));
            VuCardIWRecord insertion = new VuCardIWRecord(b);
            // Two names of 1+35 bytes, card number 18, expiry and insertion times 4+4, odometer 3,
            // slot 1, withdrawal time 4, odometer 3, previous registration 15 and time 4, and the
            // manual input flag 1 make 129 bytes.
            Assert.Equal(129, b.Pos);
            Assert.Equal("MUSTERFRAU ERIKA", insertion.CardHolderName.ToString());
            Assert.Equal("DF00001234567001", insertion.FullCardNumberVal.CardNumber.ToString());
            Assert.Equal(CardSlotNumber.CoDriverSlot, insertion.CardSlotNumberVal);
            Assert.Equal(120930u, insertion.VehicleOdometerValueAtWithdrawal);
            Assert.Equal(new DateTime(2026, 11, 30), insertion.PreviousVehicleInfoVal.CardWithdrawalTime);
            Assert.Equal(ManualInputFlag.ManualEntries, insertion.ManualInputFlagVal);

            b = Of(H("40" + Dec012026), driverCard, H(Nov302026 + Dec012026), H(Dec012026 + Nov302026 + "03"));
            // Both records read from the same buffer, 31 bytes and then 9. The control CSV prints
            // type 0x40 = 64 and the download period, and the over speeding CSV prints the count 3
            // and the first over speeding time.
            Assert.Equal("64;1795996800;1796103900", new VuControlActivityRecord(b).ToCSV());
            Assert.Equal("3;1795996800", new VuOverSpeedingControlData(b).ToCSV());
            Assert.Equal(40, b.Pos);

            b = Of(H("07" + Nov302026 + Dec012026), registration);
            FaultRecord fault = new FaultRecord(b);
            // Type 1, begin and end 4+4 and registration 15 make 24 bytes; type 0x07 decodes as
            // over speeding.
            Assert.Equal(24, b.Pos);
            Assert.Equal("7;1795996800;1796103900", fault.ToCSV());
            Assert.Equal(EventFaultType.Over_speeding, fault.FaultType);
            Assert.Equal("M-SV 1234", fault.FaultVehicleRegistration.VehicleRegistrationNumber.VehicleRegNumber);
        }

        [Fact]
        public void NamesExtendedSerialNumberOrCertificateKey()
        {
            Assert.Equal("A 4711 03-24", new ExtendedSerialNumber(Of(H("00 00 12 67 03 24 01 0A"))).ToString());
            // Changing only the last byte from 0x0A to 0x01 makes ToString return a hint instead
            // of the serial number.
            Assert.Equal("This is not a extendedSerialNumber, try CertificateAuthorityKID instead",
                new ExtendedSerialNumber(Of(H("00 00 12 67 03 24 01 01"))).ToString());
        }

        #endregion VU records
    }
}
