/*
 * Wraps one SICL session in an IDisposable object that sends ASCII lines, reads whole responses
 * and reads the status byte. It throws InvalidOperationException with the library's error text
 * whenever a call returns a non-zero status. The session opens in the constructor and is closed
 * once, through Dispose or the finalizer.
 */
using System;
using System.Collections;

namespace SiclLib
{
    public class SiclWrapper : IDisposable
    {
        public class Default
        {
            /// <summary>
            /// This value is applied with itimeout to every new session; SICL timeouts are in
            /// milliseconds, so it is 2 seconds.
            /// </summary>
            public const int Timeout = 2000;

            public const string NewLine = "\r\n";
        }

        private readonly int id;
        private Queue readBuffer;

        public SiclWrapper(string address)
        {
            id = SiclMarshaling.Open(address);
            readBuffer = new Queue();
            // A zero session id means the open failed.
            if (id == 0) throw new ArgumentException(string.Format("Cannot open {0}", address));
            ThrowOnError(SiclMarshaling.Timeout(id, Default.Timeout));
        }

        #region IDisposable members

        public void Dispose()
        {
            Dispose(true);
        }

        ~SiclWrapper()
        {
            Dispose(false);
        }

        private bool disposed;
        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes later calls do nothing, including the one from the
            // finalizer, so the session is closed at most once.
            if (!disposed) SiclMarshaling.Close(id);
            disposed = true;
        }

        #endregion

        public void Write(string value)
        {
            var actualcnt = 0U;
            // Appends CR LF and passes 1 as endi to the native write.
            ThrowOnError(SiclMarshaling.Write(id, System.Text.Encoding.ASCII.GetBytes(value + Default.NewLine), 1, ref actualcnt));
        }

        public string ReadString()
        {
            lock (readBuffer)
            {
                // Drops bytes left by an earlier read that failed part-way, so they do not prefix
                // this message.
                readBuffer.Clear();
                byte[] buf;
                int reason;
                uint actualcnt;
                while (true)
                {
                    buf = new byte[1024];
                    reason = 0;
                    actualcnt = 0;
                    var result = SiclMarshaling.Read(id, buf, ref reason, ref actualcnt);
                    for (var i = 0; i < actualcnt; ++i) readBuffer.Enqueue(buf[i]);
                    // A read that ends on the termination character or END finishes the message.
                    // One that only filled the 1024-byte buffer (MAXCNT) loops for more without
                    // checking its status; for example, 2500 bytes arrive as 1024, 1024 and 452.
                    if ((reason & (SiclMarshaling.I_TERM_CHR | SiclMarshaling.I_TERM_END)) != 0) break;
                    if ((reason & (SiclMarshaling.I_TERM_MAXCNT)) == 0) ThrowOnError(result);
                }
                buf = new byte[readBuffer.Count];
                for (var i = 0; i < buf.Length; ++i ) buf[i] = (byte)readBuffer.Dequeue();
                // TrimEnd removes any trailing run of CR and LF characters, not just one CR LF
                // pair.
                return new string(System.Text.Encoding.ASCII.GetChars(buf)).TrimEnd(Default.NewLine.ToCharArray());
            }
        }

        public byte ReadStatusByte()
        {
            var stb = (byte)0;
            ThrowOnError(SiclMarshaling.ReadStb(id, ref stb));
            return stb;
        }

        #region Internals

        private static void ThrowOnError(int code)
        {
            switch (code)
            {
                case SiclMarshaling.I_ERR_NOERROR: break;
                default: throw new InvalidOperationException(SiclMarshaling.GetErrStr(code));
            }
        }

        #endregion
    }
}
