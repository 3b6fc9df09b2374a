// Part of the SQL Server stand-in: the TDS listener and one session a client connection.
// No encryption, any login; the Initial Catalog picks the SQLite file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// One thread accepts connections, and each connection gets its own thread and the SqlRunner
    /// its login makes. A connection's messages are answered one at a time, so a request runs to
    /// its end before the next packet is read.
    /// </summary>
    public class TdsServer : IDisposable
    {
        const int PacketSize = 4096;
        readonly int mPort;
        readonly string mFolder;
        TcpListener mListener;

        public TdsServer(int port, string folder)
        {
            mPort = port;
            mFolder = folder;
            Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// Makes the catalog anew and runs the T-SQL script into it (ScriptDom parts its GO batches).
        /// </summary>
        public void CreateCatalog(string catalog, string script)
        {
            string file = SqlRunner.FileOf(mFolder, catalog);
            foreach (string part in new[] { "", "-wal", "-shm" })
            {
                File.Delete(file + part);
            }
            using (SqlRunner runner = new SqlRunner(mFolder, catalog))
            {
                runner.Run(script, new Dictionary<string, SqlRunner.Variable>(), new TokenWriter(), false);
            }
        }

        public void Start()
        {
            mListener = new TcpListener(IPAddress.Loopback, mPort);
            mListener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = mListener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // the listener was stopped
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            mListener?.Stop();
        }

        void Serve(TcpClient client)
        {
            SqlRunner runner = null;
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    while (true)
                    {
                        byte type;
                        bool reset;
                        byte[] message = ReadMessage(stream, out type, out reset);
                        if (message == null)
                        {
                            break;
                        }
                        if (reset)
                        {
                            // A reset only rolls back an open transaction, while SQL Server also
                            // drops the session's temporary tables and restores its SET options.
                            runner?.Rollback();
                        }
                        TokenWriter response = new TokenWriter();
                        try
                        {
                            runner = Handle(type, message, runner, response);
                        }
                        catch (Exception ex) when (!(ex is IOException))
                        {
                            response = new TokenWriter();
                            response.Error(ex.Message);
                            response.Done(0xFD, 0x02, 0);
                        }
                        WriteMessage(stream, response.ToArray());
                    }
                }
            }
            catch (IOException)
            {
                // the client went away
            }
            finally
            {
                runner?.Dispose();
            }
        }

        /// <summary>
        /// Answers one message; gives the session's runner, which a login makes.
        /// </summary>
        SqlRunner Handle(byte type, byte[] message, SqlRunner runner, TokenWriter response)
        {
            switch (type)
            {
                case 0x12:
                    PreLogin(response);
                    break;
                case 0x10:
                    return Login(message, response);
                case 0x01:
                    runner.Run(Encoding.Unicode.GetString(message, HeadersLength(message), message.Length - HeadersLength(message)),
                        new Dictionary<string, SqlRunner.Variable>(), response, false);
                    break;
                case 0x03:
                    Rpc(message, runner, response);
                    break;
                case 0x0E:
                    Transaction(message, runner, response);
                    break;
                case 0x06:
                    // Attention gets its DONE at once but stops nothing, because the request
                    // before it has already run to completion.
                    response.Done(0xFD, 0x20, 0);
                    break;
                default:
                    throw new NotSupportedException("The stand-in does not serve TDS message type " + type);
            }
            return runner;
        }

        static byte[] ReadMessage(Stream stream, out byte type, out bool reset)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            reset = false;
            bool first = true;
            while (true)
            {
                if (!ReadExactly(stream, header, 8))
                {
                    return null;
                }
                if (first)
                {
                    type = header[0];
                    reset = (header[1] & 0x08) != 0;
                    first = false;
                }
                int length = (header[2] << 8) | header[3];
                byte[] body = new byte[length - 8];
                if (!ReadExactly(stream, body, body.Length))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            int done = 0;
            while (done < count)
            {
                int read = stream.Read(buffer, done, count - done);
                if (read == 0)
                {
                    return false;
                }
                done += read;
            }
            return true;
        }

        static void WriteMessage(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                // Bytes 4 and 5 stay zero, where SQL Server puts the session's process id.
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < data.Length);
            stream.Flush();
        }

        static int HeadersLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        /// <summary>
        /// Answers VERSION, ENCRYPTION (not supported), INSTOPT and MARS (off).
        /// </summary>
        static void PreLogin(TokenWriter response)
        {
            byte[][] options = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[0], new byte[] { 0x00 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                response.Byte((byte)i);
                response.UShortBigEndian(offset);
                response.UShortBigEndian(options[i].Length);
                offset += options[i].Length;
            }
            response.Byte(0xFF);
            foreach (byte[] option in options)
            {
                response.Bytes(option);
            }
        }

        SqlRunner Login(byte[] login, TokenWriter response)
        {
            int offset = BitConverter.ToUInt16(login, 68);
            int length = BitConverter.ToUInt16(login, 70);
            string catalog = length == 0 ? "master" : Encoding.Unicode.GetString(login, offset, length * 2);
            // A catalog with no file is created empty here, while SQL Server fails the login for a
            // database it does not have.
            SqlRunner runner = new SqlRunner(mFolder, catalog);
            response.EnvChange(1, TokenWriter.BVarChar(catalog), TokenWriter.BVarChar("master"));
            response.EnvChange(7, TokenWriter.BVarByte(TokenWriter.Collation), TokenWriter.BVarByte(new byte[0]));
            // The packet size is fixed at 4096 in both values, whatever size the client asked for
            // in its login.
            response.EnvChange(4, TokenWriter.BVarChar(PacketSize.ToString()), TokenWriter.BVarChar(PacketSize.ToString()));
            response.LoginAck("SQL Server stand-in");
            response.Done(0xFD, 0, 0);
            return runner;
        }

        /// <summary>
        /// sp_executesql: @stmt, @params (the declarations), then the parameters. Output parameters
        /// come back as return values, under the name the client sent.
        /// </summary>
        static void Rpc(byte[] message, SqlRunner runner, TokenWriter response)
        {
            TdsReader reader = new TdsReader(message, HeadersLength(message));
            int nameLength = reader.UShort();
            string procedure = nameLength == 0xFFFF ? (reader.UShort() == 10 ? "sp_executesql" : "?") : reader.Chars(nameLength);
            reader.UShort();
            Dictionary<string, SqlRunner.Variable> variables = new Dictionary<string, SqlRunner.Variable>(StringComparer.OrdinalIgnoreCase);
            List<SqlRunner.Variable> parameters = new List<SqlRunner.Variable>();
            while (!reader.AtEnd)
            {
                parameters.Add(reader.Parameter());
            }
            if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || parameters.Count == 0)
            {
                throw new NotSupportedException("The stand-in serves only sp_executesql, not " + procedure);
            }
            for (int i = 2; i < parameters.Count; i++)
            {
                variables[parameters[i].Name] = parameters[i];
            }
            if (runner.Run((string)parameters[0].Value, variables, response, true))
            {
                response.ReturnStatus(0);
                for (int i = 2; i < parameters.Count; i++)
                {
                    if (parameters[i].Output)
                    {
                        response.ReturnValue(i, parameters[i]);
                    }
                }
                response.Done(0xFE, 0, 0);
            }
        }

        /// <summary>
        /// Transaction manager requests: 5 begins, 7 commits, 8 rolls back.
        /// </summary>
        static void Transaction(byte[] message, SqlRunner runner, TokenWriter response)
        {
            int request = BitConverter.ToUInt16(message, HeadersLength(message));
            byte[] descriptor = BitConverter.GetBytes(1L);
            switch (request)
            {
                case 5:
                    // SQLite cannot begin a transaction inside another, so a nested begin fails
                    // here, whereas SQL Server nests it.
                    runner.Begin();
                    response.EnvChange(8, TokenWriter.BVarByte(descriptor), TokenWriter.BVarByte(new byte[0]));
                    break;
                case 7:
                    runner.Commit();
                    response.EnvChange(9, TokenWriter.BVarByte(new byte[0]), TokenWriter.BVarByte(descriptor));
                    break;
                case 8:
                    runner.Rollback();
                    response.EnvChange(10, TokenWriter.BVarByte(new byte[0]), TokenWriter.BVarByte(descriptor));
                    break;
                default:
                    throw new NotSupportedException("The stand-in does not serve transaction request " + request);
            }
            response.Done(0xFD, 0, 0);
        }
    }
}
