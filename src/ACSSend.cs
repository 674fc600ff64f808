/*
 * Sends text commands to an ACS drive over a serial port from the command line and prints each
 * command with its reply. Main reads the leading switches, which set the port, baud rate, reset,
 * scan, wait and file options in the shared ACSCommAPI instance and in static fields. With -scan
 * it looks for a port where a drive answers. It then connects, sends the command file's lines and
 * then the remaining arguments, disconnects, and waits for a key or timeout. ConnectToACSDrive
 * reads the resetDrive flag that ProcessSwitches sets, so switches must be processed before any
 * connection attempt.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using ACSCommLink;

namespace ACSSend
{
    class ACSSend
    {
        private static bool resetDrive = false;
        private static bool scanDrive = false;
        /// <summary>
        /// Defaults to 3 seconds; a value of 0 or less skips the final pause in Main.
        /// </summary>
        private static int waitTimeInSeconds = 3;
        /// <summary>
        /// An empty path means no command file is read.
        /// </summary>
        private static string commandFilePath = "";

        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: ACSSend [-port=[COM]#] [-baud=#] [-wait=<seconds>] [-scan] [-reset] [-file=<commandFilePath>] <command>");
                Console.WriteLine("  -wait: specifies the number of seconds to wait between processing all commands and completing execution.");
                Console.WriteLine("  -scan: overrides -port, scanning all known RS-232 ports until an ACS drive is found.");
                Console.WriteLine("  -reset: resets the ACS drive process (requires the Fenlenex-specified RS-232 adapter).");
                Console.WriteLine("  -file: pathname of a file of commands to execute.  Any <command> items execute after the items in this file.");
            }
            else
            {
                ACSCommAPI acsApi = ACSCommAPI.Instance;

                // The returned count of switches is also the index of the first command argument,
                // because switches are only recognised at the start of the list.
                int firstCommandIndex = ProcessSwitches(args, acsApi);

                if (scanDrive == true)
                {
                    bool driveFound = false;
                    // Each port is tried at the baud rate already set. If a port answers, the loop
                    // stops with acsApi.PortName left on that port, and the connection made below
                    // reuses it.
                    foreach (string port in SerialPort.GetPortNames())
                    {
                        acsApi.PortName = port;
                        Console.WriteLine(string.Format("Checking for ACS drive on port {0} at {1} baud", acsApi.PortName, acsApi.BaudRate));
                        if (ConnectToACSDrive() == true)
                        {
                            driveFound = true;
                            Console.WriteLine(string.Format("FOUND! {0} {1} baud\n", acsApi.PortName, acsApi.BaudRate));
                            acsApi.Disconnect();
                            break;
                        }
                        else
                        {
                            acsApi.Disconnect();
                            Console.WriteLine(string.Format("No ACS drive found on port {0} at {1} baud\n", acsApi.PortName, acsApi.BaudRate));
                        }
                    }
                    if (driveFound == false)
                    {
                        Console.WriteLine(string.Format("\nNo ACS drive found at {0} baud", acsApi.BaudRate));
                        // Returning here skips the final wait below.
                        return;
                    }
                }


                // This connects again even after a successful scan, because the scan disconnects
                // from every port it tries. With -reset, the drive is reset once for each port
                // scanned and once more here.
                if (ConnectToACSDrive() == false)
                {
                    Console.WriteLine(string.Format("Unable to connect to ACS drive on port {0} at {1} baud", acsApi.PortName, acsApi.BaudRate));
                }
                else
                {
                    // An exception stops the remaining file lines. The command-line arguments
                    // below are still sent afterwards.
                    try
                    {
                        if (commandFilePath.Length > 0)
                        {
                            string[] fileCommands = File.ReadAllLines(commandFilePath);
                            foreach (string fileItem in fileCommands)
                            {
                                ACSCommand acsCmd = new ACSCommand(fileItem, acsApi.CommLink);
                                ACSCommandResponse acsRespo = acsCmd.Send();

                                // Carriage returns are shown as a literal \r so that each reply
                                // stays on one line.
                                Console.WriteLine("{0} ==> {1}", acsRespo.Command, acsRespo.Response.Replace("\r", "\\r"));
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        Console.WriteLine(string.Format("Exception: {0}", x.Message));
                        // The second argument is in seconds, so this pause lasts up to 1000
                        // seconds unless a key is pressed.
                        WaitForKeyOrTimeout("Press any key...", 1000);
                    }

                    //  send the <command> args
                    for (int i = firstCommandIndex; i < args.Length; i++)
                    {
                        ACSCommand acsCmd = new ACSCommand(args[i], acsApi.CommLink);
                        ACSCommandResponse acsRespo = acsCmd.Send();

                        Console.WriteLine("{0} ==> {1}", acsRespo.Command, acsRespo.Response.Replace("\r", "\\r"));

                    }
                }
                acsApi.Disconnect();
            }

            // This also runs after the usage text is printed, so even a call with no arguments
            // pauses 3 seconds.
            if (waitTimeInSeconds > 0)
            {
                WaitForKeyOrTimeout("Press any key to continue...", waitTimeInSeconds);
            }

        }

        /// <summary>
        /// Matches each argument against the switch patterns in order and stops at the first
        /// argument that matches none. Only -scan and -reset are anchored at the start. The other
        /// patterns need only match at the end of the argument, so any argument ending in, for
        /// example, -wait=5 counts as a switch.
        /// </summary>
        private static int ProcessSwitches(string[] cmdargs, ACSCommAPI acsApi)
        {
            Match matchBaud;
            Match matchPort;
            Match matchPortWithTag;
            Match matchScan;
            Match matchReset;
            Match matchWait;
            Match matchFile;
            int cmdArgsFound = 0;

            foreach (string arg in cmdargs)
            {
                matchBaud = Regex.Match(arg, @"-baud=([0-9\-]+)$", RegexOptions.IgnoreCase);
                if (matchBaud.Success == true)
                {
                    acsApi.BaudRate = int.Parse(matchBaud.Groups[1].Value);
                    cmdArgsFound++;
                    continue;
                }

                matchPort = Regex.Match(arg, @"-port=([0-9\-]+)$", RegexOptions.IgnoreCase);
                if (matchPort.Success == true)
                {
                    // A bare number becomes a COM name, so -port=3 gives COM3. An argument such as
                    // -port=COM3 fails this pattern and is handled by the next one.
                    acsApi.PortName = string.Format("COM{0}", matchPort.Groups[1].Value);
                    cmdArgsFound++;
                    continue;
                }

                matchPortWithTag = Regex.Match(arg, @"-port=COM([0-9\-]+)$", RegexOptions.IgnoreCase);
                if (matchPortWithTag.Success == true)
                {
                    acsApi.PortName = "COM" + matchPortWithTag.Groups[1].Value;
                    cmdArgsFound++;
                    continue;
                }

                matchScan = Regex.Match(arg, @"^-scan$", RegexOptions.IgnoreCase);
                if (matchScan.Success == true)
                {
                    scanDrive = true;
                    cmdArgsFound++;
                    continue;
                }

                matchReset = Regex.Match(arg, @"^-reset$", RegexOptions.IgnoreCase);
                if (matchReset.Success == true)
                {
                    resetDrive = true;
                    cmdArgsFound++;
                    continue;
                }

                matchWait = Regex.Match(arg, @"-wait=([0-9\-]+)$", RegexOptions.IgnoreCase);
                if (matchWait.Success == true)
                {
                    waitTimeInSeconds = int.Parse(matchWait.Groups[1].Value);
                    cmdArgsFound++;
                    continue;
                }

                // Surrounding quotes are optional and are stripped. For -file="cmds.txt", group 1
                // is cmds.txt because the lazy capture leaves the closing quote to the optional
                // match.
                matchFile = Regex.Match(arg, @"-file=""?(.*?)""?$", RegexOptions.IgnoreCase);
                if (matchFile.Success == true)
                {
                    commandFilePath = matchFile.Groups[1].Value;
                    cmdArgsFound++;
                    continue;
                }

                // done processing switches
                break;
            }

            return cmdArgsFound;
        }


        /// <summary>
        /// Returns true only if the link reports DriveConnected and a model query gets a reply
        /// containing "ACS". The caller disconnects in both cases.
        /// </summary>
        private static bool ConnectToACSDrive()
        {
            bool driveConnected = false;
            ACSCommAPI acsApi = ACSCommAPI.Instance;

            if (resetDrive == true)
            {
                ResetACSDrive();
            }

            acsApi.Handshake = Handshake.None;
            acsApi.Connect();

            string baudResponse = acsApi.AutoBaud();
            // The auto-baud reply is printed only when it contains neither "Connected" nor "OK".
            if (!(baudResponse.Contains("Connected") || baudResponse.Contains("OK")))
            {
                Console.WriteLine(baudResponse.Replace("\r", "\\r"));
            }
            if (acsApi.DriveConnected == false)
            {
                Console.WriteLine("Unable to connect to {0} at {1}", acsApi.PortName, acsApi.BaudRate);
                return false;
            }

            // The model query is sent up to three times. The first reply containing "ACS" ends the
            // loop.
            for (int numTries = 0; numTries < 3; numTries++)
            {
                ACSCommand acsCmd = new ACSCommand("?DRVMDL", acsApi.CommLink);
                ACSCommandResponse acsRespo = acsCmd.Send();

                if (acsRespo.Response.Contains("ACS"))
                {
                    driveConnected = true;
                    break;
                }
            }

            return (driveConnected);
        }

        /// <summary>
        /// Opens and closes a separate SerialPort on the same port and baud rate with RequestToSend
        /// handshaking, and writes no data. It is called before acsApi.Connect() in
        /// ConnectToACSDrive.
        /// </summary>
        private static void ResetACSDrive()
        {
            ACSCommAPI acsApi = ACSCommAPI.Instance;
            SerialPort serialPort = new SerialPort();

            serialPort.Handshake = Handshake.RequestToSend;
            serialPort.BaudRate = acsApi.BaudRate;
            serialPort.PortName = acsApi.PortName;
            serialPort.Open();
            serialPort.Close();
            serialPort = null;
        }

        private static void WaitForKeyOrTimeout(string message, int numSeconds = 1000)
        {
            Console.WriteLine(message);
            // The loop runs numSeconds * 10 + 1 times with a 100 ms sleep. For example, 3 seconds
            // gives 31 checks, about 3.1 s. A pressed key is detected but not read, so it stays in
            // the console input buffer.
            for (int i = numSeconds * 10; i >= 0; i--)
            {
                if (Console.KeyAvailable == true)
                {
                    break;
                }
                else
                {
                    Thread.Sleep(100);
                }
            }

        }


    }




}
