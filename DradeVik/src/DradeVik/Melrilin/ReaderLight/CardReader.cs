/*
 * Reads a driver card through the shared ScardServer when ScardHandler raises its new-card event,
 * and collects the card files into one DDD memory stream. The event handler calls
 * ProcessCardIncremental. That method waits for a card, reads the identification and certificate
 * files, reads the application identification to find the card type, and passes driver cards on to
 * ProcessDriverCard. Progress and failures are reported through CardReadStep and
 * TranslateCardReadStep as a step number plus a message id, and exceptions are caught in the
 * handler and reported as step -1. After a full read the card's download time is written back, and
 * NewCardDataReady delivers the file name and stream, which are also kept in FilenameDDD and
 * Buffer.
 */
using System;
using System.IO;
using System.Threading;
using DradeVik.Melrilin;
using DradeVik.Melrilin.Scard;
using System.Runtime.Serialization;

namespace Dradevik.Melrilin.ReaderLight
{

    /// <summary>
    /// Card reader test program
    /// </summary>
    public class CardReader
    {
        /// <summary>
        /// Null until Init runs; Init's null check makes the server lookup and the event
        /// subscription happen only once per instance.
        /// </summary>
        ScardServer _server = null;
        MemoryStream _buffer = null;
        /// <summary>
        /// Holds the stream from the last completed read; it stays null until the first
        /// NewCardDataReady.
        /// </summary>
        public MemoryStream Buffer { get { return _buffer; } }
        private string _filenameDDD = "unknown.DDD";
        public string FilenameDDD { get { return _filenameDDD; } }

        /// <summary>
        /// Signal handler for change of stage
        /// </summary>
        public event DelegateUpdateCardReadProgress CardReadStep;

        /// <summary>
        /// Signal handler for change of stage
        /// </summary>
        public event DelegateTranslateUpdateCardReadProgress TranslateCardReadStep;

        /// <summary>
        /// TranslateCardReadStep receives the raw text, its id and the unformatted arguments, so a
        /// handler can translate by id. CardReadStep receives text that has already been formatted.
        /// </summary>
        protected virtual void OnCardReadStep(int step, int textId, string text, params Object[] args)
        {
            if (TranslateCardReadStep != null)
            {
                TranslateCardReadStep(step, textId, text, args);
            }

            if (CardReadStep != null)
            {
                // A literal null passed as the last argument arrives as a null array, so the text
                // is sent unformatted. At the generic catch, a single message string becomes a
                // one-element array, so "Error: {0}" with "x" is sent as "Error: x".
                if (args == null)
                {
                    CardReadStep(step, text);
                }
                else
                {
                    CardReadStep(step, string.Format(text, args));
                }
            }
        }

        /// <summary>
        /// Signal handler for read card file ready
        /// </summary>
        public event DelegateNewCardDataReady NewCardDataReady;

        /// <summary>
        /// Signal handler for internal reponse
        /// </summary>
        protected virtual void OnNewCardDataReady(String filename, MemoryStream data)
        {
            // Both values are stored before the event is raised, so handlers that read Buffer or
            // FilenameDDD already see the new data.
            _filenameDDD = filename;
            _buffer = data;
            if (NewCardDataReady != null)
            {
                NewCardDataReady(filename, data);
            }
        }

        public CardReader()
        {
            Init();
        }

        #region Table

        private bool _disabled = false;

        #endregion Table

        #region member functions

        /// <summary>
        /// Throws ReaderException 1 when no server instance is available; because the constructor
        /// calls this, no CardReader exists without a server.
        /// </summary>
        private void Init()
        {
            if (_server == null)
            {
                _server = ScardServer.getInstance();

                if (_server == null)
                {
                    throw new ReaderException(1, "Could not start ScardServer");
                }

                // Each CardReader adds its own handler, so several instances would each read the
                // same inserted card unless disabled or released.
                ScardHandler.getInstance().ScardNewCardEvent += new ScardNewCardEventHandler(ScardAdapter_ScardNewCardEvent);
            }
        }

        /// <summary>
        /// Reader device slot count
        /// </summary>
        public int CardTerminalSlotCount
        {
            // Returns -1 only while no server is set.
            get { return (_server == null) ? -1 : _server.CardTerminalSlotCount; }
        }

        public bool Disabled
        {
            get { return this._disabled; }
            set 
            {
                _disabled = value;
            }
        }

        /// <summary>
        /// Stop events from scardserver
        /// </summary>
        public void ReleaseScardHandler()
        {
            // Removing a newly built delegate works because delegates compare equal when they
            // point to the same method on the same instance.
            ScardHandler.getInstance().ScardNewCardEvent -= new ScardNewCardEventHandler(ScardAdapter_ScardNewCardEvent);
        }

        #endregion member functions

        /// <summary>
        /// Runs on every new-card signal. Any exception is turned into a step -1 report here, so
        /// failures never escape to the event source.
        /// </summary>
        private void ScardAdapter_ScardNewCardEvent(Object sender, ScardEventArgs e)
        {
            // While disabled, an insertion is ignored completely and no progress event is raised.
            if (_disabled) return;
            OnCardReadStep(0, 1001, "Card Inserted", null);

            try
            {
                if (!ProcessCardIncremental())
                {
                    OnCardReadStep(-1, 9001, "Card FID read error", null);
                }
            }
            catch (ReaderException ex)
            {
                // This catch must stay ahead of the ParserException catch, because ReaderException
                // derives from it. For example, "No Card found" (number 2) is reported with
                // message id 9102.
                OnCardReadStep(-1, 9100 + ex.MessageNbr, ex.Message, ex.Args);
            }
            catch (ParserException ex)
            {
                OnCardReadStep(-1, 9200 + ex.MessageNbr, ex.Message, ex.Args);
            }
            catch (Exception exx)
            {
                OnCardReadStep(-1, 9000, "Error: {0}", exx.Message);
            }

        }

        /// <summary>
        /// Read all FileID
        /// </summary>
        public bool ProcessCardIncremental()
        {
            // Polls up to 20 times at 50 ms intervals, which gives the card about one second to
            // become valid before the check below throws.
            for (int i = 0; i < 20; i++)
            {
                if (_server.HasValidCard()) break;
                Thread.Sleep(50);
            }

            if (!_server.HasValidCard())
            {
                throw new ReaderException(2, "No Card found");
            }

            // Statistics are cleared here so that the "Read done" report at the end covers only
            // this card.
            _server.ResetStatistics();
            ScardCard c = new ScardCard(_server);
            MemoryStream ddd = new MemoryStream();

            OnCardReadStep(1, 1002, "Reading Card Identification...", null);

            // Special files (no signing)
            ReadCardFile(c, (UInt16)EfFileId.EfIccIdentification, -1, 25, true);
            // For these first two files the return values are ignored and signature handling is
            // skipped, so a failed read does not stop the process here.
            ReadCardFile(c, (UInt16)EfFileId.EfIcIdentification, -1, 8, true);

            // Driver card data
            OnCardReadStep(2, 1003, "Select Tachograph Dir...", null);
            // The application must be selected before the certificate files can be read. If it is
            // not found, ReaderException 3 is thrown, which the handler reports as 9103.
            if (!c.SelectAID(new byte[] { 0xFF, (byte)'T', (byte)'A', (byte)'C', (byte)'H', (byte)'O' }))
            {
                throw new ReaderException(3, "Card AID not found");
            }
            OnCardReadStep(3, 1004, "Reading CA_Certificate...", null);
            // Minimum and maximum are both 194, so the certificate must have exactly that size.
            if (!ReadCardFile(c, (UInt16)EfFileId.EfCaCertificate, 194, 194, true))
            {
                return false;
            }
            OnCardReadStep(4, 1005, "Reading Card_Certificate...", null);
            if (!ReadCardFile(c, (UInt16)EfFileId.EfCardCertificate, 194, 194, true))
            {
                return false;
            }

            // The identification and certificate data are copied into ddd first, because c is
            // replaced on the next line.
            c.Buffer.WriteTo(ddd);

            // A new card object is created so that the buffer parsed below begins with the
            // application identification, not with the files already copied into ddd.
            c = new ScardCard(_server);

            OnCardReadStep(5, 1006, "Reading Card Type...", null);
            // Accepts between 5 and 10 bytes.
            if (!ReadCardFile(c, (UInt16)EfFileId.EfApplicationIdentification, 5, 10, false))
            {
                return false;
            }

            c.Buffer.WriteTo(ddd);

            OnCardReadStep(6, 1007, "Identifiying Card Type...", null);
            // Only DriverCard continues; ProcessDriverCard appends its own files to the same ddd
            // stream.
            switch (ParseEquipmentTypeFromFid501(new BsBufferItem(c.Buffer.ToArray())))
            {
                case EquipmentType.DriverCard:
                    return ProcessDriverCard(ddd);

                case EquipmentType.WorkshopCard:
                case EquipmentType.CompanyCard:
                case EquipmentType.ManufacturingCard:
                // Workshop, company, manufacturing and any unrecognised type all end here. They
                // raise step 99 and then ReaderException 4, which the handler reports as 9104.
                default:
                    OnCardReadStep(99, 1008, "Card not supported", null);
                    throw new ReaderException(4, "Card not supported, Only Driver Cards are supported");
            }
        }

        /// <summary>
        /// Read all FileID
        /// </summary>
        private bool ProcessDriverCard(MemoryStream buffer)
        {
            // Every driver-card file below is read into this one card object. A false result from
            // a required read returns false without delivering data, and the handler then reports
            // 9001.
            ScardCard c = new ScardCard(_server);

            OnCardReadStep(10, 1009, "Reading Card ID...", null);
            if (!ReadCardFile(c, (UInt16)EfFileId.EfCardIdentification, -1, 211, false))
            {
                return false;
            }
            OnCardReadStep(11, 1010, "Identifiying Driver...", null);
            // Parsed right after the first read, while this card object's buffer still holds only
            // the card identification file.
            string filename = ParseFilenameFromFid520(new BsBufferItem(c.Buffer.ToArray()));
            OnCardReadStep(12, 1011, "Reading Vehicles FID...", null);
            // Each read passes a size range, for example 2606 to 6202 bytes for the vehicles file.
            if (!ReadCardFile(c, (UInt16)EfFileId.EfCardVehiclesUsed, 2606, 6202, false))
            {
                return false;
            }
            OnCardReadStep(30, 1012, "Reading Driver Activity FID...", null);
            if (!ReadCardFile(c, (UInt16)EfFileId.EfCardDriverActivity, 5548, 13780, false))
            {
                return false;
            }
            OnCardReadStep(60, 1013, "Reading Events Data FID...", null);
            if (!ReadCardFile(c, (UInt16)EfFileId.EfCardEventData, 864, 1728, false))
            {
                return false;
            }
            OnCardReadStep(70, 1014, "Reading Faults Data FID...", null);
            if (!ReadCardFile(c, (UInt16)EfFileId.EfCardFaultData, 576, 1152, false))
            {
                return false;
            }
            OnCardReadStep(80, 1015, "Reading Places FID...", null);
            if (!ReadCardFile(c, (UInt16)EfFileId.EfCardPlaceData1, 841, 1121, false))
            {
                return false;
            }
            OnCardReadStep(91, 1016, "Reading Control Activity Data FID...", null);
            // Uses the single-size overload, so exactly 46 bytes are expected and the signature is
            // not skipped.
            if (!ReadCardFile(c, (UInt16)EfFileId.EfCardControlActivityData, 46))
            {
                return false;
            }
            OnCardReadStep(92, 1017, "Reading Specific Conditions FID...", null);
            if (!ReadCardFile(c, (UInt16)EfFileId.EfCardSpecificConditions, 280))
            {
                return false;
            }
            OnCardReadStep(93, 1018, "Reading Current Usage FID...", null);
            // The results of these three reads are ignored, so a missing file does not stop the
            // download. Exceptions from ReadCardFile still propagate.
            ReadCardFile(c, (UInt16)EfFileId.EfCurrentUsage, -1, 19, false);
            OnCardReadStep(94, 1019, "Reading Card Download FID...", null);
            ReadCardFile(c, (UInt16)EfFileId.EfCardDownload, -1, 4, false);
            OnCardReadStep(95, 1020, "Reading Driving License Info FID...", null);
            ReadCardFile(c, (UInt16)EfFileId.EfDrivingLicenceInfo, -1, 53, false);

            // Appended after the identification, certificate and application-identification data
            // already in the stream.
            c.Buffer.WriteTo(buffer);

            // The statistics text fills the {0} in the message.
            OnCardReadStep(0, 1021, "Read done: {0}", _server.ShowStatistics());
            // The write-back happens after the buffer was copied, so the stream keeps the download
            // file as it was read. A failed write is only reported and does not block delivery.
            if (!UpdateLastDownload(c))
            {
                OnCardReadStep(95, 1022, "Could not update last Download time", null);
            }
            // Delivery happens only on this success path.
            OnNewCardDataReady(filename, buffer);
            return true;
        }

        /// <summary>
        /// Try to idenify the equipment type (40 byte)
        /// </summary>
        /// <param name="bf">FID 501 data</param>
        /// <returns>EquipmentType</returns>
        private EquipmentType ParseEquipmentTypeFromFid501(IBsBuffer bf)
        {
            // Discards five bytes (a 3-byte and a 2-byte integer) that come before the file body
            // in the buffer.
            new INTEGER_U24(bf);
            new INTEGER_U16(bf);

            return new ApplicationIdentification(bf).TypeOfTachographCardId;
        }

        /// <summary>
        /// Uses the same five-byte skip as the equipment-type parse, then reads the card
        /// identification followed by the holder identification.
        /// </summary>
        private string ParseFilenameFromFid520(IBsBuffer bf)
        {
            new INTEGER_U24(bf);
            new INTEGER_U16(bf);

            CardIdentification ci = new CardIdentification(bf);
            DriverCardHolderIdentification dchi = new DriverCardHolderIdentification(bf);

            // Builds "C_" + local time as yyyyMMdd_HHmm + "_" + the first character of the first
            // names + "_" + the surname + "_" + the card number + ".DDD".
            return "C_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + "_"
                + dchi.CardHolderName.HolderFirstNames.ToString().Substring(0, 1) + "_"
                + dchi.CardHolderName.HolderSurname.ToString() + "_"
                + ci.CardNumber.ToString() + ".DDD";
        }

        /// <summary>
        /// Uses the same value for minimum and maximum size and does not skip the signature.
        /// </summary>
        private bool ReadCardFile(ScardCard card, UInt16 fid, int size)
        {
            return ReadCardFile(card, fid, size, size, false);
        }

        private bool ReadCardFile(ScardCard card, UInt16 fid, int minsize, int maxsize, bool skipsign)
        {
            try
            {
                // A negative result means the read failed and is returned as false rather than
                // thrown.
                if (card.ReadFileSigned(fid, minsize, maxsize, skipsign) < 0) return false;
            }
            catch (Exception e)
            {
                // Wraps any read error as ReaderException 5 with the file id in hexadecimal,
                // right-aligned to width 4; for example 0x502 appears as " 502".
                throw new ReaderException(5, "Error reading FID {0,4:X}: {1}", fid, e.Message);
            }
            return true;
        }

        /// <summary>
        /// Update connected card with current date
        /// </summary>
        /// <param name="card">Card accessor</param>
        public bool UpdateLastDownload(ScardCard card)
        {
            // The current time is converted to UTC before it is encoded.
            return UpdateLastDownload(card, DateTime.Now.ToUniversalTime());
        }

        public bool UpdateLastDownload(ScardCard card, DateTime time)
        {
            // The time is encoded through TimeReal and its raw bytes are written into the card
            // download file.
            return card.WriteFile((UInt16)EfFileId.EfCardDownload, new TimeReal(time).Native);
        }

    }

    /// <summary>
    /// Card reader exception class
    /// </summary>
    [Serializable]
    public class ReaderException : ParserException
    {
        /// <summary>
        /// Derives from ParserException, so a handler catching ParserException also catches these
        /// unless a ReaderException catch comes first.
        /// </summary>
        public ReaderException(int messageNbr, string message)
            : base(messageNbr, message) { }
        public ReaderException(int messageNbr, string message, params object[] args)
            : base(messageNbr, message, args) { }
        public ReaderException()
            : base() { }
        public ReaderException(string message)
            : base(message) { }
        public ReaderException(string message, Exception inner)
            : base(message, inner) { }
        /// <summary>
        /// Serialization constructor required for [Serializable] exception types.
        /// </summary>
        protected ReaderException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }

}
