/*
 * Runs the built program with dotnet against stubs/bootloader.py and checks both exit codes and
 * the lines the stub prints. The stub's first output line is a port name, and its later lines
 * record what it received. One test names that port, and another hands the stub the program's
 * command line without a port, so Search has to find it. The last test expects exit code 1 for a
 * missing file, for a port that cannot be opened and for a terminal that never answers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SerialBootHost.Tests
{
    /// <summary>
    /// The built program against the bootloader stand-in of stubs/; the tests of one class run one
    /// at a time.
    /// </summary>
    public class ProgramTests
    {
        private static readonly string Program = Path.Combine(AppContext.BaseDirectory, "SerialBootHost.dll");
        /// <summary>
        /// These are the expected stub lines for HexFileWithData; the configuration-space record
        /// leaves no line.
        /// </summary>
        private static readonly string[] DeviceLines =
        {
            "flash 0x000100: 00 01 02 03", "flash 0x000104: 04 0F AA", "eeprom 0x0010: DE AD", "end", "run"
        };

        private static string HexFileWithData()
        {
            return HexFileTests.Write(":0401000000010203F5", ":03010400040FAA3B", ":020000040030CA",
                ":0100000011EE", ":0200000400F00A", ":02001000DEAD63", ":00000001FF");
        }

        /// <summary>
        /// Only standard output is redirected. ArgumentList passes each argument as is, with no
        /// quoting.
        /// </summary>
        private static Process Start(string file, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(file) { RedirectStandardOutput = true };
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            return Process.Start(info);
        }

        private static int Run(params string[] args)
        {
            // Output is read to the end before WaitForExit, so the child cannot block on a full
            // pipe.
            Process program = Start("dotnet", new[] { Program }.Concat(args).ToArray());
            program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            return program.ExitCode;
        }

        private static Process StartDevice(params string[] command)
        {
            string dir = AppContext.BaseDirectory;
            // Walks up from the output directory until it finds the stubs folder.
            while (!File.Exists(Path.Combine(dir, "stubs", "bootloader.py")))
                dir = Path.GetDirectoryName(dir);
            return Start("python3", new[] { Path.Combine(dir, "stubs", "bootloader.py") }.Concat(command).ToArray());
        }

        private static string[] DeviceOutput(Process device)
        {
            // A device that never got its "run" frame would serve on forever.
            device.WaitForExit(5000);
            // Killing the stub after the wait ends one that is still serving. Its output is then
            // read in full.
            device.Kill();
            return device.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void FlashesToNamedPortAndStartsApplication()
        {
            Process device = StartDevice();
            // The stub announces its port on the first line.
            string port = device.StandardOutput.ReadLine();

            Assert.Equal(0, Run(HexFileWithData(), port));
            Assert.Equal(DeviceLines, DeviceOutput(device));
        }

        [Fact]
        public void SearchFindsDeviceWhenNoPortIsNamed()
        {
            Process device = StartDevice("dotnet", Program, HexFileWithData());
            device.StandardOutput.ReadLine();
            string[] lines = DeviceOutput(device);

            Assert.Equal(0, device.ExitCode);
            // The stub's output can carry the program's "packets written" line, so that line is
            // filtered out.
            Assert.Equal(DeviceLines, lines.Where(line => !line.Contains("packets written")));
        }

        [Fact]
        public void RefusesMissingFilePortThatCannotOpenAndSilentDevice()
        {
            Assert.Equal(1, Run(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".hex"), "/dev/null"));
            Assert.Equal(1, Run(HexFileWithData(), "/dev/null"));

            // A pseudo-terminal that opens but never answers, so WriteFlash times out. The helper
            // sleeps 30 seconds, so it is killed afterwards.
            Process silent = Start("python3", "-c", "import os, pty, time; m, s = pty.openpty(); "
                + "print(os.ttyname(s), flush=True); time.sleep(30)");
            Assert.Equal(1, Run(HexFileWithData(), silent.StandardOutput.ReadLine()));
            silent.Kill();
        }
    }
}
