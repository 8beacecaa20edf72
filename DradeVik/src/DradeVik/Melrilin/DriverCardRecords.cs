/*
 * Decodes fixed-layout card records by reading fields in sequence from an IBsBuffer, so the order
 * of the constructor's statements is the order of the bytes and each field starts where the
 * previous one ended. TimeReal values are assigned straight to DateTime fields, which relies on
 * TimeReal's conversion to DateTime. Enums are cast from single unsigned bytes without any range
 * check, so an unnamed byte value is kept as a bare number.
 */
using System;

namespace DradeVik.Melrilin
{
    #region Signal Type (Event, Fault)

    /// <summary>
    /// Specific condition record (SpecificConditionRecord - Card only)
    /// </summary>
    public struct SpecificConditionRecord
    {
        private readonly DateTime entryTime;
        private readonly SpecificConditionType specificConditionType;
        public DateTime EntryTime { get { return entryTime; } }
        public SpecificConditionType SpecificConditionType { get { return specificConditionType; } }

        public SpecificConditionRecord(IBsBuffer b)
        {
            // Five bytes in all are consumed: the TimeReal first, then a single byte for the
            // condition type.
            entryTime = new TimeReal(b);
            specificConditionType = (SpecificConditionType)(byte)new INTEGER_U8(b);
        }

        public override string ToString()
        {
            return entryTime.ToString() + " " + specificConditionType;
        }
    }
    #endregion Signal Type (Event, Fault)

    #region Driver Card Data 
    /// <summary>
    /// ICC card identification (CardIccIdentification - 20 byte)
    /// </summary>
    public struct CardIccIdentification
    {
        /// <summary>
        /// Read and kept but not exposed by a property; it still has to be consumed first so the
        /// serial number and the fields after it start at the right offset.
        /// </summary>
        private OCTET_STRING _clockStop;
        private ExtendedSerialNumber _cardExtendedSerialNumber;
        private IA5_STRING _cardApprovalNumber;
        private OCTET_STRING _cardPersonaliserID;
        private OCTET_STRING _embedderIcAssemblerId;
        private OCTET_STRING _icIdentifier;

        public CardIccIdentification(IBsBuffer b)
        {
            _clockStop = new OCTET_STRING(b, 1);
            _cardExtendedSerialNumber = new ExtendedSerialNumber(b);
            // Read as 8 IA5 characters and exposed as a string through IA5_STRING's conversion.
            _cardApprovalNumber = new IA5_STRING(b, 8);
            _cardPersonaliserID = new OCTET_STRING(b, 1);
            _embedderIcAssemblerId = new OCTET_STRING(b, 5);
            _icIdentifier = new OCTET_STRING(b, 2);
        }

        public ExtendedSerialNumber CardExtendedSerialNumber { get { return _cardExtendedSerialNumber; } }
        public string CardApprovalNumber { get { return _cardApprovalNumber; } }
        public OCTET_STRING CardPersonaliserID { get { return _cardPersonaliserID; } }
        public OCTET_STRING EmbedderIcAssemblerId { get { return _embedderIcAssemblerId; } }
        public OCTET_STRING IcIdentifier { get { return _icIdentifier; } }

        public override string ToString()
        {
            // Only the extended serial number is shown; the approval number and the IC fields are
            // left out of the text.
            return CardExtendedSerialNumber.ToString();
        }
    }

    /// <summary>
    /// Ic card identification (CardIcIdentification - 8 byte)
    /// </summary>
    public struct CardIcIdentification
    {
        private OCTET_STRING _icSerialNumber;
        private OCTET_STRING _icManufacturingReferences;

        public CardIcIdentification(IBsBuffer b)
        {
            // Two 4-byte octet strings, 8 bytes in total, which matches the 8-byte read CardReader
            // makes for this file.
            _icSerialNumber = new OCTET_STRING(b, 4);
            _icManufacturingReferences = new OCTET_STRING(b, 4);
        }

        public OCTET_STRING IcSerialNumber { get { return _icSerialNumber; } }
        public OCTET_STRING IcManufacturingReferences { get { return _icManufacturingReferences; } }

        public override string ToString()
        {
            // Renders as "serial(references)", with the manufacturing references in brackets after
            // the serial number.
            return _icSerialNumber.ToString() + "(" + _icManufacturingReferences.ToString() + ")";
        }
    }
    #endregion Driver Card Data

}
