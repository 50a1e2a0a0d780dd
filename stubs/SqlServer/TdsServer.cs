/* Stand-in for SQL Server: a TDS 7.4 server on 127.0.0.1, without encryption, that accepts any
   login and answers SQL batches and sp_executesql calls through Statements. */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    public class TdsServer
    {
        private const int PacketSize = 4096;
        private readonly TcpListener _listener;
        private readonly Schema _schema;

        /// <summary>
        /// Listens on the given loopback port; port 0 takes a free one.
        /// </summary>
        public TdsServer(Schema schema, int port)
        {
            _schema = schema;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get; private set; }

        private void Accept()
        {
            while (true)
            {
                var client = _listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            var database = "master";
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    byte[] message;
                    int type;
                    while ((type = ReadMessage(stream, out message)) >= 0)
                    {
                        if (type == 0x12) Send(stream, PreLoginReply());
                        else if (type == 0x10) Send(stream, LoginReply(message, ref database));
                        else if (type == 0x01 || type == 0x03) Send(stream, Answer(type, message, database));
                        else if (type == 0x06) Send(stream, Done(0x20, 0));
                        else return;
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Reads the packets of one message; -1 when the client has closed the connection.
        /// </summary>
        private static int ReadMessage(Stream stream, out byte[] message)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            message = null;
            do
            {
                if (!ReadFully(stream, header)) return -1;
                var data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, data)) return -1;
                body.Write(data, 0, data.Length);
            } while ((header[1] & 0x01) == 0);
            message = body.ToArray();
            return header[0];
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (var read = 0; read < buffer.Length;)
            {
                var count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0) return false;
                read += count;
            }
            return true;
        }

        /// <summary>
        /// Sends a reply message (type 0x04), split into packets of the negotiated size.
        /// </summary>
        private static void Send(Stream stream, MemoryStream reply)
        {
            var payload = reply.ToArray();
            byte packetId = 1;
            var offset = 0;
            do
            {
                var length = Math.Min(PacketSize - 8, payload.Length - offset);
                var last = offset + length == payload.Length;
                var packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < payload.Length);
        }

        private static MemoryStream PreLoginReply()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID (empty) and MARS (off).
            var reply = new MemoryStream();
            var options = new[] { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            var offset = options.Length * 5 + 1;
            for (var token = 0; token < options.Length; token++)
            {
                reply.Write(new[] { (byte)token, (byte)(offset >> 8), (byte)offset, (byte)0, (byte)options[token].Length }, 0, 5);
                offset += options[token].Length;
            }
            reply.WriteByte(0xFF);
            foreach (var option in options) reply.Write(option, 0, option.Length);
            return reply;
        }

        /// <summary>
        /// Accepts any login, and takes the database that it names.
        /// </summary>
        private static MemoryStream LoginReply(byte[] login, ref string database)
        {
            var length = BitConverter.ToUInt16(login, 70);
            // Any database name is taken without checking that it exists, where SQL Server refuses
            // the login for an unknown database; the change is always reported as coming from
            // master.
            if (length > 0) database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), length * 2);

            var reply = new MemoryStream();
            var ack = new MemoryStream();
            ack.WriteByte(1);
            ack.Write(new byte[] { 0x74, 0, 0, 0x04 }, 0, 4);
            WriteBVarChar(ack, "SQL Server stand-in");
            ack.Write(new byte[] { 15, 0, 0x07, 0xD0 }, 0, 4);
            WriteToken(reply, 0xAD, ack);
            WriteEnvChange(reply, 1, database, "master");
            // The packet size is always 4096, reported as both the new and the old value, whatever
            // size the client asked for in its login, where SQL Server takes the requested size.
            WriteEnvChange(reply, 4, PacketSize.ToString(), PacketSize.ToString());
            var collation = new MemoryStream();
            collation.Write(new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }, 0, 8);
            WriteToken(reply, 0xE3, collation);
            Done(reply, 0, 0);
            return reply;
        }

        /// <summary>
        /// Runs a SQL batch, or an sp_executesql call with its statement, declarations and values.
        /// </summary>
        private MemoryStream Answer(int type, byte[] message, string database)
        {
            var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            reader.BaseStream.Position = reader.ReadUInt32();
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string sql;
            try
            {
                if (type == 0x01)
                {
                    sql = Encoding.Unicode.GetString(message, (int)reader.BaseStream.Position, message.Length - (int)reader.BaseStream.Position);
                }
                else
                {
                    if (reader.ReadUInt16() != 0xFFFF || reader.ReadUInt16() != 10)
                        throw new StatementException("The SQL Server stand-in answers sp_executesql calls only.");
                    reader.ReadUInt16();
                    var values = new List<KeyValuePair<string, string>>();
                    while (reader.BaseStream.Position < message.Length)
                        values.Add(ReadParameter(reader));
                    if (values.Count < 1) throw new StatementException("sp_executesql expects a statement.");
                    sql = values[0].Value;
                    // The declaration string in the second parameter is not read, so values are
                    // taken by name whether or not they are declared there, where SQL Server
                    // rejects a parameter that is not declared.
                    for (var i = 2; i < values.Count; i++) parameters[values[i].Key] = values[i].Value;
                }
                var result = Statements.Execute(_schema, database, sql, parameters);
                var reply = new MemoryStream();
                WriteResult(reply, result);
                Done(reply, 0x10, result.Rows.Count);
                return reply;
            }
            catch (StatementException e)
            {
                var reply = new MemoryStream();
                var error = new MemoryStream();
                var writer = new BinaryWriter(error, Encoding.Unicode);
                // Every failure is reported as error 50000 with state 1 and severity 16, whatever
                // SQL Server's own number for that message would be.
                writer.Write(50000);
                writer.Write((byte)1);
                writer.Write((byte)16);
                writer.Write((ushort)e.Message.Length);
                writer.Write(Encoding.Unicode.GetBytes(e.Message));
                WriteBVarChar(error, "SQL Server stand-in");
                WriteBVarChar(error, "");
                writer.Write(1);
                WriteToken(reply, 0xAA, error);
                Done(reply, 0x02, 0);
                return reply;
            }
        }

        /// <summary>
        /// An RPC parameter: name, status, NVARCHAR type info and value (PLP when of max length).
        /// </summary>
        private static KeyValuePair<string, string> ReadParameter(BinaryReader reader)
        {
            var name = new string(reader.ReadChars(reader.ReadByte()));
            reader.ReadByte();
            if (reader.ReadByte() != 0xE7) throw new StatementException("The SQL Server stand-in takes nvarchar parameters only.");
            var maximumLength = reader.ReadUInt16();
            reader.ReadBytes(5);
            if (maximumLength != 0xFFFF)
            {
                var length = reader.ReadUInt16();
                return new KeyValuePair<string, string>(name, length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length)));
            }
            if (reader.ReadUInt64() == ulong.MaxValue) return new KeyValuePair<string, string>(name, null);
            var value = new MemoryStream();
            for (var chunk = reader.ReadUInt32(); chunk > 0; chunk = reader.ReadUInt32())
                value.Write(reader.ReadBytes((int)chunk), 0, (int)chunk);
            return new KeyValuePair<string, string>(name, Encoding.Unicode.GetString(value.ToArray()));
        }

        /// <summary>
        /// COLMETADATA and a ROW per row: nullable nvarchar(4000) or int columns.
        /// </summary>
        private static void WriteResult(MemoryStream reply, ResultSet result)
        {
            var writer = new BinaryWriter(reply, Encoding.Unicode);
            writer.Write((byte)0x81);
            writer.Write((ushort)result.Names.Length);
            for (var i = 0; i < result.Names.Length; i++)
            {
                writer.Write(0);
                writer.Write((ushort)0x0001);
                // Each text column is described as nullable nvarchar(4000) and each number as
                // nullable int, not with the types SQL Server gives its INFORMATION_SCHEMA
                // columns, such as nvarchar(128) for names.
                if (result.IsInt[i]) writer.Write(new byte[] { 0x26, 4 });
                else writer.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                WriteBVarChar(reply, result.Names[i]);
            }
            foreach (var row in result.Rows)
            {
                writer.Write((byte)0xD1);
                for (var i = 0; i < row.Length; i++)
                {
                    if (result.IsInt[i])
                    {
                        writer.Write((byte)(row[i] == null ? 0 : 4));
                        if (row[i] != null) writer.Write((int)row[i]);
                    }
                    else if (row[i] == null) writer.Write((ushort)0xFFFF);
                    else
                    {
                        var text = Encoding.Unicode.GetBytes((string)row[i]);
                        writer.Write((ushort)text.Length);
                        writer.Write(text);
                    }
                }
            }
        }

        private static MemoryStream Done(int status, long rowCount)
        {
            var reply = new MemoryStream();
            Done(reply, status, rowCount);
            return reply;
        }

        private static void Done(MemoryStream reply, int status, long rowCount)
        {
            var writer = new BinaryWriter(reply);
            writer.Write((byte)0xFD);
            writer.Write((ushort)status);
            writer.Write((ushort)0);
            writer.Write(rowCount);
        }

        private static void WriteEnvChange(MemoryStream reply, byte type, string newValue, string oldValue)
        {
            var change = new MemoryStream();
            change.WriteByte(type);
            WriteBVarChar(change, newValue);
            WriteBVarChar(change, oldValue);
            WriteToken(reply, 0xE3, change);
        }

        /// <summary>A token with a u16 length before its data.</summary>
        private static void WriteToken(MemoryStream reply, byte token, MemoryStream data)
        {
            reply.WriteByte(token);
            reply.WriteByte((byte)data.Length);
            reply.WriteByte((byte)(data.Length >> 8));
            data.WriteTo(reply);
        }

        private static void WriteBVarChar(MemoryStream stream, string text)
        {
            stream.WriteByte((byte)text.Length);
            var bytes = Encoding.Unicode.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
