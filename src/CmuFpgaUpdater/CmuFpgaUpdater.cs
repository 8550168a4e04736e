/*
 * Checks an instrument over SICL and, when its firmware is new enough but a CMU module's FPGA is
 * older than the target, runs an external flashing tool to write a new image. Main builds the
 * updater from optional arguments and calls IsFwCompatible, then IsFpgaLatest, and calls Update
 * only when the firmware passes and the FPGA does not. Each query opens its own SiclWrapper on the
 * fixed address and waits on the status byte before every command. Failures surface as exceptions,
 * which Main prints, appends to a log file in the temp directory and turns into exit code 1.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace CmuFpgaUpdater
{
    public class CmuFpgaUpdater
    {
        public class Default
        {
            public const string Address = "agb1500a";

            public static readonly Version MinimumFwVersion = new Version(4, 3);
            public const string FwVersionPrefix = "A.";

            public const string CmuModelNumber = "B1520A";
            public const int CmuInfoCount = 6;
            public static readonly Version LatestFpgaVersion = new Version(1, 0, 0, 4);

            public const string FpgaImageFile = "flashprom.bin";
        }

        private readonly string address;
        private readonly Version minimumFwVersion;
        private readonly Version latestFpgaVersion;
        private readonly string fpgaImageFile;

        /// <summary>
        /// The address is always the default; only the firmware floor, the FPGA target and the
        /// image path come from the caller.
        /// </summary>
        public CmuFpgaUpdater(Version minimumFwVersion, Version latestFpgaVersion, string fpgaImageFile)
        {
            this.address = Default.Address;
            this.minimumFwVersion = minimumFwVersion;
            this.latestFpgaVersion = latestFpgaVersion;
            this.fpgaImageFile = fpgaImageFile;
        }

        public Version MinimumFwVersion { get { return minimumFwVersion; } }
        public Version LatestFpgaVersion { get { return latestFpgaVersion; } }

        public bool IsFwCompatible()
        {
            return GetInstalledFwVersion() >= this.minimumFwVersion;
        }

        public bool IsFpgaLatest()
        {
            // GetFpgaVersion returns the target itself when no CMU module is found, so in that
            // case this is true and no update runs.
            return GetFpgaVersion() >= this.latestFpgaVersion;
        }

        public void Update()
        {
            var psi = new ProcessStartInfo();
            // The working directory is the assembly's folder, so the relative image path given to
            // the tool resolves there rather than in the caller's current directory.
            psi.WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            psi.FileName = ImageUpdater.Executable;
            psi.Arguments = ImageUpdater.CreateArguments(this.address, this.fpgaImageFile);

            var process = Process.Start(psi);
            // Blocks until the flashing tool exits; a non-zero exit code means the FPGA was not
            // updated and throws.
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException(
                ImageUpdater.Executable + " failed with exit code " + process.ExitCode.ToString() + ".");
        }

        #region Internals

        private Version GetInstalledFwVersion()
        {
            using (var io = new SiclLib.SiclWrapper(address))
            {
                WaitForSetReady(io).Write("*IDN?");
                return ExtractFwVersion(io.ReadString());
            }
        }

        private Version GetFpgaVersion()
        {
            using (var io = new SiclLib.SiclWrapper(address))
            {
                // The query is bracketed by an enter command with an argument and a bare one in
                // the finally block, so the closing command is sent even if the query or the
                // parsing throws.
                WaitForSetReady(io).Write("XXENTER 4143");
                try
                {
                    WaitForSetReady(io).Write("XXUNT?");
                    return ExtractCmuFpgaVersion(io.ReadString(), this.latestFpgaVersion);
                }
                finally
                {
                    WaitForSetReady(io).Write("XXENTER");
                }
            }
        }

        private static Version ExtractFwVersion(string idnQR)
        {
            var infos = idnQR.Split(new[] { ',' });
            // Example: a fourth field " A.04.03" trims to "A.04.03", and the text after the
            // prefix, "04.03", gives Version 4.3.
            var idinfo = infos[3].Trim(); // Firmware Revision
            return new Version(idinfo.Substring(idinfo.IndexOf(Default.FwVersionPrefix) + Default.FwVersionPrefix.Length));
        }

        private static Version ExtractCmuFpgaVersion(string response, Version minimum)
        {
            // Responses are ';'-separated modules of ','-separated fields; a module counts only if
            // it has at least six fields and its first field contains the CMU model number.
            foreach (var module in response.Split(new[] { ';' }))
            {
                var infos = module.Split(new[] { ',' });
                if (infos.Length >= Default.CmuInfoCount && infos[0].IndexOf(Default.CmuModelNumber) >= 0)
                {
                    // Field 4 becomes the major part and field 5 the revision part; fields "1" and
                    // "3" give 1.0.0.3.
                    var v = new Version(
                        int.Parse(infos[4], CultureInfo.InvariantCulture),
                        0, 0,
                        int.Parse(infos[5], CultureInfo.InvariantCulture));
                    if (v < minimum) minimum = v;
                }
            }
            return minimum;
        }

        private static SiclLib.SiclWrapper WaitForSetReady(SiclLib.SiclWrapper io)
        {
            // Polls until the bit with value 16 of the status byte is set, yielding the time slice
            // between polls; the loop has no time limit of its own, and only a SICL error thrown
            // by ReadStatusByte ends it early.
            while ((io.ReadStatusByte() & 16) == 0)
                System.Threading.Thread.Sleep(TimeSpan.Zero);
            return io;
        }

        #endregion

        #region Processing

        private static int Main(string[] args)
        {
            // Positional arguments override, in order, the firmware floor, the FPGA target and the
            // image file; each version string is parsed by System.Version before the try block is
            // entered.
            var self = new CmuFpgaUpdater(
                args.Length < 1 ? Default.MinimumFwVersion : new Version(args[0]),
                args.Length < 2 ? Default.LatestFpgaVersion : new Version(args[1]),
                args.Length < 3 ? Default.FpgaImageFile : args[2]);
            try
            {
                if (!self.IsFwCompatible()) throw new InvalidOperationException(
                    "Update firmware to " + Default.FwVersionPrefix + self.MinimumFwVersion.ToString() +
                    " or later prior to updating CMU FPGA to " + self.LatestFpgaVersion.ToString() + " or later.");
                if (!self.IsFpgaLatest()) self.Update();

            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                // The log is opened in append mode, so each failure is added after earlier
                // entries.
                using (var sw = new StreamWriter(Path.Combine(Path.GetTempPath(), "CmuFpgaUpdater.err"), true))
                    sw.WriteLine(e);
                return 1;
            }
            return 0;
        }

        #endregion

        public class ImageUpdater
        {
            public const string Executable = "jflash.exe";

            public static string CreateArguments(string address, string imageFile)
            {
                // Example: address "agb1500a" and "flashprom.bin" give "-g agb1500a
                // \"flashprom.bin\""; the image file is quoted, so a space does not split it.
                return new StringBuilder("-g ").Append(address).Append(" \"").Append(imageFile).Append("\"").ToString();
            }
        }
    }
}
