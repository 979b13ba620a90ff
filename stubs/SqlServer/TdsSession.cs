// Stands in for SQL Server: one client connection's TDS session (see Program.cs). Results come back
// as COLMETADATA and ROW tokens typed int, bigint, decimal, float, bit, datetime or nvarchar(max);
// a PostgreSQL error comes back as an ERROR token with its message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using Npgsql;
using NpgsqlTypes;

class TdsSession
{
    const byte SqlBatch = 1, RpcRequest = 3, TabularResult = 4, Attention = 6, Login7 = 16, PreLogin = 18;
    const ushort DoneMore = 1, DoneError = 2, DoneCount = 0x10, DoneAttention = 0x20;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General_CI_AS
    static readonly DateTime BaseDate = new DateTime(1900, 1, 1);

    readonly Stream stream;
    readonly string pgServer;
    NpgsqlConnection pg;
    int packetSize = 4096;

    public TdsSession(Stream stream, string pgServer)
    {
        this.stream = stream;
        this.pgServer = pgServer;
    }

    public void Run()
    {
        try
        {
            byte type;
            byte[] message;
            while ((message = ReadMessage(out type)) != null)
            {
                // An attention only gets its acknowledging DONE and stops nothing, because each
                // batch has finished before the next message is read, unlike SQL Server, which
                // cancels the running batch. A message of any other type, such as a transaction
                // manager request, gets no reply, whereas SQL Server answers it.
                if (type == PreLogin) Send(PreLoginResponse());
                else if (type == Login7) Login(message);
                else if (type == SqlBatch) Execute(Text(message, HeadersLength(message), message.Length), new List<NpgsqlParameter>(), false);
                else if (type == RpcRequest) Rpc(message);
                else if (type == Attention) Send(Done(0xFD, DoneAttention, 0));
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            if (pg != null) pg.Dispose();
            stream.Dispose();
        }
    }

    // ---- packets

    byte[] ReadMessage(out byte type)
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        type = 0;
        do
        {
            if (!ReadFully(header)) return null;
            type = header[0];
            byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadFully(body)) return null;
            message.Write(body, 0, body.Length);
        } while ((header[1] & 1) == 0);
        return message.ToArray();
    }

    bool ReadFully(byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
        {
            if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
        }
        return true;
    }

    void Send(byte[] data)
    {
        int chunk = packetSize - 8;
        byte packetId = 1;
        for (int pos = 0; pos < data.Length || pos == 0; pos += chunk)
        {
            int length = Math.Min(chunk, data.Length - pos);
            bool last = pos + length >= data.Length;
            byte[] header = { TabularResult, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 };
            stream.Write(header, 0, 8);
            stream.Write(data, pos, length);
            if (last) break;
        }
        stream.Flush();
    }

    // ---- login

    static byte[] PreLoginResponse()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS
        byte[][] options = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        MemoryStream data = new MemoryStream();
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            data.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length }, 0, 5);
            offset += options[i].Length;
        }
        data.WriteByte(0xFF);
        foreach (byte[] option in options) data.Write(option, 0, option.Length);
        return data.ToArray();
    }

    void Login(byte[] message)
    {
        Func<int, byte[]> field = pos => message.Skip(BitConverter.ToUInt16(message, pos)).Take(BitConverter.ToUInt16(message, pos + 2) * 2).ToArray();
        // the password is sent with each byte's nibbles swapped and XORed with 0xA5
        byte[] password = field(44).Select(b => (byte)((((b ^ 0xA5) << 4) | ((b ^ 0xA5) >> 4)) & 0xFF)).ToArray();
        string database = Encoding.Unicode.GetString(field(68));
        int requested = BitConverter.ToInt32(message, 8);
        NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder(pgServer);
        builder.Username = Encoding.Unicode.GetString(field(40));
        builder.Password = Encoding.Unicode.GetString(password);
        if (database.Length > 0) builder.Database = database;
        BinaryWriter output = Writer();
        try
        {
            pg = new NpgsqlConnection(builder.ConnectionString);
            pg.Open();
        }
        catch (Exception ex)
        {
            Error(output, 18456, 14, "Login failed for user '" + builder.Username + "'. " + ex.Message);
            output.Write(Done(0xFD, DoneError, 0));
            Send(Bytes(output));
            throw new IOException("login failed");
        }
        if (requested >= 512) packetSize = requested;
        EnvChange(output, 1, BVarchar(pg.Database), BVarchar("master"));
        EnvChange(output, 7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
        byte[] program = BVarchar("Microsoft SQL Server");
        output.Write((byte)0xAD);
        output.Write((ushort)(1 + 4 + program.Length + 4));
        output.Write((byte)1);
        // The LOGINACK always names TDS 7.4 and server version 16.0, whatever the client asked
        // for, where SQL Server settles on a version both sides support. The database change also
        // always gives master as the old value.
        output.Write(new byte[] { 0x74, 0, 0, 4 });
        output.Write(program);
        output.Write(new byte[] { 16, 0, 0, 0 });
        EnvChange(output, 4, BVarchar(packetSize.ToString()), BVarchar("4096"));
        output.Write(Done(0xFD, 0, 0));
        Send(Bytes(output));
    }

    static void EnvChange(BinaryWriter output, byte type, byte[] newValue, byte[] oldValue)
    {
        output.Write((byte)0xE3);
        output.Write((ushort)(1 + newValue.Length + oldValue.Length));
        output.Write(type);
        output.Write(newValue);
        output.Write(oldValue);
    }

    // ---- requests

    static int HeadersLength(byte[] message)
    {
        return BitConverter.ToInt32(message, 0);
    }

    static string Text(byte[] message, int start, int end)
    {
        return Encoding.Unicode.GetString(message, start, end - start);
    }

    void Rpc(byte[] message)
    {
        int pos = HeadersLength(message);
        int nameLength = BitConverter.ToUInt16(message, pos);
        pos += 2;
        string procedure = "";
        if (nameLength == 0xFFFF)
        {
            // Any procedure ID other than 10 becomes the name sp_ followed by the number and then
            // runs as a PostgreSQL function of that name, where SQL Server runs the system
            // procedure for that ID.
            procedure = BitConverter.ToUInt16(message, pos) == 10 ? "sp_executesql" : "sp_" + BitConverter.ToUInt16(message, pos);
            pos += 2;
        }
        else
        {
            procedure = Text(message, pos, pos + nameLength * 2);
            pos += nameLength * 2;
        }
        pos += 2; // option flags
        List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
        while (pos < message.Length && message[pos] != 0x80 && message[pos] != 0xFF)
        {
            string name = Text(message, pos + 1, pos + 1 + message[pos] * 2).TrimStart('@');
            // The status byte after the name is skipped, so an output parameter is passed as input
            // and never sent back, unlike SQL Server.
            pos += 1 + message[pos] * 2 + 1;
            object value = ReadValue(message, ref pos);
            NpgsqlParameter parameter = new NpgsqlParameter(name, value);
            if (value is string) parameter.NpgsqlDbType = NpgsqlDbType.Unknown;
            parameters.Add(parameter);
        }
        if (procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            // statement, parameter list, then the named values
            Execute((string)parameters[0].Value, parameters.Skip(2).ToList(), true);
        }
        else
        {
            // a named procedure runs as a PostgreSQL function with named arguments
            string arguments = string.Join(", ", parameters.Select(p => p.ParameterName + " => @" + p.ParameterName));
            Execute("SELECT * FROM " + procedure + "(" + arguments + ")", parameters, true);
        }
    }

    static object ReadValue(byte[] m, ref int pos)
    {
        byte type = m[pos++];
        switch (type)
        {
            case 0x26: // INTN
            case 0x68: // BITN
            case 0x6D: // FLTN
            case 0x6F: // DATETIMN
            {
                pos++;
                int length = m[pos++];
                pos += length;
                if (length == 0) return DBNull.Value;
                if (type == 0x68) return m[pos - 1] != 0;
                if (type == 0x6D) return length == 4 ? (object)BitConverter.ToSingle(m, pos - 4) : BitConverter.ToDouble(m, pos - 8);
                if (type == 0x6F) return length == 4
                    ? BaseDate.AddDays(BitConverter.ToUInt16(m, pos - 4)).AddMinutes(BitConverter.ToUInt16(m, pos - 2))
                    : BaseDate.AddDays(BitConverter.ToInt32(m, pos - 8)).AddMilliseconds(BitConverter.ToUInt32(m, pos - 4) * 10 / 3.0);
                if (length == 1) return (short)m[pos - 1]; // tinyint arrives as a number
                if (length == 2) return BitConverter.ToInt16(m, pos - 2);
                if (length == 4) return BitConverter.ToInt32(m, pos - 4);
                return BitConverter.ToInt64(m, pos - 8);
            }
            case 0x6A: // DECIMALN
            case 0x6C: // NUMERICN
            {
                int scale = m[pos + 2];
                pos += 3;
                int length = m[pos++];
                pos += length;
                if (length == 0) return DBNull.Value;
                decimal value = (decimal)new BigInteger(m.Skip(pos - length + 1).Take(length - 1).Concat(new byte[] { 0 }).ToArray());
                for (int i = 0; i < scale; i++) value /= 10;
                return m[pos - length] == 1 ? value : -value;
            }
            case 0xE7: // NVARCHAR
            case 0xEF: // NCHAR
            case 0xA7: // VARCHAR
            case 0xAF: // CHAR
            case 0xA5: // VARBINARY
            case 0xAD: // BINARY
            {
                bool plp = BitConverter.ToUInt16(m, pos) == 0xFFFF;
                pos += 2;
                if (type != 0xA5 && type != 0xAD) pos += 5; // collation
                MemoryStream data = new MemoryStream();
                if (plp)
                {
                    bool isNull = BitConverter.ToUInt64(m, pos) == ulong.MaxValue;
                    pos += 8;
                    if (isNull) return DBNull.Value;
                    for (int chunk; (chunk = BitConverter.ToInt32(m, pos)) > 0; pos += 4 + chunk) data.Write(m, pos + 4, chunk);
                    pos += 4;
                }
                else
                {
                    int length = BitConverter.ToUInt16(m, pos);
                    pos += 2;
                    if (length == 0xFFFF) return DBNull.Value;
                    data.Write(m, pos, length);
                    pos += length;
                }
                if (type == 0xA5 || type == 0xAD) return data.ToArray();
                return (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.Latin1).GetString(data.ToArray());
            }
            default:
                throw new NotSupportedException("parameter type 0x" + type.ToString("X2") + " is not supported");
        }
    }

    void Execute(string sql, List<NpgsqlParameter> parameters, bool rpc)
    {
        BinaryWriter output = Writer();
        byte done = (byte)(rpc ? 0xFF : 0xFD);
        try
        {
            using (NpgsqlCommand command = new NpgsqlCommand(sql, pg))
            {
                command.Parameters.AddRange(parameters.ToArray());
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0)
                        {
                            output.Write(Done(done, DoneMore | DoneCount, reader.RecordsAffected));
                            continue;
                        }
                        List<object[]> rows = new List<object[]>();
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            for (int i = 0; i < row.Length; i++) row[i] = reader.GetFieldType(i) == typeof(void) ? DBNull.Value : reader.GetValue(i);
                            rows.Add(row);
                        }
                        WriteResult(output, reader, rows);
                        output.Write(Done(done, DoneMore | DoneCount, rows.Count));
                    } while (reader.NextResult());
                }
            }
            if (rpc)
            {
                // The return status is always 0, where SQL Server sends the procedure's own return
                // value.
                output.Write((byte)0x79);
                output.Write(0);
            }
            output.Write(Done((byte)(rpc ? 0xFE : 0xFD), 0, 0));
        }
        catch (Exception ex) when (ex is NpgsqlException || ex is InvalidOperationException || ex is NotSupportedException)
        {
            output = Writer();
            PostgresException pgError = ex as PostgresException;
            // Every PostgreSQL error goes out as error 50000 with severity 16, not as the number
            // SQL Server would give, so a client that tests error numbers sees only these.
            Error(output, 50000, 16, pgError != null ? pgError.MessageText : ex.Message);
            output.Write(Done((byte)(rpc ? 0xFE : 0xFD), DoneError, 0));
        }
        Send(Bytes(output));
    }

    // ---- results

    static void WriteResult(BinaryWriter output, NpgsqlDataReader reader, List<object[]> rows)
    {
        int count = reader.FieldCount;
        Type[] types = new Type[count];
        int[] scales = new int[count];
        output.Write((byte)0x81);
        output.Write((ushort)count);
        for (int i = 0; i < count; i++)
        {
            Type type = types[i] = reader.GetFieldType(i);
            output.Write(0u);
            output.Write((ushort)1); // nullable
            if (type == typeof(int) || type == typeof(long) || type == typeof(short)) output.Write(new byte[] { 0x26, (byte)(type == typeof(long) ? 8 : type == typeof(int) ? 4 : 2) });
            else if (type == typeof(bool)) output.Write(new byte[] { 0x68, 1 });
            else if (type == typeof(double) || type == typeof(float)) output.Write(new byte[] { 0x6D, 8 });
            else if (type == typeof(DateTime)) output.Write(new byte[] { 0x6F, 8 });
            else if (type == typeof(decimal))
            {
                scales[i] = rows.Select(r => r[i] is decimal ? (decimal.GetBits((decimal)r[i])[3] >> 16) & 0xFF : 0).DefaultIfEmpty(0).Max();
                // Decimal columns always go out as precision 38, with the largest scale found
                // among the rows, while SQL Server keeps the column's declared precision and
                // scale.
                output.Write(new byte[] { 0x6A, 17, 38, (byte)scales[i] });
            }
            else
            {
                types[i] = typeof(string);
                output.Write((byte)0xE7);
                output.Write((ushort)0xFFFF);
                output.Write(Collation);
            }
            output.Write(BVarchar(reader.GetName(i)));
        }
        foreach (object[] row in rows)
        {
            output.Write((byte)0xD1);
            for (int i = 0; i < count; i++) WriteValue(output, types[i], scales[i], row[i]);
        }
    }

    static void WriteValue(BinaryWriter output, Type type, int scale, object value)
    {
        bool isNull = value == null || value is DBNull;
        if (type == typeof(string))
        {
            if (isNull)
            {
                output.Write(ulong.MaxValue);
                return;
            }
            byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            output.Write((ulong)text.Length);
            if (text.Length > 0)
            {
                output.Write(text.Length);
                output.Write(text);
            }
            output.Write(0);
        }
        else if (isNull) output.Write((byte)0);
        else if (type == typeof(int)) { output.Write((byte)4); output.Write((int)value); }
        else if (type == typeof(long)) { output.Write((byte)8); output.Write((long)value); }
        else if (type == typeof(short)) { output.Write((byte)2); output.Write((short)value); }
        else if (type == typeof(bool)) { output.Write((byte)1); output.Write((bool)value); }
        else if (type == typeof(double) || type == typeof(float)) { output.Write((byte)8); output.Write(Convert.ToDouble(value)); }
        else if (type == typeof(DateTime))
        {
            DateTime date = (DateTime)value;
            output.Write((byte)8);
            output.Write((date.Date - BaseDate).Days);
            output.Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 3 / 10));
        }
        else
        {
            decimal number = (decimal)value;
            for (int i = 0; i < scale; i++) number *= 10;
            byte[] magnitude = BigInteger.Abs(new BigInteger(decimal.Truncate(number))).ToByteArray();
            output.Write((byte)17);
            output.Write((byte)(number < 0 ? 0 : 1));
            output.Write(magnitude.Concat(new byte[16]).Take(16).ToArray());
        }
    }

    // ---- tokens

    static byte[] Done(byte token, ushort status, long rows)
    {
        MemoryStream data = new MemoryStream();
        BinaryWriter output = new BinaryWriter(data);
        output.Write(token);
        output.Write(status);
        // Every DONE token names the SELECT command, whatever the statement was, unlike SQL
        // Server.
        output.Write((ushort)0xC1); // SELECT
        output.Write(rows);
        return data.ToArray();
    }

    static void Error(BinaryWriter output, int number, byte severity, string message)
    {
        byte[] text = Encoding.Unicode.GetBytes(message);
        byte[] server = BVarchar("BrideRel");
        output.Write((byte)0xAA);
        output.Write((ushort)(4 + 1 + 1 + 2 + text.Length + server.Length + 1 + 4));
        output.Write(number);
        output.Write((byte)1);
        output.Write(severity);
        output.Write((ushort)message.Length);
        output.Write(text);
        output.Write(server);
        output.Write((byte)0);
        output.Write(1);
    }

    static byte[] BVarchar(string text)
    {
        return new byte[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
    }

    static BinaryWriter Writer()
    {
        return new BinaryWriter(new MemoryStream());
    }

    static byte[] Bytes(BinaryWriter output)
    {
        output.Flush();
        return ((MemoryStream)output.BaseStream).ToArray();
    }
}
