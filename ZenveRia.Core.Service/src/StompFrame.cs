using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ZenveRia.Core.Service.Enums;

namespace ZenveRia.Core.Service;

/// <summary>
/// A STOMP 1.2 text frame: a command line, "name:value" header lines, a blank line, the body and a NUL.
/// </summary>
public class StompFrame
{
    /// <summary>
    /// Enumeration order of this dictionary is the order ToString writes the header lines in.
    /// </summary>
    private readonly Dictionary<string, string> headers;

    public StompFrame(Command command, Dictionary<string, string> headers, string body)
    {
        Command = command;
        // A null argument gives an empty dictionary, so Read can add headers and ToString can
        // enumerate them without null checks.
        this.headers = headers ?? new Dictionary<string, string>();
        Body = body;
    }

    public Command Command { get; set; }

    public string Body { get; set; }

    public string GetHeaderValue(string name)
    {
        return headers.TryGetValue(name, out string value) ? value : null;
    }

    public void SetHeaderValue(string name, string value)
    {
        headers[name] = value;
    }

    public void SetAuthentication(string customerId, string chamber)
    {
        // Connect splits this value on '/'. It takes the first part as the customer id and the
        // second as the serial number, so neither part may contain '/'.
        SetHeaderValue("login", customerId + "/" + chamber);
    }

    public void Write(StompStream stream)
    {
        stream.Write(ToString());
    }

    /// <summary>
    /// The next frame, or null at the end of the stream. Lines may end in \r\n.
    /// </summary>
    public static StompFrame Read(StompStream stream)
    {
        string text = stream.ReadFrame();
        if (text == null)
        {
            return null;
        }

        // Heart-beats (EOLs) may come before a frame
        var reader = new StringReader(text.TrimStart('\r', '\n'));
        // Enum.Parse is case-sensitive and throws on an unknown command. The exception ends the
        // session through the catch in StompServicer.Run.
        var frame = new StompFrame(Enum.Parse<Command>(reader.ReadLine()), null, null);
        string line;
        // The first empty line is the separator between headers and body, so header parsing stops
        // there.
        while (!string.IsNullOrEmpty(line = reader.ReadLine()))
        {
            // Only the first colon splits a line, so "a:b:c" gives name "a" and value "b:c". No
            // STOMP escapes are decoded.
            int colon = line.IndexOf(':');
            // Of a repeated header, the first counts
            frame.headers.TryAdd(line.Substring(0, colon), line.Substring(colon + 1));
        }
        // ReadFrame has already removed the terminating NUL, so the body is everything after the
        // blank line.
        frame.Body = reader.ReadToEnd();
        return frame;
    }

    /// <summary>
    /// The frame as it goes on the wire.
    /// </summary>
    public override string ToString()
    {
        var text = new StringBuilder(Command.ToString()).Append('\n');
        foreach (var header in headers)
        {
            text.Append(header.Key).Append(':').Append(header.Value).Append('\n');
        }
        // No content-length header is written, so the body must not contain a NUL. The reader ends
        // the frame at the first one.
        return text.Append('\n').Append(Body).Append('\0').ToString();
    }
}
