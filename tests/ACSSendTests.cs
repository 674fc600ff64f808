using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Each test runs the built ACSSend.dll as a user does and reads what it prints.
public class ACSSendTests
{
    private static readonly string Bin = AppContext.BaseDirectory;
    private static readonly string Send = "dotnet " + Bin + "ACSSend.dll ";

    // The ACS drive stand-in, or another program, on the serial link COM3 in a new folder, through socat.
    private sealed class Drive : IDisposable
    {
        public readonly string Dir = Directory.CreateTempSubdirectory().FullName;
        private readonly Process socat;

        public Drive(string program = null)
        {
            program ??= "dotnet " + Bin + "ACSDrive.dll";
            // link=COM3 is a relative path, so socat creates it in Dir. raw,echo=0 pass bytes
            // through unchanged and stop them from being echoed back to ACSSend.
            socat = Process.Start(new ProcessStartInfo("socat", "PTY,link=COM3,raw,echo=0 EXEC:\"" + program + "\"") { WorkingDirectory = Dir });
            // Waits at most 100 × 100 ms = 10 s for the link. If it never appears, the constructor
            // still returns and the test fails later.
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(Dir, "COM3")); i++)
            {
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, so the drive program that socat started ends
            // with it.
            socat.Kill(true);
            socat.WaitForExit();
        }
    }

    // Runs a shell command line in dir with standard input at its end and returns its output.
    private static string Run(string commandLine, string dir)
    {
        ProcessStartInfo start = new ProcessStartInfo("sh", new[] { "-c", commandLine }) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardInput = true };
        using Process process = Process.Start(start);
        // Closing input at once gives ACSSend end of input, so it never blocks waiting for typed
        // text.
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    // Console.KeyAvailable needs a terminal: script gives one, and the end of input is a key.
    private static string RunInTerminal(string arguments, string dir)
    {
        return Run("script -qec \"" + Send + arguments + "\" /dev/null", dir);
    }

    [Fact]
    public void NoArgumentsPrintsUsageAndWaits()
    {
        string output = RunInTerminal("", Bin);
        Assert.Contains("usage: ACSSend [-port=[COM]#]", output);
        Assert.Contains("Press any key to continue...", output);
    }

    [Fact]
    public void MissingPortPrintsReasonAndCannotConnect()
    {
        string output = Run(Send + "-port=9 -baud=19200 -wait=0 ?DRVMDL", Directory.CreateTempSubdirectory().FullName);
        Assert.Contains("'COM9'", output);
        Assert.Contains("Unable to connect to ACS drive on port COM9 at 19200 baud", output);
    }

    [Fact]
    public void SilentPortCannotConnect()
    {
        using Drive silent = new Drive("sleep 60");
        string output = Run(Send + "-port=3 -wait=0 ?X", silent.Dir);
        // "sleep 60" never answers, so the read in AutoBaud times out with an empty reply. That
        // produces the "No reply" line at the default 9600 baud.
        Assert.Equal("No reply on port COM3 at 9600 baud\nUnable to connect to COM3 at 9600\nUnable to connect to ACS drive on port COM3 at 9600 baud\n", output);
    }

    [Fact]
    public void SendsCommandLineCommands()
    {
        using Drive drive = new Drive();
        // A reply's "\r" is printed as the two characters backslash and r, written "\\r" in C#.
        Assert.Equal("X=5 ==> OK\\r\n?X ==> 5\\r\n", Run(Send + "-port=3 -wait=0 X=5 ?X", drive.Dir));
    }

    [Fact]
    public void RunsQuotedCommandFileThenCommandLineCommands()
    {
        using Drive drive = new Drive();
        File.WriteAllLines(Path.Combine(drive.Dir, "cmds.txt"), new[] { "A=7", "?A" });
        string output = Run(Send + "-port=3 -wait=0 '-file=\"cmds.txt\"' ?A B", drive.Dir);
        Assert.Equal("A=7 ==> OK\\r\n?A ==> 7\\r\n?A ==> 7\\r\nB ==> ERR\\r\n", output);
    }

    [Fact]
    public void MissingCommandFileWaitsForKeyThenRunsCommandLineCommands()
    {
        using Drive drive = new Drive();
        string output = RunInTerminal("-port=3 -wait=0 -file=nofile.txt ?Y", drive.Dir);
        // Under script, lines end in "\r\n", and the end of input serves as the key press.
        Assert.Matches("Exception: Could not find file .*nofile.txt.*\r\nPress any key...\r\n\\?Y ==> ERR\\\\r", output);
    }

    [Fact]
    public void ResetsThenConnects()
    {
        using Drive drive = new Drive();
        Assert.Equal("?DRVMDL ==> ACS stand-in drive\\r\n", Run(Send + "-reset -port=COM3 -wait=0 ?DRVMDL", drive.Dir));
    }

    // Only the ports under a private /sys/class/tty are listed, so the machine's own stay untouched.
    [Fact]
    public void ScanFindsTheDriveAndSendsToIt()
    {
        using Drive drive = new Drive();
        Directory.CreateDirectory(Path.Combine(drive.Dir, "tty/ttyUSB97/device/tty"));
        Directory.CreateDirectory(Path.Combine(drive.Dir, "tty/ttyUSB98/device/tty"));
        File.CreateSymbolicLink("/dev/ttyUSB97", "/dev/null");
        // ttyUSB97 points at /dev/null, which never replies. ttyUSB98 points at the socat link, so
        // the scan should find only that one.
        File.CreateSymbolicLink("/dev/ttyUSB98", Path.Combine(drive.Dir, "COM3"));
        try
        {
            // unshare -m gives a private mount namespace, so the bind mount over /sys/class/tty is
            // seen only by this ACSSend run.
            string output = Run("unshare -m sh -c 'mount --bind tty /sys/class/tty && exec " + Send + "-scan -wait=0 ?DRVMDL'", drive.Dir);
            Assert.Contains("FOUND! /dev/ttyUSB98 9600 baud", output);
            Assert.EndsWith("?DRVMDL ==> ACS stand-in drive\\r\n", output);
        }
        finally
        {
            File.Delete("/dev/ttyUSB97");
            File.Delete("/dev/ttyUSB98");
        }
    }
}
