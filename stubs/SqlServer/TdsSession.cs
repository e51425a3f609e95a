// Stand-in for Microsoft SQL Server, used by the tests and local runs of the updater's server mode.
// One client connection in TDS 7.4 ([MS-TDS]): PRELOGIN without encryption, LOGIN7 of any SQL
// login, SQL batches, sp_executesql RPCs, transaction manager requests and attention.
using System.Buffers.Binary;
using System.Text;

namespace Gardatra.Updater.SqlServerStandIn;

/// <summary>
/// Serves one client connection. Run reads each message, reassembled from its packets, and answers
/// PRELOGIN and LOGIN7 itself. It runs batches and sp_executesql calls through the Store and sends
/// the tokens back split into packets of the size that Login agreed on. mTransactionId holds the
/// open transaction's id, or zero when none is open. A BEGIN request sets it, while COMMIT,
/// ROLLBACK and a connection reset clear it. A request whose transaction descriptor names another
/// id fails.
/// </summary>
public sealed class TdsSession
{
    private const int MaxMessageSize = 64 * 1024 * 1024;
    private const byte TabularResult = 0x04;
    private const ushort DoneMore = 0x01, DoneError = 0x02, DoneInTransaction = 0x04, DoneCount = 0x10, DoneAttention = 0x20;

    private readonly Stream mStream;
    private readonly Store mStore;
    private int mPacketSize = 4096;
    private byte mPacketId;
    private long mTransactionId;
    private long mLastTransactionId;

    public TdsSession(Stream stream, Store store)
    {
        mStream = stream;
        mStore = store;
    }

    /// <summary>
    /// Answers the client's messages until it closes the connection.
    /// </summary>
    public void Run()
    {
        while (ReadMessage(out byte type, out byte status, out byte[] message))
        {
            // RESETCONNECTION (0x08) from a reused pooled connection rolls an open transaction
            // back; RESETCONNECTIONSKIPTRAN (0x10) keeps it. Both are acknowledged.
            bool reset = (status & 0x18) != 0;
            // Only an open transaction is rolled back here; SQL Server's connection reset also
            // clears session state such as temporary tables and SET options, which this session
            // does not do.
            if ((status & 0x08) != 0 && mTransactionId != 0)
            {
                mStore.Rollback();
                mTransactionId = 0;
            }

            TokenWriter response = new();
            if (reset)
                response.EnvChange(18, [], []);
            switch (type)
            {
                case 0x12: SendPrelogin(); continue;
                case 0x10: Login(message); continue;
                case 0x06: response.Done(0xFD, DoneAttention, 0); break;
                case 0x01: Batch(message, response); break;
                case 0x03: Rpc(message, response); break;
                case 0x0E: TransactionManager(message, response); break;
                default:
                    response.Error(50000, $"The stand-in does not handle TDS packet type 0x{type:X2}.");
                    response.Done(0xFD, DoneError, 0);
                    break;
            }
            Send(response.ToArray());
        }
    }

    private void SendPrelogin()
    {
        // Options VERSION, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT, THREADID (empty), MARS = off.
        (byte Token, byte[] Data)[] options =
        [
            (0, [16, 0, 0x10, 0x00, 0, 0]),
            (1, [2]),
            (2, [0]),
            (3, []),
            (4, [0]),
        ];
        MemoryStream payload = new();
        int offset = options.Length * 5 + 1;
        foreach (var (token, data) in options)
        {
            payload.WriteByte(token);
            payload.Write([(byte)(offset >> 8), (byte)offset, (byte)(data.Length >> 8), (byte)data.Length]);
            offset += data.Length;
        }
        payload.WriteByte(0xFF);
        foreach (var (_, data) in options)
            payload.Write(data);
        Send(payload.ToArray());
    }

    private void Login(byte[] login)
    {
        // Any login is accepted. Fixed part: PacketSize at 8; ibDatabase/cchDatabase at 68.
        int packetSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(login.AsSpan(8));
        if (packetSize < 512 || packetSize > 32767)
            packetSize = 4096;
        int databaseOffset = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(68));
        int databaseLength = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(70));
        // The database name is not checked: SQL Server fails the login for a database that does
        // not exist, while here any name is accepted and sent back in the ENVCHANGE.
        string database = databaseLength == 0 ? "master" : Encoding.Unicode.GetString(login, databaseOffset, databaseLength * 2);

        TokenWriter response = new();
        response.EnvChange(1, database, "master");
        // SQL collation Latin1_General_CI_AS (LCID 0x0409, flags for case-insensitive, sort id 0).
        response.EnvChange(7, [0x09, 0x04, 0xD0, 0x00, 0x00], []);
        response.LoginAck();
        response.EnvChange(4, packetSize.ToString(), mPacketSize.ToString());
        response.Done(0xFD, 0, 0);
        Send(response.ToArray());
        mPacketSize = packetSize;
    }

    private void Batch(byte[] message, TokenWriter response)
    {
        int position = ReadAllHeaders(message, out long descriptor);
        string sql = Encoding.Unicode.GetString(message, position, message.Length - position);
        try
        {
            CheckDescriptor(descriptor);
            WriteResults(response, mStore.Execute(sql, new(StringComparer.OrdinalIgnoreCase)), 0xFD);
            response.Done(0xFD, TransactionStatus(), 0);
        }
        catch (SqlError e)
        {
            response.Error(e.Number, e.Message);
            response.Done(0xFD, (ushort)(DoneError | TransactionStatus()), 0);
        }
    }

    private void Rpc(byte[] message, TokenWriter response)
    {
        try
        {
            TdsReader reader = new(message, ReadAllHeaders(message, out long descriptor));
            CheckDescriptor(descriptor);
            ushort nameLength = reader.UInt16();
            bool executeSql = nameLength == 0xFFFF
                ? reader.UInt16() == 10
                : reader.Chars(nameLength).Equals("sp_executesql", StringComparison.OrdinalIgnoreCase);
            if (!executeSql)
                throw new SqlError(2812, "The stand-in runs only sp_executesql.");
            reader.UInt16();   // option flags

            // @stmt and @params come first, by position; the declared parameters follow, by name.
            List<(string Name, object? Value, bool Supplied)> parameters = new();
            while (!reader.AtEnd && parameters.Count < 1000)
                parameters.Add(reader.Parameter());
            if (parameters.Count < 1 || parameters[0].Value is not string sql)
                throw new SqlError(214, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.");
            Dictionary<string, object?> values = new(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, value, supplied) in parameters.Skip(2))
                if (supplied)
                    values[name.TrimStart('@')] = value;

            WriteResults(response, mStore.Execute(sql, values), 0xFF);
            response.ReturnStatus(0);
            response.Done(0xFE, TransactionStatus(), 0);
        }
        catch (SqlError e)
        {
            response.Error(e.Number, e.Message);
            response.Done(0xFE, (ushort)(DoneError | TransactionStatus()), 0);
        }
    }

    private void TransactionManager(byte[] message, TokenWriter response)
    {
        TdsReader reader = new(message, ReadAllHeaders(message, out _));
        ushort request = reader.UInt16();
        try
        {
            byte[] descriptor = BitConverter.GetBytes(mTransactionId);
            switch (request)
            {
                case 5:   // TM_BEGIN_XACT
                    if (mTransactionId != 0)
                        throw new SqlError(50000, "The stand-in does not nest transactions.");
                    mStore.Begin();
                    mTransactionId = ++mLastTransactionId;
                    response.EnvChange(8, BitConverter.GetBytes(mTransactionId), []);
                    break;
                case 7:   // TM_COMMIT_XACT
                case 8:   // TM_ROLLBACK_XACT
                    if (mTransactionId == 0)
                        throw new SqlError(request == 7 ? 3902 : 3903, $"The {(request == 7 ? "COMMIT" : "ROLLBACK")} TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                    if (request == 7)
                        mStore.Commit();
                    else
                        mStore.Rollback();
                    mTransactionId = 0;
                    response.EnvChange((byte)(request == 7 ? 9 : 10), [], descriptor);
                    break;
                default:
                    throw new SqlError(50000, $"The stand-in does not handle transaction manager request {request}.");
            }
            response.Done(0xFD, 0, 0);
        }
        catch (SqlError e)
        {
            response.Error(e.Number, e.Message);
            response.Done(0xFD, DoneError, 0);
        }
    }

    private void WriteResults(TokenWriter response, List<StatementResult> results, byte doneToken)
    {
        foreach (StatementResult result in results)
        {
            if (result.Columns != null)
            {
                response.ColumnMetadata(result.Columns);
                foreach (object?[] row in result.Rows)
                    response.Row(result.Columns, row);
            }
            response.Done(doneToken, (ushort)(DoneMore | DoneCount | TransactionStatus()), result.Count, result.Command);
        }
    }

    private ushort TransactionStatus() => mTransactionId != 0 ? DoneInTransaction : (ushort)0;

    private void CheckDescriptor(long descriptor)
    {
        if (descriptor != 0 && descriptor != mTransactionId)
            throw new SqlError(50000, "The request's transaction descriptor is not the session's open transaction.");
    }

    /// <summary>
    /// Skips ALL_HEADERS and returns the position after it, with the transaction descriptor header's value.
    /// </summary>
    private static int ReadAllHeaders(byte[] message, out long descriptor)
    {
        descriptor = 0;
        int total = (int)BinaryPrimitives.ReadUInt32LittleEndian(message);
        if (total < 4 || total > message.Length)
            throw new InvalidDataException("Bad ALL_HEADERS length.");
        for (int position = 4; position + 6 <= total;)
        {
            int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(message.AsSpan(position));
            if (length < 6)
                throw new InvalidDataException("Bad header length.");
            if (BinaryPrimitives.ReadUInt16LittleEndian(message.AsSpan(position + 4)) == 2)
                descriptor = BinaryPrimitives.ReadInt64LittleEndian(message.AsSpan(position + 6));
            position += length;
        }
        return total;
    }

    private bool ReadMessage(out byte type, out byte status, out byte[] message)
    {
        type = status = 0;
        MemoryStream buffer = new();
        byte[] header = new byte[8];
        for (bool first = true; ; first = false)
        {
            int read = mStream.ReadAtLeast(header, 8, throwOnEndOfStream: false);
            if (read == 0 && first)
            {
                message = [];
                return false;
            }
            if (read < 8)
                throw new EndOfStreamException("Connection closed inside a packet header.");
            int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            if (length < 8 || buffer.Length + length > MaxMessageSize)
                throw new InvalidDataException("Bad packet length.");
            if (first)
            {
                type = header[0];
                status = header[1];
            }
            byte[] data = new byte[length - 8];
            mStream.ReadExactly(data);
            buffer.Write(data);
            if ((header[1] & 0x01) != 0)
                break;
        }
        message = buffer.ToArray();
        return true;
    }

    private void Send(byte[] payload)
    {
        int chunk = mPacketSize - 8;
        for (int position = 0; position == 0 || position < payload.Length; position += chunk)
        {
            int length = Math.Min(chunk, payload.Length - position);
            bool last = position + length >= payload.Length;
            byte[] packet = new byte[length + 8];
            packet[0] = TabularResult;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            // The SPID is fixed at 51 here, while SQL Server writes the session's own id in each
            // packet header.
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), 51);
            packet[6] = ++mPacketId;
            Array.Copy(payload, position, packet, 8, length);
            mStream.Write(packet);
        }
        mStream.Flush();
    }
}
