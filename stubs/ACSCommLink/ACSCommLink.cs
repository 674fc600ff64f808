// Replaces the drive maker's ACSCommLink library: only the members that ACSSend calls, over a
// System.IO.Ports serial line. A command goes out as its text and "\r"; a reply ends in "\r".
using System;
using System.IO.Ports;
using System.Text;

namespace ACSCommLink
{
    public class ACSCommAPI
    {
        private string connectError = "";

        public static ACSCommAPI Instance { get; } = new ACSCommAPI();

        // The SerialPort defaults are the API's: COM1 at 9600 baud.
        public SerialPort CommLink { get; } = new SerialPort { ReadTimeout = 1000 };

        public string PortName { get => CommLink.PortName; set => CommLink.PortName = value; }

        public int BaudRate { get => CommLink.BaudRate; set => CommLink.BaudRate = value; }

        public Handshake Handshake { get => CommLink.Handshake; set => CommLink.Handshake = value; }

        public bool DriveConnected { get; private set; }

        // A port that can't be opened is not an error here: the reason is kept for AutoBaud.
        public void Connect()
        {
            try
            {
                CommLink.Open();
                connectError = "";
            }
            catch (Exception x)
            {
                connectError = x.Message;
            }
        }

        public void Disconnect()
        {
            if (CommLink.IsOpen)
            {
                CommLink.Close();
            }
            DriveConnected = false;
        }

        // A bare "\r" lets the drive lock onto the baud rate; it answers "OK".
        public string AutoBaud()
        {
            if (!CommLink.IsOpen)
            {
                return connectError;
            }
            string reply = new ACSCommand("", CommLink).Send().Response;
            DriveConnected = reply.Contains("OK");
            return reply.Length > 0 ? reply : string.Format("No reply on port {0} at {1} baud", PortName, BaudRate);
        }
    }

    public class ACSCommand
    {
        private readonly string command;
        private readonly SerialPort commLink;

        public ACSCommand(string command, SerialPort commLink)
        {
            this.command = command;
            this.commLink = commLink;
        }

        // Returns the reply up to and including its "\r", or as far as it came before the timeout.
        public ACSCommandResponse Send()
        {
            commLink.Write(command + "\r");
            StringBuilder reply = new StringBuilder();
            try
            {
                char c;
                do
                {
                    c = (char)commLink.ReadChar();
                    reply.Append(c);
                } while (c != '\r');
            }
            catch (TimeoutException)
            {
            }
            return new ACSCommandResponse(command, reply.ToString());
        }
    }

    public class ACSCommandResponse
    {
        public ACSCommandResponse(string command, string response)
        {
            Command = command;
            Response = response;
        }

        public string Command { get; }

        public string Response { get; }
    }
}
