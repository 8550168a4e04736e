/*
 * Runs the CmuFpgaUpdater executable as a child process and checks its exit code, standard output,
 * standard error and error log. Run passes the instrument's reply through SICL_STUB_IDN and
 * SICL_STUB_XXUNT, gives each run its own TMPDIR, and returns everything the process produced.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CmuFpgaUpdater.Tests
{
    /// <summary>
    /// Runs the built program as a user does, with the stand-ins from stubs/ beside it and TMPDIR
    /// pointed at a folder of the test's own.
    /// </summary>
    public class CmuFpgaUpdaterTests
    {
        private const string NewFirmware = "Test,B1500A,0,A.05.00.2011.0706";
        private const string FirmwareMessage =
            "Update firmware to A.4.3 or later prior to updating CMU FPGA to 1.0.0.4 or later.";

        /// <summary>
        /// A new temporary folder per call keeps one run's CmuFpgaUpdater.err out of the next run's
        /// result.
        /// </summary>
        private static (int Code, string Out, string Err, string Log) Run(string idn, string xxunt, params string[] args)
        {
            var tmp = Directory.CreateTempSubdirectory().FullName;
            var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "CmuFpgaUpdater"))
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var arg in args) psi.ArgumentList.Add(arg);
            psi.Environment["TMPDIR"] = tmp;
            // The inherited value is cleared first so that a null idn really leaves the instrument
            // absent.
            psi.Environment.Remove("SICL_STUB_IDN");
            if (idn != null) psi.Environment["SICL_STUB_IDN"] = idn;
            psi.Environment["SICL_STUB_XXUNT"] = xxunt;
            using (var process = Process.Start(psi))
            {
                // Standard error is drained asynchronously while standard output is read, because
                // reading one pipe to its end while the child blocks on the other, full pipe would
                // hang both processes.
                var err = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                var log = Path.Combine(tmp, "CmuFpgaUpdater.err");
                // A missing log becomes an empty string, so tests can assert that nothing was
                // logged.
                return (process.ExitCode, output, err.Result, File.Exists(log) ? File.ReadAllText(log) : "");
            }
        }

        [Fact]
        public void FlashesAnOldModule()
        {
            var run = Run(NewFirmware, "B1511A,0,0,0,0,0;B1520A,0;B1520A,0,0,0,1,3");
            Assert.Equal(0, run.Code);
            Assert.Contains("programmed agb1500a with flashprom.bin", run.Out);
            // With explicit arguments naming missing.bin, the jflash.exe step must fail, giving
            // exit code 1 and a log entry.
            var failed = Run(NewFirmware, "B1520A,0,0,0,1,3", "4.3", "1.0.0.4", "missing.bin");
            Assert.Equal(1, failed.Code);
            Assert.Contains("jflash.exe failed with exit code 1.", failed.Log);
        }

        [Fact]
        public void FlashesNothingWhenUpToDate()
        {
            var run = Run(NewFirmware, "B1520A,0,0,0,1,3;B1511A,0,0,0,0,0", "4.3", "1.0.0.3");
            Assert.Equal(0, run.Code);
            Assert.Equal("", run.Out);
            Assert.Equal("", run.Log);
        }

        [Fact]
        public void StopsOnOldFirmware()
        {
            // The firmware check stops the run before anything is flashed, reporting to standard
            // error and to the log, with nothing on standard output.
            var run = Run("Test,B1500A,0,A.04.02.2010.0101", "B1520A,0,0,0,1,3");
            Assert.Equal(1, run.Code);
            Assert.Contains(FirmwareMessage, run.Err);
            Assert.Contains(FirmwareMessage, run.Log);
            Assert.Equal("", run.Out);
        }

        [Fact]
        public void FailsWithoutInstrument()
        {
            var run = Run(null, "B1520A,0,0,0,1,3");
            Assert.Equal(1, run.Code);
            Assert.Contains("Cannot open agb1500a", run.Err);
            Assert.Contains("Cannot open agb1500a", run.Log);
        }
    }
}
