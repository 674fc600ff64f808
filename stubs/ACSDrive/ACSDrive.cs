// Stands in for an ACS drive, which is a device and not rebuilt here. It reads commands that end
// in "\r" from standard input and writes one reply ending in "\r" for each to standard output:
// "" -> OK, "?NAME" -> the value set for NAME or ERR, "NAME=VALUE" -> keeps it and OK, else ERR.
// socat gives it a serial line (see README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

Dictionary<string, string> values = new Dictionary<string, string> { ["DRVMDL"] = "ACS stand-in drive" };
Stream input = Console.OpenStandardInput();
Stream output = Console.OpenStandardOutput();
StringBuilder command = new StringBuilder();
int b;
while ((b = input.ReadByte()) >= 0)
{
    if (b != '\r')
    {
        command.Append((char)b);
        continue;
    }
    string text = command.ToString();
    command.Clear();
    int equals = text.IndexOf('=');
    string reply = "ERR";
    if (text.Length == 0)
    {
        reply = "OK";
    }
    else if (text.StartsWith("?"))
    {
        reply = values.TryGetValue(text.Substring(1), out string value) ? value : "ERR";
    }
    else if (equals > 0)
    {
        values[text.Substring(0, equals)] = text.Substring(equals + 1);
        reply = "OK";
    }
    output.Write(Encoding.ASCII.GetBytes(reply + "\r"));
    output.Flush();
}
