/*
 * Describes a slice of a shared byte array read from an IBsBuffer. Construction takes the source's
 * current position as the slice start and moves the source's Pos past the slice, so successive
 * field readers consume consecutive bytes. The array is shared, and only Native returns a copy. A
 * zero-length item can be opened before a group of fields is read and closed afterwards with
 * SetEndPos, which lets a composite record learn its own byte length.
 */
using System;

namespace DradeVik.Melrilin {
    public class BsBufferItem : IBsBuffer {

        private byte[] buffer;
        private int pos;
        private int start;
        private int length;

        #region IBsBuffer Members
        public byte[] Buffer {
            get { return buffer; }
        }

        public int Pos {
            get { return pos; }
            set { pos = value; }
        }

        public BsBufferItem (IBsBuffer b) {
            BsBufferInit (b, 0);
        }

        public BsBufferItem (IBsBuffer b, int size) {
            BsBufferInit (b, size);
        }

        private void BsBufferInit (IBsBuffer b, int len) {
            buffer = b.Buffer;
            pos = b.Pos;
            start = pos;
            length = len;
            // Reading the slice's last byte makes an IndexOutOfRangeException appear here, at
            // construction, when the slice would run past the end of the array.
            if (pos + length > 0) {
                byte check = buffer[pos + length - 1];
            }
            // The source moves on by the slice length, so the next reader starts right after this
            // slice; a length of 0 leaves it where it is.
            b.Pos += length;
        }

        public BsBufferItem (byte[] buffer) {
            this.buffer = buffer;
            pos = 0;
            start = 0;
            length = 0;
        }

        public void  SetEndPos (int endpos) {
            // endpos is an absolute array index, not an offset: start 10 and endpos 26 give a
            // length of 16.
            length = endpos - start;
            byte check = buffer[start + length - 1];
        }


        #endregion

        public int Start {
            get { return start; }
        }

        public int Length {
            get { return length; }
        }

        public override string ToString () {
            // Longer slices show only the first 10 and last 5 bytes in hex, so a 20-byte slice
            // shows bytes 0 to 9, then "...", then bytes 15 to 19.
            if (length > 15) {
                return BitConverter.ToString (buffer, start, 10) + "..." 
                    + BitConverter.ToString (buffer, start + length - 5, 5);
            }
            else {
                return BitConverter.ToString (buffer, start, length);
            }
        }
        public virtual string ToCSV () {
            return System.Convert.ToBase64String(buffer,start,length);
        }

        public byte[] Native {
            get {
                byte[] bytesBuff = new byte[Length];
                Array.Copy (buffer, start, bytesBuff, 0, Length);             
                return bytesBuff;
            }
        }
        public static implicit operator string (BsBufferItem bsval) {
            return bsval.ToString ();
        }
        public static implicit operator byte[] (BsBufferItem bsval) {
            return bsval.Native;
        }
    }
}
