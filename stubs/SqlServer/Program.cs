// A stand-in for Microsoft SQL Server, for machines that have none. It speaks as much TDS 7.4 as
// System.Data.SqlClient needs and hands the SQL to SQLite: each database is one SQLite file.
// Usage: SqlServer <data folder> [port, default 1433]
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

class Program
{
    static void Main(string[] args)
    {
        string folder = Path.GetFullPath(args[0]);
        Directory.CreateDirectory(folder);
        // Databases are found by scanning the data folder for .mdf files, each of which must be a
        // SQLite file, whereas SQL Server keeps its list of databases in master. Here master gets
        // database_id 1 and the others follow from 2 in list order, while SQL Server reserves 2 to
        // 4 for tempdb, model and msdb.
        Session.AddDatabase("master", Path.Combine(folder, "master.mdf"), Path.Combine(folder, "master_log.ldf"));
        foreach (string file in Directory.GetFiles(folder, "*.mdf"))
        {
            string name = Path.GetFileNameWithoutExtension(file);
            if (Session.FindDatabase(name) == null)
            {
                Session.AddDatabase(name, file, Path.Combine(folder, name + "_log.ldf"));
            }
        }

        int port = args.Length > 1 ? int.Parse(args[1]) : 1433;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, data in {folder}");
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            Task.Run(() => Serve(client));
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        using (var session = new Session(client.GetStream()))
        {
            try
            {
                session.Run();
            }
            catch (Exception ex) when (ex is EndOfStreamException || ex is IOException)
            {
                // The client closed the connection.
            }
            catch (Exception ex)
            {
                Console.WriteLine("Connection ended: " + ex);
            }
        }
    }
}

class Session : IDisposable
{
    // Each database as { name, data file, log file }; its database_id is its index plus one.
    static readonly List<string[]> Databases = new List<string[]>();

    const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    static readonly Regex IfNotExists = new Regex(@"^\s*IF\s+NOT\s+EXISTS\s*(?<query>\((?>[^()]+|\((?<depth>)|\)(?<-depth>))*(?(depth)(?!))\))\s*BEGIN\b(?<body>.*?)\bEND\b\s*;?", Options);
    static readonly Regex Statement = new Regex(@"^(?<sql>(?>[^;']+|'[^']*')*);?", Options);
    static readonly Regex CreateDatabase = new Regex(@"^CREATE\s+DATABASE\s+\[?(?<name>(?:[^\]]|\]\])+?)\]?\s+ON\s*\(.*?FILENAME\s*=\s*N?'(?<data>(?:[^']|'')*)'.*LOG\s+ON\s*\(.*?FILENAME\s*=\s*N?'(?<log>(?:[^']|'')*)'", Options);
    // The collation of every string column: SQL_Latin1_General_CP1_CI_AS.
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    public static void AddDatabase(string name, string dataFile, string logFile)
    {
        lock (Databases)
        {
            Databases.Add(new[] { name, dataFile, logFile });
        }
    }

    public static string[] FindDatabase(string name)
    {
        lock (Databases)
        {
            int index = DatabaseIndex(name);
            return index < 0 ? null : Databases[index];
        }
    }

    static int DatabaseIndex(string name)
    {
        lock (Databases)
        {
            return Databases.FindIndex(d => string.Equals(d[0], name, StringComparison.OrdinalIgnoreCase));
        }
    }

    readonly NetworkStream stream;
    int packetSize = 4096;
    SqliteConnection db;
    List<SqliteParameter> parameters = new List<SqliteParameter>();
    // The reply being built; doneToken is DONE for a batch, DONEINPROC inside an RPC.
    BinaryWriter reply;
    byte doneToken;

    public Session(NetworkStream stream)
    {
        this.stream = stream;
    }

    public void Dispose()
    {
        db?.Dispose();
    }

    public void Run()
    {
        while (true)
        {
            var (type, data) = ReadMessage();
            reply = new BinaryWriter(new MemoryStream());
            if (type == 0x12)
            {
                // PRELOGIN: VERSION, ENCRYPTION = NOT_SUP, INSTOPT and MARS off; no TLS follows.
                reply.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0, 0 });
            }
            else if (type == 0x10 && !Login(data))
            {
                // A refused login closes the connection.
                Send();
                return;
            }
            else if (type == 0x01)
            {
                int headers = BitConverter.ToInt32(data, 0);
                parameters = new List<SqliteParameter>();
                RunRequest(Encoding.Unicode.GetString(data, headers, data.Length - headers), 0xFD);
            }
            else if (type == 0x03)
            {
                RunRequest(ReadExecuteSql(data), 0xFF);
            }
            else if (type == 0x06)
            {
                WriteDone(0xFD, 0x20, 0);
            }
            Send();
        }
    }

    // A message may span several packets; the last one has the EOM bit in its status.
    (byte, byte[]) ReadMessage()
    {
        var data = new MemoryStream();
        byte[] header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            data.Write(body);
        }
        while ((header[1] & 1) == 0);
        return (header[0], data.ToArray());
    }

    // Sends the reply as a tabular result, in packets no larger than the agreed size.
    void Send()
    {
        byte[] data = ((MemoryStream)reply.BaseStream).ToArray();
        int offset = 0;
        byte packetId = 1;
        do
        {
            int length = Math.Min(packetSize - 8, data.Length - offset);
            byte status = (byte)(offset + length == data.Length ? 1 : 0);
            stream.Write(new byte[] { 4, status, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
            stream.Write(data, offset, length);
            offset += length;
        }
        while (offset < data.Length);
    }

    /// <summary>
    /// The login's user name and password are never read, so any credentials are accepted, unlike
    /// SQL Server, which refuses a login it cannot authenticate.
    /// </summary>
    bool Login(byte[] data)
    {
        packetSize = BitConverter.ToInt32(data, 8);
        string name = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70) * 2);
        string[] database = FindDatabase(name == "" ? "master" : name);
        if (database == null)
        {
            WriteError(4060, 11, $"Cannot open database \"{name}\" requested by the login. The login failed.");
            WriteDone(0xFD, 2, 0);
            return false;
        }
        Open(database);

        WriteToken(0xE3, w =>
        {
            w.Write((byte)1);
            WriteBVarChar(w, database[0]);
            WriteBVarChar(w, "master");
        });
        WriteToken(0xE3, w =>
        {
            w.Write((byte)7);
            w.Write((byte)Collation.Length);
            w.Write(Collation);
            w.Write((byte)0);
        });
        WriteToken(0xE3, w =>
        {
            w.Write((byte)4);
            WriteBVarChar(w, packetSize.ToString(CultureInfo.InvariantCulture));
            WriteBVarChar(w, "4096");
        });
        // LOGINACK: SQL interface, TDS 7.4 (bytes in network order), program name and version.
        WriteToken(0xAD, w =>
        {
            w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            WriteBVarChar(w, "SQL Server stand-in");
            w.Write(new byte[] { 16, 0, 0, 0 });
        });
        WriteDone(0xFD, 0, 0);
        return true;
    }

    // Opens the database's SQLite file with the server's catalog views beside it.
    void Open(string[] database)
    {
        db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = database[1], Pooling = false }.ToString());
        db.Open();
        // DB_ID here takes exactly one name argument; SQL Server's DB_ID() also accepts no
        // argument and then gives the current database's id, which this SQLite function cannot do.
        db.CreateFunction<string, int?>("DB_ID", name =>
        {
            int index = DatabaseIndex(name);
            return index < 0 ? null : index + 1;
        });
        using (var command = db.CreateCommand())
        {
            // Only two sys catalog tables exist, each with a handful of columns, against the many
            // views and columns of SQL Server's catalog.
            command.CommandText = @"
                ATTACH DATABASE ':memory:' AS sys;
                CREATE TABLE sys.databases (database_id INT, name NVARCHAR(128));
                CREATE TABLE sys.master_files (database_id INT, name NVARCHAR(128), physical_name NVARCHAR(260), type INT);
                CREATE TEMP VIEW INFORMATION_SCHEMA_TABLES AS
                    SELECT name AS TABLE_NAME FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%';
                CREATE TEMP VIEW INFORMATION_SCHEMA_COLUMNS AS
                    SELECT t.name AS TABLE_NAME, c.name AS COLUMN_NAME
                    FROM main.sqlite_master t JOIN pragma_table_info(t.name) c WHERE t.type = 'table';";
            command.ExecuteNonQuery();
        }
    }

    // Fills sys.databases and sys.master_files from the server's list of databases.
    void RefreshCatalog()
    {
        using (var command = db.CreateCommand())
        {
            command.CommandText = "DELETE FROM sys.databases; DELETE FROM sys.master_files;";
            command.ExecuteNonQuery();
            command.CommandText = @"
                INSERT INTO sys.databases VALUES (@id, @name);
                INSERT INTO sys.master_files VALUES (@id, @name, @data, 0), (@id, @name || '_log', @log, 1);";
            lock (Databases)
            {
                for (int i = 0; i < Databases.Count; i++)
                {
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@id", i + 1);
                    command.Parameters.AddWithValue("@name", Databases[i][0]);
                    command.Parameters.AddWithValue("@data", Databases[i][1]);
                    command.Parameters.AddWithValue("@log", Databases[i][2]);
                    command.ExecuteNonQuery();
                }
            }
        }
    }

    // RPC: only sp_executesql (ProcID 10), whose first parameter is the statement and the
    // second its parameter declarations; the others are the values, bound by name.
    string ReadExecuteSql(byte[] data)
    {
        int p = BitConverter.ToInt32(data, 0);
        if (BitConverter.ToUInt16(data, p) != 0xFFFF || BitConverter.ToUInt16(data, p + 2) != 10)
        {
            // Any other procedure call is refused, whereas SQL Server runs any stored procedure
            // sent by RPC.
            throw new NotSupportedException("Only sp_executesql is supported.");
        }
        p += 6;
        var values = new List<SqliteParameter>();
        while (p < data.Length)
        {
            string name = Encoding.Unicode.GetString(data, p + 1, data[p] * 2);
            p += 1 + data[p] * 2 + 1;
            values.Add(new SqliteParameter(name, ReadValue(data, ref p)));
        }
        parameters = values.Skip(2).ToList();
        return (string)values[0].Value;
    }

    // Reads one parameter's TYPE_INFO and value: the types SqlClient sends for int, bool,
    // DateTime, string, byte[] and DBNull.
    static object ReadValue(byte[] data, ref int p)
    {
        // Parameters of other types, such as decimal or float, throw here, though SQL Server
        // accepts them.
        byte type = data[p++];
        if (type == 0x26 || type == 0x68 || type == 0x6F)
        {
            int length = data[p + 1];
            p += 2 + length;
            int at = p - length;
            if (length == 0)
            {
                return DBNull.Value;
            }
            if (type == 0x68)
            {
                return data[at] != 0;
            }
            if (type == 0x6F)
            {
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data, at))
                    .AddTicks(BitConverter.ToUInt32(data, at + 4) * TimeSpan.TicksPerSecond / 300);
            }
            return BitConverter.ToInt32(data, at);
        }
        if (type != 0xE7 && type != 0xA5)
        {
            throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported.");
        }
        bool max = BitConverter.ToUInt16(data, p) == 0xFFFF;
        p += type == 0xE7 ? 7 : 2;
        var bytes = new MemoryStream();
        if (max)
        {
            // PLP: a total length (all ones for NULL), then chunks, each with its length,
            // up to a chunk of length 0.
            if (BitConverter.ToUInt64(data, p) == ulong.MaxValue)
            {
                p += 8;
                return DBNull.Value;
            }
            p += 8;
            for (int chunk; (chunk = BitConverter.ToInt32(data, p)) > 0; p += chunk)
            {
                p += 4;
                bytes.Write(data, p, chunk);
            }
            p += 4;
        }
        else
        {
            int length = BitConverter.ToUInt16(data, p);
            p += 2;
            if (length == 0xFFFF)
            {
                return DBNull.Value;
            }
            bytes.Write(data, p, length);
            p += length;
        }
        return type == 0xE7 ? Encoding.Unicode.GetString(bytes.ToArray()) : bytes.ToArray();
    }

    // Runs a batch or sp_executesql statement; the first error ends it, as an ERROR token.
    void RunRequest(string sql, byte done)
    {
        doneToken = done;
        ushort status = 0;
        try
        {
            // The first failing statement ends the whole batch, while in SQL Server many statement
            // errors, such as a constraint violation, leave the rest of the batch running.
            RunBatch(sql);
        }
        catch (Exception ex)
        {
            // Every failure is reported as error 50000 with severity 16 and the exception's
            // message, not with SQL Server's own error number for that failure.
            WriteError(50000, 16, ex.Message);
            status = 2;
        }
        if (done == 0xFF)
        {
            reply.Write((byte)0x79);
            reply.Write(0);
            WriteDone(0xFE, status, 0);
        }
        else
        {
            WriteDone(0xFD, status, 0);
        }
    }

    void RunBatch(string sql)
    {
        while (sql.Trim().Length > 0)
        {
            Match match = IfNotExists.Match(sql);
            if (match.Success)
            {
                // Inside BEGIN … END a statement may also end at a line break alone.
                if (!Exists(match.Groups["query"].Value))
                {
                    RunBatch(Regex.Replace(match.Groups["body"].Value, @"\n(?=\s*(CREATE|ALTER|DROP|INSERT|UPDATE|DELETE|SELECT)\b)", ";\n", RegexOptions.IgnoreCase));
                }
            }
            else
            {
                match = Statement.Match(sql);
                Execute(match.Groups["sql"].Value.Trim());
            }
            sql = sql.Substring(Math.Max(match.Length, 1));
        }
    }

    bool Exists(string query)
    {
        using (var command = Command("SELECT EXISTS " + query))
        {
            return (long)command.ExecuteScalar() == 1;
        }
    }

    void Execute(string sql)
    {
        Match create = CreateDatabase.Match(sql);
        if (create.Success)
        {
            string name = create.Groups["name"].Value.Replace("]]", "]");
            if (FindDatabase(name) != null)
            {
                throw new InvalidOperationException($"Database '{name}' already exists. Choose a different database name.");
            }
            string dataFile = create.Groups["data"].Value.Replace("''", "'");
            string logFile = create.Groups["log"].Value.Replace("''", "'");
            // An empty file is an empty SQLite database; an existing file is not overwritten.
            new FileStream(dataFile, FileMode.CreateNew).Dispose();
            new FileStream(logFile, FileMode.CreateNew).Dispose();
            // Only the name and the two file names are taken from CREATE DATABASE; options such as
            // SIZE or FILEGROWTH are ignored, where SQL Server applies them.
            AddDatabase(name, dataFile, logFile);
            WriteDone(doneToken, 1, 0);
            return;
        }
        // ALTER DATABASE … SET is accepted without any effect and without a DONE token, whereas
        // SQL Server changes the option.
        if (sql.Length == 0 || Regex.IsMatch(sql, @"^ALTER\s+DATABASE\b.*\bSET\b", Options))
        {
            return;
        }

        using (var command = Command(sql))
        using (var reader = command.ExecuteReader())
        {
            if (reader.FieldCount == 0)
            {
                WriteDone(doneToken, 0x11, Math.Max(reader.RecordsAffected, 0));
                return;
            }
            // COLMETADATA: each column's TDS type follows its declared type.
            var kinds = new char[reader.FieldCount];
            reply.Write((byte)0x81);
            reply.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                kinds[i] = Kind(reader.GetDataTypeName(i));
                reply.Write(0);
                reply.Write((ushort)1);
                switch (kinds[i])
                {
                    case 'I': reply.Write(new byte[] { 0x26, 4 }); break;
                    case 'B': reply.Write(new byte[] { 0x68, 1 }); break;
                    // Every date or time column goes out as datetime, with its 1/300-second
                    // precision, while SQL Server keeps date, time and datetime2 apart.
                    case 'D': reply.Write(new byte[] { 0x6F, 8 }); break;
                    case 'X': reply.Write(new byte[] { 0xA5, 0xFF, 0xFF }); break;
                    // Columns that are not integer, bit, date/time or binary, such as decimal or
                    // float, go out as nvarchar(max) text, unlike SQL Server, which reports each
                    // column's own type.
                    default: reply.Write(new byte[] { 0xE7, 0xFF, 0xFF }); reply.Write(Collation); break;
                }
                WriteBVarChar(reply, reader.GetName(i));
            }
            int rows = 0;
            while (reader.Read())
            {
                rows++;
                reply.Write((byte)0xD1);
                for (int i = 0; i < kinds.Length; i++)
                {
                    WriteValue(kinds[i], reader.GetValue(i));
                }
            }
            WriteDone(doneToken, 0x11, rows);
        }
    }

    // The T-SQL that SQLite lacks, rewritten by general rules; the rest passes as it is.
    SqliteCommand Command(string sql)
    {
        if (sql.Contains("sys.", StringComparison.OrdinalIgnoreCase))
        {
            RefreshCatalog();
        }
        sql = Regex.Replace(sql, @"\bINT\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)\s*PRIMARY\s+KEY\b", "INTEGER PRIMARY KEY AUTOINCREMENT", Options);
        sql = Regex.Replace(sql, @"\(\s*MAX\s*\)", "", Options);
        sql = Regex.Replace(sql, @"\bGETDATE\s*\(\s*\)", "(datetime('now', 'localtime'))", Options);
        sql = Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.", "temp.INFORMATION_SCHEMA_", Options);
        sql = Regex.Replace(sql, @"^\s*SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s(.*)$", "SELECT $2 LIMIT $1", Options);
        sql = Regex.Replace(sql, @"\s+OUTPUT\s+INSERTED\.(\w+)\s+(VALUES\s*\(.*)$", " $2 RETURNING $1", Options);
        SqliteCommand command = db.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddRange(parameters.Select(p => new SqliteParameter(p.ParameterName, p.Value)));
        return command;
    }

    static char Kind(string declaredType)
    {
        string type = declaredType.ToUpperInvariant();
        if (type == "BIT")
        {
            return 'B';
        }
        if (type.Contains("INT"))
        {
            return 'I';
        }
        if (type.Contains("DATE") || type.Contains("TIME"))
        {
            return 'D';
        }
        return type.Contains("BINARY") || type.Contains("BLOB") ? 'X' : 'N';
    }

    void WriteValue(char kind, object value)
    {
        if (value is DBNull)
        {
            // NULL: a zero length for the fixed-size types, the all-ones length for PLP.
            if (kind == 'N' || kind == 'X')
            {
                reply.Write(ulong.MaxValue);
            }
            else
            {
                reply.Write((byte)0);
            }
            return;
        }
        switch (kind)
        {
            case 'I':
                reply.Write((byte)4);
                reply.Write(Convert.ToInt32(value, CultureInfo.InvariantCulture));
                break;
            case 'B':
                reply.Write((byte)1);
                reply.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0);
                break;
            case 'D':
                // Days since 1900-01-01, then three-hundredths of a second since midnight.
                DateTime time = DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                reply.Write((byte)8);
                reply.Write((int)(time.Date - new DateTime(1900, 1, 1)).TotalDays);
                reply.Write((uint)(time.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond));
                break;
            default:
                byte[] bytes = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                // PLP: the total length, one chunk, and the terminating empty chunk.
                reply.Write((ulong)bytes.Length);
                if (bytes.Length > 0)
                {
                    reply.Write(bytes.Length);
                    reply.Write(bytes);
                }
                reply.Write(0);
                break;
        }
    }

    void WriteDone(byte token, ushort status, long rows)
    {
        reply.Write(token);
        reply.Write(status);
        reply.Write((ushort)0);
        reply.Write(rows);
    }

    void WriteError(int number, byte severity, string message)
    {
        WriteToken(0xAA, w =>
        {
            w.Write(number);
            w.Write((byte)1);
            w.Write(severity);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarChar(w, "SqlServer");
            WriteBVarChar(w, "");
            w.Write(1);
        });
    }

    // A token whose data starts with its own length as a USHORT.
    void WriteToken(byte token, Action<BinaryWriter> body)
    {
        var data = new MemoryStream();
        body(new BinaryWriter(data));
        reply.Write(token);
        reply.Write((ushort)data.Length);
        reply.Write(data.ToArray());
    }

    static void WriteBVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }
}
