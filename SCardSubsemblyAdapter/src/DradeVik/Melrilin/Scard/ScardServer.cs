/*
 * Wraps one smart card from the Subsembly CardTerminalManager behind a lazily created singleton.
 * Construction attaches insert and remove handlers and starts the manager. InsertedEvent acquires
 * a card into the shared _aCard field and RemovedEvent disposes it, each announcing the change
 * through ScardHandler.Notify. Callers send "class,command" strings plus bytes through Cmd; only
 * the Card,ISOAPDU command reaches the card, and a nonzero return code becomes an
 * ApplicationException. Each sent APDU updates the timing and byte counters that ShowStatistics
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

using Subsembly.SmartCard;
using DradeVik.Melrilin.Logger;


namespace DradeVik.Melrilin.Scard
{
    /// <summary>Class representing smart card centric interaction with pcsc
    ///  this class is a singleton with embeded communication to a hardware
    ///  terminal and notifications about what's happen with the cards in the terminal
    /// </summary>
    public class ScardServer
    {
        const int WM_SC_CARD = 0x0400 | 1;   // this must be defined once; combine with scint.h
        private Log log;
        // ============================================================================================
        // ============================= message innards ==============================================
        // ============================================================================================

        private static ScardServer theOneScardServer;

        /// <summary>
        /// startTime is the tick count at the last reset, cmdTime and cmdBytes describe the last
        /// APDU only, and totTime and totBytes accumulate since ResetStatistics.
        /// </summary>
        private int startTime;
        private int cmdTime;
        private int cmdBytes;
        private int totTime;
        private int totBytes;
        /// <summary>
        /// This field is written by the terminal event handlers and read by the command path;
        /// volatile makes each read fetch the current reference.
        /// </summary>
        private volatile CardHandle _aCard;

        private ScardServer()
        {
            Trace.TRACE(0, "ScardServer 1");
            log = new Log(this);
            Trace.TRACE(0, "ScardServer 2");
            ResetStatistics();
            Trace.TRACE(0, "ScardServer 3");
            // The handlers are attached before Startup, so an event raised once the manager runs
            // already has a receiver. Any exception from Startup escapes the constructor, and
            // getInstance turns it into null.
            CardTerminalManager.Singleton.CardInsertedEvent += new CardTerminalEventHandler(this.InsertedEvent);
            CardTerminalManager.Singleton.CardRemovedEvent  += new CardTerminalEventHandler(this.RemovedEvent);
            StartupCardTerminalManager();
        }

        bool StartupCardTerminalManager()
        {
            try
            {
                // Success means that Startup reports more than zero; the result is not used by the
                // constructor.
                if (CardTerminalManager.Singleton.Startup(true) > 0)
                    return true;
            }
            catch(Exception e)
            {
                throw e;
            }
            return false;
        }
     
        public int CardTerminalSlotCount
        {
            get { return CardTerminalManager.Singleton.SlotCount; }
        }

        public string CurrentCardTerminalName
        {
            get {
                    // Returns an empty string, not null, when no card, slot or terminal name is
                    // known.
                    if (_aCard != null && _aCard.Slot != null && _aCard.Slot.CardTerminalName != null)
                        return _aCard.Slot.CardTerminalName;
                    return "";
                }
        }
        public bool HasValidCard()
        {
            // card available test for status used
            if (_aCard == null)
                return false;
            // A held card whose handle reports IsInvalid counts as absent.
            return _aCard.IsInvalid == false;
        }
        /// <summary>inserted event is triggered on arrival of a smart card</summary>
        public void InsertedEvent(Object aSender, CardTerminalEventArgs aEventArgs)
        {
            //check that we don't loose an acquired card; this might happen not often...
            if (HasValidCard())
                return;

            // Tries ISO_7816_CARD first and then SYNCHRONOUS_CARD. For each type there are up to
            // 20 attempts: the first failure waits 1 s and retries once, and every failed attempt
            // then sleeps 50 ms. This makes at most 21 AcquireCard calls and about 2 s per type.
            CardActivationResult status = new CardActivationResult();
            int c;
            // test twenty times acquire anmd ignore the fact that the acquiring fails the first time
            for (Subsembly.SmartCard.CardTypes cardtype = Subsembly.SmartCard.CardTypes.ISO_7816_CARD; ; )
            {
                for (c = 0; c < 20; c++)
                {
                    _aCard = aEventArgs.Slot.AcquireCard(cardtype, out status);
                    // A status equal to the enum's zero value is taken as success.
                    if (status == 0)
                        break;
                    if (c == 0)
                    {
                        System.Threading.Thread.Sleep(1000);
                       
                        if ((_aCard = aEventArgs.Slot.AcquireCard(cardtype, out status)) == null)
                            Console.WriteLine("nocard\n");
                        if (status == 0)
                            break;
                    }
                    Console.WriteLine(" AquireCard failed ({0}): {1}", c, status.ToString());
                    Thread.Sleep(50);
                }
                // The outer loop stops as soon as _aCard is non-null, whatever the last status
                // was; otherwise it tries the second card type once and then gives up.
                if (_aCard != null)
                    break;
                if (cardtype != Subsembly.SmartCard.CardTypes.ISO_7816_CARD)           // try both types
                    break;
                cardtype = Subsembly.SmartCard.CardTypes.SYNCHRONOUS_CARD;
            }
            // When no card could be acquired, subscribers hear nothing about the insertion.
            if (_aCard == null)
                return;
            ScardHandler handler = ScardHandler.getInstance();
            // Active status also triggers the asynchronous new-card subscribers.
            handler.Notify(this, new ScardEventArgs(this, aEventArgs.Slot.SlotNumber, ScStatus.Active));
        }
        /// <summary>card removed event is triggered when a card is removed by the user</summary>
        public void RemovedEvent(Object aSender, CardTerminalEventArgs aEventArgs)
        {
            // maybe the removal event is for a device not managed by us; so return
            if (_aCard == null || (_aCard.IsInvalid == false && _aCard.Slot != aEventArgs.Slot))
                return;
            // The guard ignores the removal when no card is held, or when the held card is valid
            // and sits in another slot; an invalid card is cleaned up whatever slot the event
            // names. An invalid card gives an Error and then a Wait notification, while a valid
            // card in this slot gives only Wait.
            ScardHandler handler = ScardHandler.getInstance();
            // signal from which slot signal came
            if (_aCard.IsInvalid)
                handler.Notify(this, new ScardEventArgs(this, aEventArgs.Slot.SlotNumber, ScStatus.Error));
            // cleanup from the error
            _aCard.Disconnect();
            _aCard.Dispose();
            // Clearing the field makes HasValidCard false and makes UnthrowCmd refuse commands
            // until the next insertion.
            _aCard = null;
            // signal from which slot the cleanup came signal came
            handler.Notify(this, new ScardEventArgs(this, aEventArgs.Slot.SlotNumber, ScStatus.Wait));
        }
        public static ScardServer getInstance()
        {
            // If the constructor throws, null is returned and the field stays null, so the next
            // call tries to construct again.
            if (theOneScardServer == null)
            {
                try
                {
                    theOneScardServer = new ScardServer();
                }
                catch
                {
                    return null;
                }
            }
            return theOneScardServer;
        }

        // ===========================  STATISTICS ==============================

        public void ResetStatistics()
        {
            // cmdTime and cmdBytes are left untouched, so the "Last" figures survive a reset.
            startTime = Environment.TickCount;
            totTime = 0;
            totBytes = 0;
        }

        public bool ResetCard()
        {
            // Returns false when no card is held or when Reset throws; the exception is logged,
            // not rethrown.
            if (_aCard == null)
                return false;
            try
            {
                return _aCard.Reset();
            }
            catch (Exception e)
            {
                log.Error("SCard Reset failed: {0}", e.Message);
            }
            return false;
        }

        public string ShowStatistics()
        {
            // Rates are integer bytes per second, e.g. 5100 bytes over 200 ms gives 5100*1000/200
            // = 25500. The zero-time guards avoid division by zero.
            return String.Format("Total: Time(ms) {0} TransferTime {1} Bytes:{2} Rate(/s): {3} | Last: Time(ms): {4} Bytes:{5} Rate: {6}",
                Environment.TickCount - startTime,
                totTime,
                totBytes,
                totTime > 0 ? totBytes * 1000 / totTime : 0,
                cmdTime,
                cmdBytes,
                cmdTime > 0 ? cmdBytes * 1000 / cmdTime : 0);
        }


        // --------------------------------------------------------------------------
        // Wrapper for Subsembly scard mimic
        // --------------------------------------------------------------------------

        internal void RegisterWnd(IntPtr handle, int msgid)
        {
            Trace.TRACE(0, "ScardServer.RegisterWND()");
  
            ScCmds cmd = ScCmds.Wnd_Register;
            // With handle 1234 and msgid 7 the command string becomes "Wnd,Register,1234,7".
            string[] args = { handle.ToString(), msgid.ToString() };
            Cmd(MakeCmd(cmd, args));
            Trace.TRACE(0, "ScardServer.RegisterWND return");
        }

        internal void ReleaseWnd(IntPtr handle)
        {
            ScCmds cmd = ScCmds.Wnd_Release;
            string[] args = { handle.ToString() };
            Cmd(MakeCmd(cmd, args));
        }

        public string MakeCmd(ScCmds scmd, params string[] args)
        {
            // Every underscore in the enum name becomes a comma, so Card_ISOAPDU gives
            // "Card,ISOAPDU". Each argument is appended after a further comma.
            string str = scmd.ToString().Replace("_", ",");      // assumes that scmd name is pattern 'cl,cmd'
            foreach (string arg in args)
                str = str + "," + arg;
            return str;
        }


        /// <summary>wrapper to execute a command without cardhandle</summary>
        /// <param name="cmd"></param>
        /// <returns>returns last scmd data, error sets internal data to error code and message</returns> 
        public ScCmdRet Cmd(string cmd)
        {
            // IntPtr.Zero is passed as the handle, which UnthrowCmd only writes to the log.
            return Cmd(IntPtr.Zero, cmd, null);
        }

        public ScCmdRet Cmd(IntPtr handle, string cmd)
        {
            return Cmd(handle, cmd, null);
        }

        /// <summary>wrapper to execute a command via PCSC driver with data</summary>
        /// <param name="cmd">scmd command</param>
        /// <param name="datain">data to transmit</param>
        /// <returns>returns last scmd data. lacking data error is thrown</returns>
        public ScCmdRet Cmd(string cmd, byte[] datain)
        {
            return Cmd(IntPtr.Zero, cmd, datain);
        }

        public ScCmdRet Cmd(IntPtr handle, string cmd, byte[] datain)
        {
            // A success code says nothing about the card's status words; callers must check SW1
            // and SW2 in Data themselves.
            ScCmdRet retval = UnthrowCmd(handle, cmd, datain);
            if (retval.Retval != 0)
            {
                string msg;
                // The error code is sent back as "System,ConvertErrCode,<code>", and the reply's
                // Data text (empty when it carries none) becomes part of the exception message.
                ScCmdRet errmsg = UnthrowCmd(handle, "System,ConvertErrCode," + retval.Retval, null);
                msg = errmsg.ToString();
                msg = "SCardComand Error " + retval.Retval + ": " + msg;
                log.Error(msg);
                throw new ApplicationException(msg);
            }
       
            return retval;
        }


        private ScCmdRet UnthrowCmd(IntPtr handle, string cmd, byte[] datain)
        {
            // Retval stays -1, with Data null, whenever no APDU is sent: when there is no card,
            // when the card is invalid, or when the command is not Card,ISOAPDU.
            ScCmdRet retval = new ScCmdRet();
            retval.Retval = -1;       // can't connect

            log.Debug2("SCardComand: {0} {1}", handle.ToString(), cmd);
            if (datain != null && datain.Length > 0)
            {
                // The same input is logged twice, once decoded as text in the default encoding and
                // once as hex.
                log.Debug3(" SCardComand Data: {0}", System.Text.Encoding.Default.GetString(datain));
                log.Debug3(" SCardComand HexData: {0}", BitConverter.ToString(datain));
            }
            int cmdStart = Environment.TickCount;
            if (_aCard == null)
            {
                return retval;
            }
            if (_aCard.IsInvalid)
            {
                // An invalid handle is released and cleared here too, so a later insertion can
                // acquire a new card.
                _aCard.Disconnect();
                _aCard.Dispose();
                _aCard = null;
                return retval;
            }
            // every card command must be re-routed to SubSembly API call -- there is now way to short circuit direct card commands
            if (cmd != MakeCmd(ScCmds.Card_ISOAPDU))
                return retval;

            // The whole of datain is parsed as one command APDU; exceptions from parsing or
            // SendCommand are not caught and pass through Cmd.
            CardResponseAPDU cardRespAPDU = _aCard.SendCommand(CardCommandAPDU.ParseBytes(datain));

            retval.Retval = 0;
            byte[] data = cardRespAPDU.GetData();
            int datalen =  data == null ? 0 : data.Length;
            // Data puts the status words first and the response body after them, e.g. body 04 A1
            // B2 with 90 00 gives Data 90 00 04 A1 B2; swok and GetUID read indexes 0 and 1 for
            // this reason.
            retval.Data = new byte[2+datalen];
            retval.Data[0] = cardRespAPDU.SW1;
            retval.Data[1] = cardRespAPDU.SW2;
            if (datalen>0)
                data.CopyTo(retval.Data, 2);
                
            // TickCount counts whole milliseconds, so fast commands often measure 0 ms and log a
            // rate of 0.
            cmdTime = Environment.TickCount - cmdStart;
            cmdBytes = retval.Data.Length;
            totTime += cmdTime;
            totBytes += cmdBytes;
            log.Debug2(" SCardComand return value: {0} Time(ms): {1} Rate(/s): {2} Data: {3} ",
                retval.Retval.ToString(),
                cmdTime,
                cmdTime > 0 ? cmdBytes * 1000 / cmdTime : 0,
                retval.ToString());
            if (datain.Length > 0)
                log.Debug3(" SCardComand return HexData: {0}", BitConverter.ToString(retval.Data));
            return retval;
        }
    }
    /// <summary>
    /// Result of one command: Retval 0 means the APDU was sent, and Data holds SW1, SW2 and then
    /// the response body.
    /// </summary>
    public struct ScCmdRet
    {
        internal int Retval;
        internal byte[] Data;
        public override string ToString()
        {
            // The decoded text includes the two status bytes at its start.
            if (Data != null)
                return System.Text.Encoding.Default.GetString(Data);
            return "";
        }
        internal string[] ToStringLines()
        {
            // Any trailing CR and LF characters are trimmed first, so no empty last line appears;
            // the rest is split at each CRLF pair.
            string str = ToString().TrimEnd("\r\n".ToCharArray());
            return System.Text.RegularExpressions.Regex.Split(str, "\r\n");
        }
    }
}
