/*
 * Serves one STOMP session per instance. Run reads frames one at a time and passes each to Serve
 * until a frame ends the session or the stream closes. A successful CONNECT finds or creates the
 * chamber and keeps it in a field that later SEND frames need. SEND frames then store a
 * configuration or a data line through DataStore and are answered with an optional RECEIPT. Any
 * error frame also ends the session.
 */
using System;
using System.IO;
using NLog;
using ZenveRia.Core.Data;
using ZenveRia.Core.Service.Enums;

namespace ZenveRia.Core.Service;

/// <summary>
/// Serves one chamber's STOMP session: CONNECT (or STOMP) with "login:customerId/serial", then SEND frames
/// to /config (the seven configuration lines) and /data (one CSV data line), then DISCONNECT.
/// </summary>
public sealed class StompServicer : IDisposable
{
    private readonly Logger log = LogManager.GetCurrentClassLogger();
    private readonly DataStore dataStore;
    private readonly int expirationDays;
    /// <summary>
    /// Null until a CONNECT succeeds; SEND is refused while it is null.
    /// </summary>
    private Chamber chamber;

    public StompServicer(string connectionString, int expirationDays)
    {
        // The data store waits up to 30 seconds to connect or find a server.
        dataStore = new DataStore(connectionString, 30);
        this.expirationDays = expirationDays;
    }

    /// <summary>
    /// Serves the session until DISCONNECT, an ERROR, the end of the stream or its read time-out.
    /// </summary>
    public void Run(Stream stream)
    {
        var stompStream = new StompStream(stream);
        try
        {
            StompFrame frame;
            // Stops when the stream ends, which makes Read return null, or when Serve returns
            // false. The loop body is empty because all the work happens in its condition.
            while ((frame = StompFrame.Read(stompStream)) != null && Serve(stompStream, frame))
            {
            }
        }
        catch (IOException e)
        {
            log.Info("StompServicer: Session ended: {0}", e.Message);
        }
        catch (Exception e)
        {
            // Any other exception ends the session without an ERROR frame. Examples are a
            // malformed data line failing in AddChamberData, or a /config body with fewer than
            // seven lines.
            log.Error(e, "StompServicer: Session failed");
        }
        log.Info("StompServicer: Session closed");
    }

    // Answers one frame; false ends the session
    private bool Serve(StompStream stream, StompFrame frame)
    {
        switch (frame.Command)
        {
            case Command.CONNECT:
            case Command.STOMP:
                return Connect(stream, frame);

            case Command.SEND:
                string destination = frame.GetHeaderValue("destination");
                if (chamber == null)
                {
                    return Error(stream, "Not connected");
                }
                if (destination == "/config")
                {
                    // Carriage returns are dropped so lines ending in \r\n split the same way.
                    // Lines after the seventh are ignored.
                    string[] lines = frame.Body.Replace("\r", string.Empty).Split('\n');
                    dataStore.AddChamberConfiguration(chamber, lines[0], lines[1], lines[2], lines[3], lines[4], lines[5], lines[6]);
                }
                else if (destination == "/data")
                {
                    dataStore.AddChamberData(chamber, frame.Body.Trim());
                }
                else
                {
                    return Error(stream, "Unknown destination: " + destination);
                }
                // The receipt goes out only after the store has succeeded.
                Receipt(stream, frame);
                return true;

            case Command.DISCONNECT:
                Receipt(stream, frame);
                return false;

            default:
                return Error(stream, "Unexpected frame: " + frame.Command);
        }
    }

    private bool Connect(StompStream stream, StompFrame frame)
    {
        // "ABC123/SN1" gives customer "ABC123" and serial "SN1". A missing header gives an empty
        // customer id, which fails the lookup. Parts after a second slash are ignored.
        string[] login = (frame.GetHeaderValue("login") ?? string.Empty).Split('/');
        string customerId = login[0];
        string serialNumber = login.Length > 1 ? login[1] : string.Empty;

        if (dataStore.GetCustomer(customerId) == null)
        {
            return Error(stream, "Unknown customer: " + customerId);
        }

        // An unknown serial registers a new chamber for that customer.
        chamber = dataStore.GetChamberBySerialNumber(customerId, serialNumber) ?? dataStore.AddChamber(customerId, serialNumber);
        // A chamber is expired when ExpirationDate plus expirationDays lies in the past.
        if (chamber.ExpirationDate.AddDays(expirationDays) < DateTime.UtcNow)
        {
            chamber = null;
            return Error(stream, "Chamber expired: " + serialNumber);
        }

        log.Info("StompServicer: Chamber {0} of customer {1} connected", serialNumber, customerId);
        var connected = new StompFrame(Command.CONNECTED, null, string.Empty);
        connected.SetHeaderValue("version", "1.2");
        // The session id is a new Guid written as 32 hex digits without hyphens.
        connected.SetHeaderValue("session", Guid.NewGuid().ToString("N"));
        connected.Write(stream);
        return true;
    }

    private static void Receipt(StompStream stream, StompFrame frame)
    {
        string receipt = frame.GetHeaderValue("receipt");
        if (receipt != null)
        {
            var answer = new StompFrame(Command.RECEIPT, null, string.Empty);
            answer.SetHeaderValue("receipt-id", receipt);
            answer.Write(stream);
        }
    }

    /// <summary>
    /// The message goes in both the header and the body. The result is always false, so callers
    /// return it to end the session.
    /// </summary>
    private bool Error(StompStream stream, string message)
    {
        log.Warn("StompServicer: ERROR {0}", message);
        var error = new StompFrame(Command.ERROR, null, message);
        error.SetHeaderValue("message", message);
        error.Write(stream);
        return false;
    }

    public void Dispose()
    {
        // The DataStore holds no connection of its own: the driver pools them
        chamber = null;
    }
}
