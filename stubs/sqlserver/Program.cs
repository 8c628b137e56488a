// A stand-in for SQL Server, for machines that have none: it answers on 127.0.0.1 only the TDS that
// sqlrunner's SqlConnection and SqlCommand send (PRELOGIN, LOGIN7 and SQL batches) and runs each
// batch on SQLite, replying with SQLite's own rows, affected counts and errors. There is no TLS,
// password check, RPC, parameter or transaction.
// Start: dotnet run --project stubs/sqlserver -- PORT "Data Source=FILE"
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace sqlserver
{
    class Program
    {
        static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1," + args[0]);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                // The client's pool keeps sockets open, so each connection is served on its own task.
                Task.Run(() => Serve(client, args[1]));
            }
        }

        static void Serve(TcpClient client, string connectionString)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var sqlite = new SqliteConnection(connectionString))
            {
                sqlite.Open();
                try
                {
                    while (true)
                    {
                        // A message is read packet by packet until the one whose status has bit 0x01.
                        var message = new MemoryStream();
                        var header = new byte[8];
                        do
                        {
                            stream.ReadExactly(header);
                            var payload = new byte[(header[2] << 8 | header[3]) - 8];
                            stream.ReadExactly(payload);
                            message.Write(payload);
                        } while ((header[1] & 0x01) == 0);

                        var reply = new MemoryStream();
                        var writer = new BinaryWriter(reply);
                        switch (header[0])
                        {
                            case 0x12:
                                // PRELOGIN: VERSION, then ENCRYPTION 0x02 (not supported), so the client starts no TLS.
                                writer.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
                                break;

                            case 0x10:
                                // LOGIN7: any login is taken; LOGINACK names TDS 7.4.
                                var name = Encoding.Unicode.GetBytes("sqlite");
                                writer.Write((byte)0xAD);
                                writer.Write((ushort)(10 + name.Length));
                                writer.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
                                writer.Write(name);
                                writer.Write(new byte[] { 16, 0, 0, 0 });
                                Done(writer, 0, 0, 0);
                                break;

                            case 0x01:
                                // SQL batch: ALL_HEADERS, whose first 4 bytes are its length, then the text.
                                var bytes = message.ToArray();
                                var headersLength = BitConverter.ToInt32(bytes, 0);
                                Batch(writer, sqlite, Encoding.Unicode.GetString(bytes, headersLength, bytes.Length - headersLength));
                                break;

                            default:
                                continue;
                        }
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        static void Batch(BinaryWriter writer, SqliteConnection sqlite, string sql)
        {
            try
            {
                using (var command = new SqliteCommand(sql, sqlite))
                using (var reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0)
                            continue;
                        var rows = new List<object[]>();
                        while (reader.Read())
                            rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray());

                        // SQLite types values, not columns: a column is INTN when all its values are
                        // integers, FLTN when all are numbers, else NVARCHAR.
                        var kinds = Enumerable.Range(0, reader.FieldCount).Select(i => rows.Where(row => row[i] != null).Select(row => row[i] is long ? 0 : row[i] is double ? 1 : 2).DefaultIfEmpty(2).Max()).ToArray();
                        writer.Write((byte)0x81);
                        writer.Write((ushort)kinds.Length);
                        for (int i = 0; i < kinds.Length; i++)
                        {
                            // User type, then flags with the nullable bit.
                            writer.Write(0);
                            writer.Write((ushort)0x0001);
                            writer.Write(kinds[i] == 0 ? new byte[] { 0x26, 8 } : kinds[i] == 1 ? new byte[] { 0x6D, 8 } : new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                            Text(writer, reader.GetName(i));
                        }

                        foreach (var row in rows)
                        {
                            writer.Write((byte)0xD1);
                            for (int i = 0; i < kinds.Length; i++)
                            {
                                if (kinds[i] == 2)
                                {
                                    var text = row[i] == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                                    writer.Write((ushort)(text == null ? 0xFFFF : text.Length));
                                    writer.Write(text ?? new byte[0]);
                                }
                                else
                                {
                                    writer.Write((byte)(row[i] == null ? 0 : 8));
                                    if (row[i] != null && kinds[i] == 0)
                                        writer.Write((long)row[i]);
                                    else if (row[i] != null)
                                        writer.Write(Convert.ToDouble(row[i]));
                                }
                            }
                        }
                        // DONE_MORE and DONE_COUNT, for a SELECT.
                        Done(writer, 0x11, 0xC1, rows.Count);
                    } while (reader.NextResult());
                    Done(writer, reader.RecordsAffected < 0 ? 0 : 0x10, 0, Math.Max(reader.RecordsAffected, 0));
                }
            }
            catch (SqliteException e)
            {
                // ERROR with class 16, then DONE_ERROR; the connection stays usable.
                var message = Encoding.Unicode.GetBytes(e.Message);
                writer.Write((byte)0xAA);
                writer.Write((ushort)(26 + message.Length));
                writer.Write(e.SqliteErrorCode);
                writer.Write(new byte[] { 1, 16 });
                writer.Write((ushort)(message.Length / 2));
                writer.Write(message);
                Text(writer, "sqlite");
                Text(writer, "");
                writer.Write(1);
                Done(writer, 0x02, 0, 0);
            }
        }

        static void Text(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        static void Done(BinaryWriter writer, int status, int command, long count)
        {
            writer.Write((byte)0xFD);
            writer.Write((ushort)status);
            writer.Write((ushort)command);
            writer.Write(count);
        }

        static void Send(NetworkStream stream, byte[] reply)
        {
            // Packets of at most 4,096 bytes, the last one with status 0x01.
            for (int offset = 0, id = 1; offset < reply.Length; offset += 4088, id++)
            {
                var length = Math.Min(4088, reply.Length - offset);
                stream.Write(new byte[] { 0x04, (byte)(offset + length == reply.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id, 0 });
                stream.Write(reply, offset, length);
            }
        }
    }
}
