using System;
using System.Collections.Generic;
using System.IO;

using DradeVik.Melrilin.Logger;

namespace DradeVik.Melrilin.Scard
{
    /// <summary>
    /// class to read/write a multi file card; might needs changes to adapt to a certain 
    /// card type
    /// </summary>
    public class ScardCard
    {
        /// <summary>
        /// Every card response holds the two status bytes SW1 SW2 first and any payload after them;
        /// all parsing below relies on that layout.
        /// </summary>
        private Log log;
        private ScardServer server;
        private string apdu;
        private MemoryStream buffer;
        internal const int MAXFIDSIZE = 65790;                                          // size of file FID: 65536 + long 256 header
        private bool allowTruncate;
        internal bool AllowTruncate
        {
            set { allowTruncate = value; }
            get { return allowTruncate; }
        }
      
        /// <summary>
        /// Accumulates one record per read file: FID (2 bytes, big-endian), type 0x00, size (2
        /// bytes, big-endian), data. A signed read adds a second record: FID, type 0x01, length
        /// 0x0080, 128 signature bytes.
        /// </summary>
        public MemoryStream Buffer { get { return buffer; } }
        /// <summary>
        /// Constructor for a multiple file media
        /// </summary>
        /// <param name="server"></param>
        public ScardCard(ScardServer server)
        {
            log = new Log(this);
            this.server = server;
            apdu = server.MakeCmd(ScCmds.Card_ISOAPDU);
            buffer = new MemoryStream();
        }

        /// <summary>
        /// wrapper for Unique ID of card
        /// </summary>
        /// <returns></returns>
        public byte[] GetUID()
        {

            byte[] data = new byte[5];
            data[0] = 0xFF;                 // get UID
            data[1] = 0xCA;
            ScCmdRet ret = new ScCmdRet();
            // Any exception from the server yields null, as does a response shorter than two bytes
            // or any status other than 9000.
            try
            {
                ret = server.Cmd(apdu, data);
                if (ret.Data.Length >= 2)
                {
                    if (ret.Data[0] == 0x90 && ret.Data[1] == 0x00)
                    {
                        byte[] uid = new byte[ret.Data.Length - 2];
                        Array.Copy(ret.Data, 2, uid, 0, uid.Length);
                        return uid;
                    }
                }
            }
            catch
            {
                return null;
            }
            return null;
        }
        /// <summary>
        /// Select a named card applet
        /// </summary>
        /// <param name="aid"></param>
        /// <returns></returns>
        public bool SelectAID(byte[] aid)
        {
            // Lc is a single byte, so the AID must be at most 255 bytes long.
            byte[] cmd = { 0x00, 0xA4, 0x04, 0x0C };                                    // activate for a AID
            byte[] data = new byte[cmd.Length + 1 + aid.Length];
            cmd.CopyTo(data, 0);
            data[4] = (byte)aid.Length;
            aid.CopyTo(data, cmd.Length + 1);
            return swok(server.Cmd(apdu, data));
        }

        /// <summary>
        /// select a file in the single file system by ist FID
        /// </summary>
        /// <param name="fid"></param>
        /// <returns></returns>
        public bool SelectFID(ushort fid)
        {
            // The FID is sent big-endian in the two data bytes after Lc 0x02, e.g. 0x2F01 becomes
            // 0x2F 0x01.
            byte[] cmd = { 0x00, 0xA4, 0x02, 0x0C, 0x02, 0x00, 0x00 };                                    // activte for FID
            cmd[5] = (byte)(fid >> 8);
            cmd[6] = (byte)(fid & 0xFF);
            return swok(server.Cmd(apdu, cmd));
        }
        /// <summary>
        /// read fids, return count of actually read files
        /// </summary>
        /// <param name="fidstart"></param>
        /// <param name="fidend"></param>
        /// <returns></returns>
        internal int ReadFiles(ushort fidstart, ushort fidend)
        {
            // Only files that hold data are counted. A missing file (-1) writes nothing and an
            // empty one (0) writes a header with size 0. A read error throws and leaves earlier
            // files in the buffer.
            int cnt = 0;
            for (ushort i = fidstart; i <= fidend; i++)
                if (ReadFile(i) > 0)
                    cnt++;
            return cnt;
        }
       /// <summary>
       /// read data of a file into buffer, return size of read file
       /// </summary>
       /// <param name="fid">file identifier</param>
       /// <returns>size of file or 0</returns>
        internal int ReadFile(ushort fid)
        {
            // The unsigned path: no hash before the read and no signature record after it.
            return ReadFileSigned(fid, 0, ScardCard.MAXFIDSIZE, true);
        }
        public int ReadFileSigned(ushort fid)
        {
            return ReadFileSigned(fid, 0, ScardCard.MAXFIDSIZE, false);
        }
        /// <summary>
        /// read file, which is exactly size bytes long (size of file in card, not
        /// plus length of header
        /// </summary>
        /// <param name="fid">file identifier</param>
        /// <param name="size">size of the file without FID header</param>
        /// <returns>size of file (>0), 0 or -1 if file could not be read</returns>
        internal int ReadFile(ushort fid, int size)
        {
            return ReadFileSigned(fid, size, size, true);
        }
        public int ReadFileSigned(ushort fid, int size)
        {
            return ReadFileSigned(fid, size, size, false);
        }
        /// <summary>
        /// read file (FID) of card into buffer; this method checks that the returned size
        /// is at least the minimun size. If the effective files size is less 
        /// the maximum size (size of data on card), the function returns the effectively read
        /// size of the file. The size of the file must be always at least as large as the 
        /// minsize otherwise an exception is thrown. If no file with the specified FID is
        /// found the function returns -1. If the file is empty, it returns 0.
        /// By calling with min size &lt; max size, you can save bandwidth, if nobody notices, 
        /// that you might have not read
        /// the whole file. This method is used for files, which size are not stored on the
        /// card.
        /// </summary>
        /// <param name="fid">unique card file identifier</param>
        /// <param name="minsize">minimum size of the file without header</param>
        /// <param name="maxsize">maxim (expected)size of the file without FID header</param>
        /// <returns>size of file if 0 &lt;= maxsize a card error</returns>
        internal int ReadFile(ushort fid, int minsize, int maxsize)
        {
            return ReadFileSigned(fid, minsize, maxsize, true);
        }
        public int ReadFileSigned(ushort fid, int minsize, int maxsize)
        {
            return ReadFileSigned(fid, minsize, maxsize, false);
        }
        public int ReadFileSigned(ushort fid, int minsize, int maxsize, bool skipsign)
        {
            if (maxsize > MAXFIDSIZE)                                       // check end of card
                maxsize = MAXFIDSIZE;
            string txt;
            if (minsize > maxsize)                                          // arguments fault
            {
                txt = String.Format("SCardFileRead Parameter Error min FID size{0} > max FID size {1}", minsize, maxsize);
                log.Error(txt);
                throw new ApplicationException(txt);
            }
            
            // A missing file returns before anything is written to the buffer.
            if (! SelectFID(fid))                                           // find FID on card
                return -1;                                                  // signal file not found
            if (!skipsign)
            {
                log.Debug("performing hash");
                // The hash must run after the select and before any data is read; if it fails,
                // nothing is written to the buffer.
                byte[] cmd = { 0x80, 0x2A, 0x90, 0x00};                         // perform security hash before beading data
                if (!swok(server.Cmd(apdu, cmd)))
                {
                    txt = "SCardFileRead perform security hash error";
                    log.Error(txt);
                    throw new ApplicationException(txt);
                }
            }
            log.Debug("reading FID: {0,4:X}", fid);


            // The size is only known after reading, so two placeholder bytes are written now and
            // patched below.
            long headerpos = buffer.Position;
            buffer.WriteByte((byte)(fid >> 8));
            buffer.WriteByte((byte)(fid & 0xFF));
            buffer.WriteByte(0x00);
            long sizepos = buffer.Position;
            buffer.WriteByte(0);
            buffer.WriteByte(0);            // size is updated later
            int size = 0;
            try
            {
                size = readEF(minsize, maxsize);
            }
            catch (Exception ex)
            {
                // Cuts the buffer back to where it was before this file's header, dropping the
                // header and any partial data.
                buffer.Position = headerpos;
                buffer.SetLength(headerpos);
                throw ex;
            }
            //set data lenght
            long endpos = buffer.Position;
            buffer.Position = sizepos;
            // Big-endian, e.g. size 300 is stored as 0x01 0x2C.
            buffer.WriteByte((byte)(size >> 8));
            buffer.WriteByte((byte)(size & 0xFF));
            // Returns to the end so the next record appends after this file's data.
            buffer.Position = endpos;

            if (!skipsign)
            {
                log.Debug("computing signature");
                byte[] cmd = { 0x00, 0x2A, 0x9E, 0x9A, 0x80 };                                      // compute signature
                ScCmdRet sig = server.Cmd(apdu, cmd);
                if (!swok(sig))
                {
                    txt = String.Format("SCardFileRead get Signature error SW1:{0} SW2:{1}", sig.Data[0].ToString("X"), sig.Data[1].ToString("X"));
                    log.Error(txt);
                    // A failed signature also drops the data record just written.
                    buffer.SetLength(headerpos);
                    throw new ApplicationException(txt);
                }
                buffer.WriteByte((byte)(fid >> 8));
                buffer.WriteByte((byte)(fid & 0xFF));
                buffer.WriteByte(0x01);
                buffer.WriteByte(0x00);
                buffer.WriteByte(0x80);
                // Copies 128 bytes after the status word, so the response must hold at least 130
                // bytes.
                buffer.Write(sig.Data, 2, 0x80);
            }
            return size;
        }
        /// <summary>
        /// Reads in four phases. Bytes up to minsize are mandatory and any failure throws. 255-byte
        /// blocks then continue until the card rejects one. Blocks of 128, 64, ..., 1 bytes close
        /// in on the end. A final 1-byte probe detects data beyond maxsize. Example with a 300-byte
        /// file and minsize 0: 255 is read (pos 255). The next 255, 128 and 64 fail. 32 gives 287,
        /// 16 fails, 8 gives 295, 4 gives 299, 2 fails, 1 gives 300. The probe at 300 fails, so 300
        /// is returned.
        /// </summary>
        private int readEF(int minsize, int maxsize)
        {
            byte size = 255;
            ScCmdRet sw;
            UInt16 pos = 0;
            while (pos + size <= minsize)
            {
                sw = ReadEFblock(pos, size);
                if (swok(sw)) pos += storeReadData(sw, size);
            }
            // Reads the remainder below 255 bytes, e.g. minsize 600 leaves 90 after two full
            // blocks.
            if (pos < minsize)   // there is a rest to read in step 1
            {
                size = (byte)(minsize - pos);
                sw = ReadEFblock(pos, size);
                if (swok(sw)) pos += storeReadData(sw, size);
            }
            size = 255;
            while (pos + size <= maxsize)
            {
                sw = UnthrowReadEFblock(pos, size);
                if (!swok(sw))
                    break;
                pos += storeReadData(sw, size);
            }
            size = 128;
            while (0 < size)
            {
                if (pos + size <= maxsize)
                {
                    sw = UnthrowReadEFblock(pos, size);
                    if (swok(sw)) pos += storeReadData(sw, size);
                }
                size /= 2;
            }
            log.Debug(" read {0} bytes from file", pos);
            // read another byte to end of file
            sw = UnthrowReadEFblock(pos, 1);
            // A successful probe means the file is longer than maxsize.
            if (swok(sw))
            {
                if (AllowTruncate)
                    log.Warning("truncated read at max size {0}", pos);
                else
                {
                    string txt = String.Format("aborted read at max size {0}", pos);
                    log.Error(txt);
                    throw new ApplicationException(txt);                
                }
            }
            return pos;
        }
        /// <summary>
        /// The count returned is what the card actually sent (response length minus the status
        /// word), so a short block still advances pos correctly.
        /// </summary>
        private UInt16 storeReadData(ScCmdRet ret, int expected)
        {
            ushort size = (ushort)(ret.Data.Length - 2);
            if (size != expected)
                log.Warning("readEF expected size: {0} received: {1}", expected, size);
            buffer.Write(ret.Data, 2, size);
            return size;
        }
        /// <summary>
        /// Throwing variant for mandatory reads; the Unthrow variants are used for probing, where a
        /// rejected read is expected.
        /// </summary>
        private ScCmdRet ReadEFblock(ushort pos, byte size)
        {
            ScCmdRet ret = UnthrowReadEFblock(pos, size);
            if (!swok(ret))
            {
                string txt = String.Format("SCardFileRead Error SW1:{0} SW2:{1}", ret.Data[0].ToString("X"), ret.Data[1].ToString("X"));
                log.Error(txt);
                throw new ApplicationException(txt);
            }
            return ret;
        }
        ScCmdRet UnthrowReadEFblock(ushort pos, byte size)
        {
            // The offset goes big-endian into P1/P2 and the block length into Le.
            byte[] cmd = { 0x00, 0xB0, 0x00, 0x00, 0x00 };                                      // read EF from current selected directory
            cmd[2] = (byte)(pos >> 8);
            cmd[3] = (byte)(pos & 0xFF);
            cmd[4] = size;
            return server.Cmd(apdu, cmd);
        }
        /// <summary>Write binary data to a single tags file</summary>
        /// <param name="fid">Tag ID of file to write</param>
        /// <param name="data">Data array to write</param>
        /// <returns>True on success else False</returns>
        public bool WriteFile(UInt16 fid, byte []data)
        {
            if (!SelectFID(fid))                                                       // find FID on card
            {
                string txt = String.Format("SCardFileWrite Error, FID ({0}) does not exist", fid);
                log.Error(txt);
                return false;
            }
            // Only ApplicationException is turned into false; other exceptions from the server
            // propagate.
            try
            {
                WriteEF(data);                                                         // write data
            }
            catch (ApplicationException)
            {
                return false;
            }
            return true;
        }

        private void WriteEF(byte[] data)                           // write data
        {
            byte size = 255;
            UInt16 pos = 0;
            // Writes in 255-byte blocks, then the remainder, e.g. 600 bytes go as 255, 255, 90.
            // Empty data sends no command and still returns true.
            while (pos + size <= data.Length)
            {
                WriteEFblock(pos, size, pos, data);
                pos += size;
             }
            if (pos < data.Length) // write rest of data
            {
                size = (byte)(data.Length - pos);
                WriteEFblock(pos, size, pos, data);
                pos += size;
            }
            log.Debug2(" written {0} bytes to FID", pos);
        }
        private void WriteEFblock(ushort pos, byte size, ushort datapos, byte[] data)
        {
            ScCmdRet ret = UnthrowWriteEFblock(pos, size, datapos, data);
            if (!swok(ret))
            {
                string txt = String.Format("SCardFileWrite Error SW1:{0} SW2:{1}", ret.Data[0].ToString("X"), ret.Data[1].ToString("X"));
                log.Error(txt);
                throw new ApplicationException(txt);
            }
        }
        ScCmdRet UnthrowWriteEFblock(ushort pos, byte size, ushort datapos, byte[] data)
        {
            // Five header bytes (CLA INS P1 P2 Lc), then size bytes of data taken from datapos.
            byte[] cmd = new byte[size + 5];                                                    // write data from datapos at pos of the EF
            cmd[0] = 0x00;
            cmd[1] = 0xD6;
            cmd[2] = (byte)(pos >> 8);
            cmd[3] = (byte)(pos & 0xFF);
            cmd[4] = size;
            System.Array.Copy(data, datapos, cmd, 5, size);
            return server.Cmd(apdu, cmd);
        }
        /// <summary>
        /// 6282 is accepted besides 9000 because the card signals a short read with it ("end of
        /// file reached before Le bytes"). Responses shorter than two bytes count as failure.
        /// </summary>
        private bool swok(ScCmdRet ret)
        {
            if (ret.Data.Length >= 2)                   // command successful ==> returning true
                if ((ret.Data[0] == 0x90 && ret.Data[1] == 0x00) ||
                    (ret.Data[0] == 0x62 && ret.Data[1] == 0x82))
                    return true;
            return false;
        }
    }
}
