/*
 * Exercises SiclWrapper and the raw SiclMarshaling calls in-process against the native library,
 * choosing whether an instrument answers by setting SICL_STUB_IDN in the native environment. The
 * wrapper tests cover opening, long replies, error messages and closing on Dispose, and the
 * marshaling test takes one session from Open to Close.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using SiclLib;
using Xunit;

// The stand-in reads the instrument from the native environment, which these tests change.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CmuFpgaUpdater.Tests
{
    public class SiclLibTests
    {
        private const string Address = "agb1500a";
        private const string Idn = "Test,B1500A,0,A.05.00.2011.0706";

        /// <summary>
        /// Variables are set through libc because the library reads the native environment, which
        /// Environment.SetEnvironmentVariable does not update on Unix.
        /// </summary>
        [DllImport("libc.so.6")]
        private static extern int setenv(string name, string value, int overwrite);
        [DllImport("libc.so.6")]
        private static extern int unsetenv(string name);

        private static void SetInstrument(string idn)
        {
            if (idn == null) unsetenv("SICL_STUB_IDN");
            else setenv("SICL_STUB_IDN", idn, 1);
        }

        [Fact]
        public void WrapperQueriesOverSeveralReadsAndClosesOnDispose()
        {
            // Three thousand extra digits make the reply long enough that ReadString has to
            // assemble it over several reads.
            var idn = Idn + "," + new string('9', 3000);
            SetInstrument(idn);
            int id;
            using (var io = new SiclWrapper(Address))
            {
                // The private session id is read by reflection so that the test can check, after
                // Dispose, that the session no longer answers.
                id = (int)typeof(SiclWrapper).GetField("id", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(io);
                Assert.Equal(16, io.ReadStatusByte() & 16);
                io.Write("*IDN?");
                Assert.Equal(idn, io.ReadString());
            }
            var stb = (byte)0;
            // Any error from ReadStb on the old id shows that Dispose closed the session.
            Assert.NotEqual(SiclMarshaling.I_ERR_NOERROR, SiclMarshaling.ReadStb(id, ref stb));
        }

        [Fact]
        public void WrapperThrowsWithoutInstrumentOrReply()
        {
            SetInstrument(null);
            Assert.Equal("Cannot open agb1500a", Assert.Throws<ArgumentException>(() => new SiclWrapper(Address)).Message);
            SetInstrument(Idn);
            // With an instrument present but nothing written, ReadString must time out and report
            // the library's timeout text as an InvalidOperationException.
            using (var io = new SiclWrapper(Address))
                Assert.Equal(SiclMarshaling.GetErrStr(SiclMarshaling.I_ERR_TIMEOUT),
                    Assert.Throws<InvalidOperationException>(() => io.ReadString()).Message);
        }

        [Fact]
        public void MarshalingCallsReachTheLibrary()
        {
            SiclMarshaling.WarmUp();
            SetInstrument(Idn);
            var id = SiclMarshaling.Open(Address);
            Assert.True(id > 0);
            try
            {
                var cnt = 0U;
                Assert.Equal(0, SiclMarshaling.FWrite(id, Encoding.ASCII.GetBytes("*IDN?\n"), 1, ref cnt));
                Assert.Equal(6U, cnt);
                // With a comma as the termination character, the read stops after "Test," and
                // reports I_TERM_CHR as the reason.
                Assert.Equal(0, SiclMarshaling.SetTerminationCharacter(id, ','));
                var buf = new byte[64];
                var reason = 0;
                Assert.Equal(0, SiclMarshaling.FRead(id, buf, ref reason, ref cnt));
                Assert.Equal(SiclMarshaling.I_TERM_CHR, reason);
                Assert.Equal("Test,", Encoding.ASCII.GetString(buf, 0, (int)cnt));
                // Clear discards the rest of the reply, so the next read returns I_ERR_TIMEOUT
                // with a count of 0.
                Assert.Equal(0, SiclMarshaling.Clear(id));
                Assert.Equal(SiclMarshaling.I_ERR_TIMEOUT, SiclMarshaling.FRead(id, buf, ref reason, ref cnt));
                Assert.Equal(0U, cnt);
                Assert.Equal(SiclMarshaling.I_ERR_TIMEOUT, SiclMarshaling.GetErrNo());
                Assert.Equal(0, SiclMarshaling.Timeout(id, 500));
                var tval = 0;
                Assert.Equal(0, SiclMarshaling.GetTimeout(id, ref tval));
                Assert.Equal(500, tval);
                var requests = 0;
                // Trigger is expected to raise one service request, which runs the callback
                // exactly once.
                SiclMarshaling.SrqCallback onSrq = () => ++requests;
                Assert.Equal(0, SiclMarshaling.OnSrq(id, onSrq));
                Assert.Equal(0, SiclMarshaling.Trigger(id));
                Assert.Equal(1, requests);
                // Keeps the delegate alive past the native calls, since the garbage collector does
                // not see the library's reference to it.
                GC.KeepAlive(onSrq);
                Assert.Equal(0, SiclMarshaling.Local(id));
                Assert.Equal(0, SiclMarshaling.Remote(id));
                Assert.Equal(0, SiclMarshaling.SetBuf(id, SiclMarshaling.I_BUF_READ | SiclMarshaling.I_BUF_WRITE, 4096));
            }
            finally
            {
                // Close runs in finally so that the session is released even when an assertion
                // above fails.
                Assert.Equal(0, SiclMarshaling.Close(id));
            }
        }
    }
}
