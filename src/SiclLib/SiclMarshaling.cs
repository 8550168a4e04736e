/*
 * Exposes the native SICL I/O library as static methods that take managed strings and arrays and
 * return the library's integer status unchanged. Each array is pinned with fixed for the duration
 * of its call, and values the native side writes through pointers are copied into ref parameters
 * in finally blocks. Strings cross the boundary as ASCII: CreateCString adds the terminating NUL
 * going in, and StrCpy copies a NUL-terminated error text coming out. SiclWrapper builds on these
 * methods and turns non-zero statuses into exceptions.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SiclLib
{
    public class SiclMarshaling
    {
        /// <summary>
        /// These are bit masks: the I_TERM values are tested against the reason a read returns, and
        /// the I_BUF values are the mask choices for SetBuf.
        /// </summary>
        public const int I_BUF_READ = 1, I_BUF_WRITE = 2;
        /// <summary>
        /// These are status codes returned by the native calls; SiclWrapper treats zero as the only
        /// non-error value.
        /// </summary>
        public const int I_ERR_NOERROR = 0, I_ERR_TIMEOUT = 15;
        public const int I_TERM_MAXCNT = 1, I_TERM_CHR = 2, I_TERM_END = 4;
        /// <summary>
        /// This is the upper bound on the bytes StrCpy copies out of a native error string.
        /// </summary>
        public const int ErrStrBufSize = 4096;

        /// <summary>
        /// The runtime does not keep this delegate alive after OnSrq returns, so a caller must hold
        /// a reference to it for as long as it stays registered with ionsrq.
        /// </summary>
        public delegate void SrqCallback();

        [DllImport("sicl32.dll")]
        private static extern int iclear(int id);
        [DllImport("sicl32.dll")]
        private static extern int iclose(int id);
        [DllImport("sicl32.dll")]
        private static extern unsafe int ifread(int id, byte* buf, uint bufsize, int* reason, uint* actualcnt);
        [DllImport("sicl32.dll")]
        private static extern unsafe int ifwrite(int id, byte* buf, uint datalen, int endi, uint* actualcnt);
        [DllImport("sicl32.dll")]
        private static extern int igeterrno();
        [DllImport("sicl32.dll", EntryPoint = "igeterrstr")]
        private static extern unsafe byte* igeterrstr(int errorcode);
        [DllImport("sicl32.dll")]
        private static extern unsafe int igettimeout(int id, int* tval);
        [DllImport("sicl32.dll")]
        private static extern int ilocal(int id);
        [DllImport("sicl32.dll")]
        private static extern int ionsrq(int id, SrqCallback proc);
        [DllImport("sicl32.dll")]
        private static extern unsafe int iopen(byte* addr);
        [DllImport("sicl32.dll")]
        private static extern unsafe int iprintf(int id, byte* fmt);
        [DllImport("sicl32.dll")]
        private static extern unsafe int iread(int id, byte* buf, uint bufsize, int* reason, uint* actualcnt);
        [DllImport("sicl32.dll")]
        private static extern unsafe int ireadstb(int id, byte* stb);
        [DllImport("sicl32.dll")]
        private static extern int iremote(int id);
        [DllImport("sicl32.dll")]
        private static extern int isetbuf(int id, int mask, int size);
        [DllImport("sicl32.dll")]
        private static extern int itimeout(int id, int tval);
        [DllImport("sicl32.dll")]
        private static extern int itrigger(int id);
        [DllImport("sicl32.dll")]
        private static extern unsafe int iwrite(int id, byte* buf, uint datalen, int endi, uint* actualcnt);
        [DllImport("sicl32.dll")]
        private static extern int itermchr(int id, int tchr);

        public static int Clear(int id)
        {
            return iclear(id);
        }

        public static int Close(int id)
        {
            return iclose(id);
        }

        /// <summary>
        /// Reads into the whole array; afterwards reason holds the I_TERM flags that ended the
        /// read, and actualcnt holds the bytes filled, which may be fewer than buf.Length.
        /// </summary>
        public static unsafe int FRead(int id, byte[] buf, ref int reason, ref uint actualcnt)
        {
            fixed (byte* pbuf = buf)
            {
                var r = 0;
                var cnt = 0U;
                try
                {
                    return ifread(id, pbuf, (uint)buf.Length, &r, &cnt);
                }
                finally
                {
                    // The finally block copies the locals out even if the native call throws, in
                    // which case the ref parameters receive zero; the other pointer wrappers below
                    // follow the same pattern.
                    reason = r;
                    actualcnt = cnt;
                }
            }
        }

        /// <summary>
        /// Sends every byte of buf; endi is passed through unchanged, and actualcnt reports how
        /// many bytes the library took.
        /// </summary>
        public static unsafe int FWrite(int id, byte[] buf, int endi, ref uint actualcnt)
        {
            fixed (byte* pbuf = buf)
            {
                var cnt = 0U;
                try
                {
                    return ifwrite(id, pbuf, (uint)buf.Length, endi, &cnt);
                }
                finally
                {
                    actualcnt = cnt;
                }
            }
        }

        public static int GetErrNo()
        {
            return igeterrno();
        }

        public static unsafe string GetErrStr(int errorcode)
        {
            // At most ErrStrBufSize bytes are copied from the native pointer, up to its NUL,
            // before decoding, so the returned string holds no reference to native memory.
            return new string(Encoding.ASCII.GetChars(StrCpy(new byte[ErrStrBufSize], igeterrstr(errorcode))));
        }

        public static unsafe int GetTimeout(int id, ref int tval)
        {
            var t = 0;
            try
            {
                return igettimeout(id, &t);
            }
            finally
            {
                tval = t;
            }
        }

        public static int Local(int id)
        {
            return ilocal(id);
        }

        public static int OnSrq(int id, SrqCallback proc)
        {
            return ionsrq(id, proc);
        }

        /// <summary>
        /// Returns the session id from iopen; SiclWrapper treats zero as a failure to open.
        /// </summary>
        public static unsafe int Open(string addr)
        {
            fixed (byte* paddr = CreateCString(addr))
            {
                return iopen(paddr);
            }
        }

        public static unsafe int Read(int id, byte[] buf, ref int reason, ref uint actualcnt)
        {
            fixed (byte* pbuf = buf)
            {
                var r = 0;
                var cnt = 0U;
                try
                {
                    return iread(id, pbuf, (uint)buf.Length, &r, &cnt);
                }
                finally
                {
                    reason = r;
                    actualcnt = cnt;
                }
            }
        }

        /// <summary>
        /// Reads the status byte into a stack local whose address is passed to the native call,
        /// then copies it out.
        /// </summary>
        public static unsafe int ReadStb(int id, ref byte stb)
        {
            var s = (byte)0;
            try
            {
                return ireadstb(id, &s);
            }
            finally
            {
                stb = s;
            }
        }

        public static int Remote(int id)
        {
            return iremote(id);
        }

        public static int SetBuf(int id, int mask, int size)
        {
            return isetbuf(id, mask, size);
        }

        public static int Timeout(int id, int tval)
        {
            return itimeout(id, tval);
        }

        public static int Trigger(int id)
        {
            return itrigger(id);
        }

        public static unsafe int Write(int id, byte[] buf, int endi, ref uint actualcnt)
        {
            fixed (byte* pbuf = buf)
            {
                var cnt = 0U;
                try
                {
                    return iwrite(id, pbuf, (uint)buf.Length, endi, &cnt);
                }
                finally
                {
                    actualcnt = cnt;
                }
            }
        }

        public static int SetTerminationCharacter(int id, int tchr)
        {
            return itermchr(id, tchr);
        }

        /// <summary>
        /// Makes one native call and discards its result; the effect is that the DLL is loaded and
        /// this entry point bound before later calls.
        /// </summary>
        public static void WarmUp()
        {
            igeterrno();
        }

        #region Internals

        private static unsafe byte[] StrCpy(byte[] buf, byte* str)
        {
            int i;
            // Stops at the first NUL or when buf is full; for example, a 7-byte message followed
            // by NUL gives i = 7 and a 7-byte result without the NUL.
            for (i = 0; i < buf.Length && str[i] != 0; ++i) buf[i] = str[i];
            var dst = new byte[i];
            Array.Copy(buf, 0, dst, 0, i);
            return dst;
        }

        private static byte[] CreateCString(string value)
        {
            // Appends the NUL the native side expects; characters outside ASCII are encoded as
            // '?'.
            return Encoding.ASCII.GetBytes(value + '\0');
        }
        #endregion
    }
}
