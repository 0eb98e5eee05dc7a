// Stand-in for SQL Server, which can't be had on these machines. It speaks the part of TDS 7.4
// that the client of System.Data.SqlClient uses to run stored procedures: PRELOGIN without
// encryption, LOGIN7 (every login is taken) and RPC requests. It knows each procedure and its
// parameters from the schema script sql/Authorization.sql, answers a call to an unknown procedure
// or with an undeclared parameter as SQL Server does (errors 2812 and 8145), and prints and keeps
// every call that it accepts. It runs no SQL: it stores no rows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    /// <summary>
    /// One stored-procedure call that the stand-in accepted, printed as
    /// "PROCEDURE @NAME=value @NAME=value".
    /// </summary>
    public class ProcedureCall
    {
        public string Procedure;
        public readonly List<KeyValuePair<string, object>> Parameters = new List<KeyValuePair<string, object>>();

        public override string ToString()
        {
            return Procedure + string.Concat(Parameters.Select(p => " " + p.Key + "=" + (p.Value ?? "NULL")));
        }
    }

    public class TdsServer
    {
        /// <summary>
        /// Every accepted call, in the order received, for a caller in the same process.
        /// </summary>
        public static readonly List<ProcedureCall> Calls = new List<ProcedureCall>();

        private readonly Dictionary<string, HashSet<string>> procedures = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private TcpListener listener;

        /// <summary>
        /// Reads the procedures and their parameters from Authorization.sql beside the program.
        /// </summary>
        public TdsServer()
        {
            IList<ParseError> errors;
            TSqlScript script;
            using (TextReader reader = File.OpenText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Authorization.sql")))
                script = (TSqlScript)new TSql160Parser(true).Parse(reader, out errors);
            if (errors.Count > 0)
                throw new InvalidDataException("Authorization.sql line " + errors[0].Line + ": " + errors[0].Message);

            foreach (TSqlBatch batch in script.Batches)
                foreach (ProcedureStatementBody procedure in batch.Statements.OfType<ProcedureStatementBody>())
                    procedures[procedure.ProcedureReference.Name.BaseIdentifier.Value] =
                        new HashSet<string>(procedure.Parameters.Select(p => p.VariableName.Value), StringComparer.OrdinalIgnoreCase);
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            new TdsServer().Start(port);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on 127.0.0.1 and serves each connection on a thread of its own.
        /// </summary>
        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        if (type == 0x12) Send(stream, PreLoginResponse());
                        else if (type == 0x10) Send(stream, LoginResponse());
                        else if (type == 0x03) Send(stream, RpcResponse(message));
                        else return;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Connection closed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads the packets of one message up to the one marked end of message; null at the end
        /// of the stream.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header)) return null;
                type = header[0];
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, data)) return null;
                message.Write(data, 0, data.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
            return true;
        }

        /// <summary>
        /// Sends the tokens as one tabular result packet.
        /// </summary>
        private static void Send(Stream stream, byte[] tokens)
        {
            int length = tokens.Length + 8;
            stream.Write(new byte[] { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, 0, 8);
            stream.Write(tokens, 0, tokens.Length);
        }

        /// <summary>
        /// VERSION 15.0.2000 and ENCRYPTION NOT_SUP, which keeps the connection unencrypted.
        /// </summary>
        private static byte[] PreLoginResponse()
        {
            return new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 };
        }

        /// <summary>
        /// The default collation (Latin1_General, code page 1252), a LOGINACK for TDS 7.4 and DONE.
        /// </summary>
        private static byte[] LoginResponse()
        {
            MemoryStream tokens = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(tokens);
            writer.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
            byte[] program = Encoding.Unicode.GetBytes("SQL Server stand-in");
            writer.Write((byte)0xAD);
            writer.Write((ushort)(10 + program.Length));
            writer.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04, (byte)(program.Length / 2) });
            writer.Write(program);
            writer.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            WriteDone(writer, 0xFD, 0);
            return tokens.ToArray();
        }

        /// <summary>
        /// Reads the procedure's name and parameters, checks them against the schema and keeps
        /// the call; the reply is RETURNSTATUS 0 and DONEPROC, or SQL Server's error.
        /// </summary>
        private byte[] RpcResponse(byte[] message)
        {
            int position = BitConverter.ToInt32(message, 0);
            ProcedureCall call = new ProcedureCall { Procedure = ReadString(message, ref position, ReadUInt16(message, ref position) * 2, Encoding.Unicode) };
            position += 2;
            while (position < message.Length)
            {
                string name = ReadString(message, ref position, message[position++] * 2, Encoding.Unicode);
                position++;
                call.Parameters.Add(new KeyValuePair<string, object>(name, ReadValue(message, ref position)));
            }

            MemoryStream tokens = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(tokens);
            HashSet<string> declared;
            string undeclared = null;
            if (!procedures.TryGetValue(call.Procedure, out declared))
                WriteError(writer, 2812, 62, "Could not find stored procedure '" + call.Procedure + "'.", "");
            else if ((undeclared = call.Parameters.Select(p => p.Key).FirstOrDefault(p => !declared.Contains(p))) != null)
                WriteError(writer, 8145, 1, undeclared + " is not a parameter for procedure " + call.Procedure + ".", call.Procedure);
            else
            {
                lock (Calls) Calls.Add(call);
                Console.WriteLine(call);
                writer.Write((byte)0x79);
                writer.Write(0);
                WriteDone(writer, 0xFE, 0);
            }
            return tokens.ToArray();
        }

        /// <summary>
        /// uniqueidentifier, bit, and nvarchar or varchar (sent with a collation; the MAX forms
        /// in chunks).
        /// </summary>
        private static object ReadValue(byte[] message, ref int position)
        {
            byte type = message[position++];
            if (type == 0x24 || type == 0x68)
            {
                position++;
                int length = message[position++];
                position += length;
                if (length == 0) return null;
                if (type == 0x68) return message[position - 1] != 0;
                byte[] guid = new byte[16];
                Array.Copy(message, position - 16, guid, 0, 16);
                return new Guid(guid);
            }
            if (type != 0xE7 && type != 0xA7)
                throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));

            Encoding encoding = type == 0xE7 ? Encoding.Unicode : Encoding.GetEncoding(1252);
            bool max = ReadUInt16(message, ref position) == 0xFFFF;
            position += 5;
            if (!max)
            {
                int length = ReadUInt16(message, ref position);
                return length == 0xFFFF ? null : ReadString(message, ref position, length, encoding);
            }
            if (BitConverter.ToUInt64(message, position) == ulong.MaxValue)
            {
                position += 8;
                return null;
            }
            MemoryStream chunks = new MemoryStream();
            for (position += 8; BitConverter.ToInt32(message, position) != 0; )
            {
                int length = BitConverter.ToInt32(message, position);
                chunks.Write(message, position + 4, length);
                position += 4 + length;
            }
            position += 4;
            return encoding.GetString(chunks.ToArray());
        }

        private static int ReadUInt16(byte[] message, ref int position)
        {
            position += 2;
            return BitConverter.ToUInt16(message, position - 2);
        }

        private static string ReadString(byte[] message, ref int position, int byteCount, Encoding encoding)
        {
            position += byteCount;
            return encoding.GetString(message, position - byteCount, byteCount);
        }

        /// <summary>
        /// An ERROR token of severity 16 followed by a DONEPROC marked as an error.
        /// </summary>
        private static void WriteError(BinaryWriter writer, int number, byte state, string text, string procedure)
        {
            byte[] server = Encoding.Unicode.GetBytes("localhost");
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + text.Length * 2 + 1 + server.Length + 1 + procedure.Length * 2 + 4));
            writer.Write(number);
            writer.Write(state);
            writer.Write((byte)16);
            writer.Write((ushort)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
            writer.Write((byte)(server.Length / 2));
            writer.Write(server);
            writer.Write((byte)procedure.Length);
            writer.Write(Encoding.Unicode.GetBytes(procedure));
            writer.Write(1);
            WriteDone(writer, 0xFE, 0x0002);
        }

        private static void WriteDone(BinaryWriter writer, byte token, ushort status)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(0L);
        }
    }
}
