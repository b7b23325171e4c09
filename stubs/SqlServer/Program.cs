// Stand-in for SQL Server: a small TDS server on 127.0.0.1 that hands all real work to MariaDB. Each login opens
// a MariaDB connection with the login's user name, password and database, so MariaDB checks them; each SQL batch
// runs unchanged on that connection and its result goes back as rows of text. It speaks only what the report's
// client asks for: PRELOGIN (no encryption), LOGIN7 with SQL authentication, and SQL batches.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MySqlConnector;

namespace SqlServer
{
    public static class Program
    {
        private const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
        private const string ServerName = "SqlServer stand-in";

        // SQL collation sent at login and with each column: LCID 0x0409, case-insensitive, sort id 0x34.
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}", args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            MySqlConnection connection = null;
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    byte type;
                    byte[] message;
                    while ((message = Receive(stream, out type)) != null)
                    {
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter writer = new BinaryWriter(reply);
                        // The client's PRELOGIN options are not read and the answer is always the
                        // same, so encryption is never agreed, whereas SQL Server negotiates TLS
                        // when the client asks for it.
                        if (type == PreLogin)
                        {
                            // VERSION 15.0.0.0 at offset 11, ENCRYPTION "not supported" at offset 17.
                            writer.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 });
                        }
                        else if (type == Login7)
                        {
                            connection = Login(message, writer);
                        }
                        else if (type == SqlBatch && connection != null)
                        {
                            Batch(connection, message, writer);
                        }
                        else
                        {
                            // Other message types, such as RPC requests or attention signals, get
                            // no reply here, while SQL Server answers them.
                            continue;
                        }
                        Send(stream, reply.ToArray());
                        if (type == Login7 && connection == null)
                        {
                            break;
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                connection?.Dispose();
            }
        }

        /// <summary>
        /// Opens the MariaDB connection for a LOGIN7 message and writes the login reply; null when MariaDB refuses it.
        /// </summary>
        private static MySqlConnection Login(byte[] login, BinaryWriter reply)
        {
            string user = LoginString(login, 40, false);
            string password = LoginString(login, 44, true);
            string database = LoginString(login, 68, false);
            MySqlConnection connection = new MySqlConnection(new MySqlConnectionStringBuilder
            {
                Server = "localhost",
                UserID = user,
                Password = password,
                Database = database
            }.ConnectionString);
            try
            {
                connection.Open();
            }
            catch (MySqlException ex)
            {
                connection.Dispose();
                Error(reply, 18456, 14, String.Format("Login failed for user '{0}'. {1}", user, ex.Message));
                Done(reply, DoneError, 0);
                return null;
            }

            // Only the database and collation changes are reported at login; SQL Server also
            // reports the language and confirms the packet size.
            Token(reply, 0xE3, env => { env.Write((byte)1); BVarChar(env, database); BVarChar(env, ""); });
            Token(reply, 0xE3, env => { env.Write((byte)7); env.Write((byte)Collation.Length); env.Write(Collation); env.Write((byte)0); });
            Token(reply, 0xAD, ack =>
            {
                ack.Write((byte)1);
                ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                BVarChar(ack, ServerName);
                ack.Write(new byte[] { 15, 0, 0, 0 });
            });
            Done(reply, 0, 0);
            return connection;
        }

        // A LOGIN7 string from its offset/length pair at position at; the password is unscrambled.
        private static string LoginString(byte[] login, int at, bool password)
        {
            byte[] text = new byte[2 * BitConverter.ToUInt16(login, at + 2)];
            Array.Copy(login, BitConverter.ToUInt16(login, at), text, 0, text.Length);
            for (int i = 0; password && i < text.Length; ++i)
            {
                int scrambled = text[i] ^ 0xA5;
                text[i] = (byte)((scrambled << 4) | (scrambled >> 4));
            }
            return Encoding.Unicode.GetString(text);
        }

        /// <summary>
        /// Runs a SQL batch on MariaDB and writes each result as NVARCHAR columns and rows, or MariaDB's error.
        /// </summary>
        private static void Batch(MySqlConnection connection, byte[] batch, BinaryWriter reply)
        {
            int headers = BitConverter.ToInt32(batch, 0);
            string sql = Encoding.Unicode.GetString(batch, headers, batch.Length - headers);
            try
            {
                using (MySqlCommand command = new MySqlCommand(sql, connection))
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    bool more;
                    do
                    {
                        long rows = Math.Max(0, reader.RecordsAffected);
                        if (reader.FieldCount > 0)
                        {
                            rows = 0;
                            // Each column is described as NVARCHAR(4000) and each value is sent as
                            // its invariant-culture text, whatever its MariaDB type; SQL Server
                            // would describe and send each column in its own type.
                            reply.Write((byte)0x81);
                            reply.Write((ushort)reader.FieldCount);
                            for (int i = 0; i < reader.FieldCount; ++i)
                            {
                                reply.Write(0u);
                                reply.Write((ushort)1);
                                reply.Write((byte)0xE7);
                                reply.Write((ushort)8000);
                                reply.Write(Collation);
                                BVarChar(reply, reader.GetName(i));
                            }
                            while (reader.Read())
                            {
                                ++rows;
                                reply.Write((byte)0xD1);
                                for (int i = 0; i < reader.FieldCount; ++i)
                                {
                                    if (reader.IsDBNull(i))
                                    {
                                        reply.Write((ushort)0xFFFF);
                                        continue;
                                    }
                                    byte[] value = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                                    reply.Write((ushort)value.Length);
                                    reply.Write(value);
                                }
                            }
                        }
                        more = reader.NextResult();
                        Done(reply, (ushort)(DoneCount | (more ? DoneMore : 0)), rows);
                    }
                    while (more);
                }
            }
            catch (MySqlException ex)
            {
                // MariaDB's error number and message go to the client unchanged with severity 16,
                // so they differ from the numbers and texts SQL Server would give for the same
                // fault.
                Error(reply, ex.Number, 16, ex.Message);
                Done(reply, DoneError, 0);
            }
        }

        private static void Error(BinaryWriter reply, int number, byte severity, string message)
        {
            Token(reply, 0xAA, error =>
            {
                error.Write(number);
                error.Write((byte)1);
                error.Write(severity);
                error.Write((ushort)message.Length);
                error.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(error, ServerName);
                BVarChar(error, "");
                error.Write(1);
            });
        }

        private static void Done(BinaryWriter reply, ushort status, long rows)
        {
            reply.Write((byte)0xFD);
            reply.Write(status);
            reply.Write((ushort)0xC1);
            reply.Write(rows);
        }

        // A token whose body is preceded by its length in bytes.
        private static void Token(BinaryWriter reply, byte token, Action<BinaryWriter> write)
        {
            MemoryStream body = new MemoryStream();
            write(new BinaryWriter(body));
            reply.Write(token);
            reply.Write((ushort)body.Length);
            reply.Write(body.ToArray());
        }

        private static void BVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        // One message from the client, joined from its packets; null when the client has gone.
        private static byte[] Receive(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!Fill(stream, header))
                {
                    return null;
                }
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!Fill(stream, body))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool Fill(Stream stream, byte[] buffer)
        {
            for (int at = 0, read; at < buffer.Length; at += read)
            {
                if ((read = stream.Read(buffer, at, buffer.Length - at)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        // A reply as tabular-result packets of at most 4096 bytes, the last marked end of message.
        private static void Send(Stream stream, byte[] reply)
        {
            const int Body = 4096 - 8;
            byte packet = 1;
            for (int at = 0; ; at += Body, ++packet)
            {
                int size = Math.Min(Body, reply.Length - at);
                bool last = at + size == reply.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packet, 0 }, 0, 8);
                stream.Write(reply, at, size);
                if (last)
                {
                    return;
                }
            }
        }
    }
}
