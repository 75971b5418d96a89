// Stand-in for a MongoDB server: listener and wire-protocol framing (ZenveRia's test and development stand-in; MongoDB is not served here).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoServer
{
    /// <summary>
    /// An in-memory server speaking enough of MongoDB's wire protocol (OP_QUERY handshake, OP_MSG commands)
    /// for the official driver. Listens on 127.0.0.1; port 0 picks a free port, readable from <see cref="Port"/> after Start.
    /// </summary>
    public sealed class MongoServer : IDisposable
    {
        private const int OpReply = 1;
        private const int OpQuery = 2004;
        private const int OpMsg = 2013;
        private const uint ChecksumPresent = 1;
        private const uint MoreToCome = 2;

        private readonly Commands commands = new Commands();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private TcpListener listener;
        private int lastConnectionId;
        private int lastRequestId;

        public MongoServer(int port = 27017)
        {
            Port = port;
        }

        public int Port { get; private set; }

        public void Start()
        {
            if (listener != null)
            {
                return;
            }
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "MongoServer accept" };
            acceptThread.Start(listener);
        }

        public void Stop()
        {
            TcpListener current = listener;
            listener = null;
            current?.Stop();
            lock (clients)
            {
                foreach (TcpClient client in clients)
                {
                    client.Close();
                }
                clients.Clear();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void AcceptLoop(object state)
        {
            var current = (TcpListener)state;
            while (true)
            {
                TcpClient client;
                try
                {
                    client = current.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                client.NoDelay = true;
                lock (clients)
                {
                    clients.Add(client);
                }
                int connectionId = Interlocked.Increment(ref lastConnectionId);
                var thread = new Thread(() => Serve(client, connectionId)) { IsBackground = true, Name = "MongoServer connection " + connectionId };
                thread.Start();
            }
        }

        private void Serve(TcpClient client, int connectionId)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                var header = new byte[16];
                while (ReadFully(stream, header))
                {
                    int length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(0));
                    int requestId = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                    int opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
                    if (length < 16 || length > 48000000)
                    {
                        return;
                    }
                    var body = new byte[length - 16];
                    if (!ReadFully(stream, body))
                    {
                        return;
                    }
                    byte[] reply;
                    if (opCode == OpMsg)
                    {
                        reply = HandleMsg(requestId, body, connectionId);
                    }
                    else if (opCode == OpQuery)
                    {
                        reply = HandleQuery(requestId, body, connectionId);
                    }
                    else
                    {
                        return; // OP_COMPRESSED and legacy opcodes are not served
                    }
                    if (reply != null)
                    {
                        stream.Write(reply, 0, reply.Length);
                    }
                }
            }
            catch (Exception)
            {
                // the client went away, the server stopped, or the message was malformed: drop the connection
            }
            finally
            {
                lock (clients)
                {
                    clients.Remove(client);
                }
                client.Close();
            }
        }

        private byte[] HandleMsg(int requestId, byte[] body, int connectionId)
        {
            uint flags = BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(0));
            // A checksum at the end of the message is skipped without being verified, while
            // MongoDB checks it and rejects a message whose checksum does not match.
            int end = body.Length - ((flags & ChecksumPresent) != 0 ? 4 : 0);
            int position = 4;
            BsonDocument command = null;
            var sequences = new List<KeyValuePair<string, BsonArray>>();
            while (position < end)
            {
                byte kind = body[position++];
                int size = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(position));
                if (kind == 0)
                {
                    command = ReadDocument(body, position, size);
                }
                else if (kind == 1)
                {
                    int sectionEnd = position + size;
                    int cursor = position + 4;
                    string identifier = ReadCString(body, ref cursor);
                    var documents = new BsonArray();
                    while (cursor < sectionEnd)
                    {
                        int documentSize = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(cursor));
                        documents.Add(ReadDocument(body, cursor, documentSize));
                        cursor += documentSize;
                    }
                    sequences.Add(new KeyValuePair<string, BsonArray>(identifier, documents));
                }
                else
                {
                    throw new IOException("unknown OP_MSG section kind " + kind);
                }
                position += size;
            }
            if (command == null)
            {
                throw new IOException("OP_MSG without a body section");
            }
            foreach (KeyValuePair<string, BsonArray> sequence in sequences)
            {
                command[sequence.Key] = sequence.Value;
            }
            string database = command.GetValue("$db", "admin").AsString;
            BsonDocument response = commands.Execute(database, command, connectionId);
            if ((flags & MoreToCome) != 0)
            {
                return null;
            }
            return Frame(requestId, OpMsg, writer =>
            {
                writer.Write(0u); // flagBits
                writer.Write((byte)0); // section kind 0: body
                writer.Write(response.ToBson());
            });
        }

        private byte[] HandleQuery(int requestId, byte[] body, int connectionId)
        {
            int position = 4; // flags
            string fullCollectionName = ReadCString(body, ref position);
            position += 8; // numberToSkip, numberToReturn
            int size = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(position));
            BsonDocument query = ReadDocument(body, position, size);
            BsonDocument response;
            // Any command on a $cmd namespace is run over OP_QUERY here, while recent MongoDB
            // servers accept OP_QUERY only for the hello and isMaster handshake.
            if (fullCollectionName.EndsWith(".$cmd", StringComparison.Ordinal) && query.ElementCount > 0)
            {
                string database = fullCollectionName.Substring(0, fullCollectionName.IndexOf('.'));
                response = commands.Execute(database, query, connectionId);
            }
            else
            {
                response = new BsonDocument { { "$err", "OP_QUERY is only served for commands" }, { "code", 352 }, { "ok", 0.0 } };
            }
            return Frame(requestId, OpReply, writer =>
            {
                writer.Write(0); // responseFlags
                writer.Write(0L); // cursorID
                writer.Write(0); // startingFrom
                writer.Write(1); // numberReturned
                writer.Write(response.ToBson());
            });
        }

        private byte[] Frame(int responseTo, int opCode, Action<BinaryWriter> writeBody)
        {
            using (var buffer = new MemoryStream())
            using (var writer = new BinaryWriter(buffer))
            {
                writer.Write(0); // messageLength, patched below
                writer.Write(Interlocked.Increment(ref lastRequestId));
                writer.Write(responseTo);
                writer.Write(opCode);
                writeBody(writer);
                writer.Flush();
                byte[] message = buffer.ToArray();
                BinaryPrimitives.WriteInt32LittleEndian(message, message.Length);
                return message;
            }
        }

        private static BsonDocument ReadDocument(byte[] buffer, int offset, int size)
        {
            using (var stream = new MemoryStream(buffer, offset, size, false))
            {
                return BsonSerializer.Deserialize<BsonDocument>(stream);
            }
        }

        private static string ReadCString(byte[] buffer, ref int position)
        {
            int end = Array.IndexOf(buffer, (byte)0, position);
            string value = Encoding.UTF8.GetString(buffer, position, end - position);
            position = end + 1;
            return value;
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    return false;
                }
                read += count;
            }
            return true;
        }
    }
}
