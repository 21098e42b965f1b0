// Part of the SQL Server stand-in (see Program.cs): runs T-SQL on SQLite, one database file <name>.db per database.
// It takes the forms that the data access layer and School.sql send: the dbo. prefix, N'..' literals,
// int IDENTITY(1,1), CREATE PROCEDURE (kept in the table __procs), CREATE FUNCTION of one RETURN expression
// (kept in __funcs), a batch that is only a procedure's name, GETDATE(), FORMAT(value, format, culture) and
// BACKUP DATABASE name TO DISK = 'file'. Foreign keys are enforced.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

record Table(string[] Names, char[] Kinds, List<object?[]> Rows);

class SqlError(int number, string message) : Exception(message)
{
    public int Number = number;
}

static class Sql
{
    const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    static readonly Regex CreateProc = new(@"^\s*CREATE\s+PROC(?:EDURE)?\s+(?:dbo\.)?(\w+)(.*?)\bAS\b(.*)$", Opt);
    /// <summary>
    /// Only a function whose body is a single RETURN expression is accepted; SQL Server also allows
    /// multi-statement and table-valued functions.
    /// </summary>
    static readonly Regex CreateFunc = new(@"^\s*CREATE\s+FUNCTION\s+(?:dbo\.)?(\w+)\s*\((.*?)\)\s*RETURNS\b.*?\bRETURN\b(.*?);?\s*(?:END)?\s*$", Opt);
    static readonly Regex Backup = new(@"^\s*BACKUP\s+DATABASE\s+\[?([^\]\s]+)\]?\s+TO\s+DISK\s*=\s*N?'((?:[^']|'')*)'", Opt);
    static readonly Regex ProcName = new(@"^\s*(?:EXEC(?:UTE)?\s+)?(?:dbo\.)?(\w+)\s*;?\s*$", Opt);

    public static string Folder = ".";

    public static SqliteConnection Open(string database, bool create)
    {
        var db = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(Folder, database + ".db"),
            Mode = create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
            Pooling = false,
        }.ToString());
        db.Open();
        Execute(db, "PRAGMA foreign_keys = ON; CREATE TABLE IF NOT EXISTS __procs (name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT);" +
                    " CREATE TABLE IF NOT EXISTS __funcs (name TEXT PRIMARY KEY, params TEXT, expr TEXT)", null);
        // GETDATE here returns text in the form yyyy-MM-dd HH:mm:ss.fff, whereas SQL Server
        // returns a datetime value.
        db.CreateFunction("GETDATE", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), false);
        db.CreateFunction("FORMAT", (object? value, string format, string culture) => Format(value, format, culture), false);
        foreach (var f in Execute(db, "SELECT name, params, expr FROM __funcs", null).Item1[0].Rows)
            Register(db, (string)f[0]!, (string)f[1]!, (string)f[2]!);
        return db;
    }

    static string? Format(object? value, string format, string culture)
    {
        var ci = CultureInfo.GetCultureInfo(culture);
        return value switch
        {
            string s => DateTime.Parse(s, CultureInfo.InvariantCulture).ToString(format, ci),
            long l => l.ToString(format, ci),
            double d => d.ToString(format, ci),
            _ => null,
        };
    }

    static void Register(SqliteConnection db, string name, string parameters, string expr)
    {
        var names = parameters.Split(',', StringSplitOptions.RemoveEmptyEntries);
        db.CreateFunction(name, (object?[] args) =>
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT " + Translate(expr);
            for (int i = 0; i < names.Length && i < args.Length; i++)
                cmd.Parameters.AddWithValue(names[i], args[i] ?? DBNull.Value);
            return cmd.ExecuteScalar();
        }, false);
    }

    static string Translate(string sql)
    {
        sql = Regex.Replace(sql, @"\bdbo\.", "", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bN'", "'");
        return Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", "INTEGER", RegexOptions.IgnoreCase);
    }

    public static string? ProcBody(SqliteConnection db, string name)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT body FROM __procs WHERE name = @n";
        cmd.Parameters.AddWithValue("@n", name);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>Runs one batch: its result sets and the count of rows it changed.</summary>
    public static (List<Table>, int) Run(SqliteConnection db, string sql, Dictionary<string, object?>? pars)
    {
        Match m;
        if ((m = CreateProc.Match(sql)).Success)
            return Execute(db, "INSERT OR REPLACE INTO __procs VALUES (@n, @b)",
                new() { ["@n"] = m.Groups[1].Value, ["@b"] = m.Groups[3].Value });
        if ((m = CreateFunc.Match(sql)).Success)
        {
            string parameters = string.Join(",", Regex.Matches(m.Groups[2].Value, @"@\w+").Select(p => p.Value));
            Register(db, m.Groups[1].Value, parameters, m.Groups[3].Value);
            return Execute(db, "INSERT OR REPLACE INTO __funcs VALUES (@n, @p, @e)",
                new() { ["@n"] = m.Groups[1].Value, ["@p"] = parameters, ["@e"] = m.Groups[3].Value });
        }
        if ((m = Backup.Match(sql)).Success)
        {
            string database = m.Groups[1].Value, file = m.Groups[2].Value.Replace("''", "'");
            if (!File.Exists(Path.Combine(Folder, database + ".db")))
                throw new SqlError(911, $"Database '{database}' does not exist.");
            // Any existing file is deleted and replaced by a SQLite copy of the database, whereas
            // SQL Server writes a backup set and by default appends it to an existing file.
            File.Delete(file);
            using var source = Open(database, false);
            using var target = new SqliteConnection("Data Source=" + file + ";Pooling=False");
            target.Open();
            source.BackupDatabase(target);
            return (new(), 0);
        }
        if ((m = ProcName.Match(sql)).Success && ProcBody(db, m.Groups[1].Value) is string body)
            return Run(db, body, pars);
        return Execute(db, Translate(sql), pars);
    }

    static (List<Table>, int) Execute(SqliteConnection db, string sql, Dictionary<string, object?>? pars)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var p in pars ?? new())
            cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
        var tables = new List<Table>();
        using var reader = cmd.ExecuteReader();
        do
        {
            if (reader.FieldCount == 0)
                continue;
            var names = new string[reader.FieldCount];
            var declared = new string[reader.FieldCount];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = reader.GetName(i);
                try { declared[i] = reader.GetDataTypeName(i); } catch (InvalidOperationException) { declared[i] = ""; }
            }
            var rows = new List<object?[]>();
            while (reader.Read())
            {
                var row = new object?[names.Length];
                reader.GetValues(row!);
                rows.Add(row);
            }
            tables.Add(new Table(names, declared.Select((d, i) => Kind(d, rows, i)).ToArray(), rows));
        } while (reader.NextResult());
        return (tables, Math.Max(reader.RecordsAffected, 0));
    }

    /// <summary>
    /// The type a column is sent as: I int, L bigint, B bit, F float, D datetime, S nvarchar; from the declared
    /// type, else (an expression) from the values.
    /// </summary>
    static char Kind(string declared, List<object?[]> rows, int i)
    {
        // Expression columns and SQLite's own type names take their type from the values. The same
        // query can therefore come back as int when it has rows and as nvarchar when it has none,
        // unlike SQL Server, which always sends the declared type.
        if (declared is "" or "INTEGER" or "REAL" or "TEXT" or "BLOB")
        {
            var values = rows.Select(r => r[i]).Where(v => v is not null and not DBNull).ToList();
            if (values.Count == 0) return 'S';
            if (values.All(v => v is long l && l is >= int.MinValue and <= int.MaxValue)) return 'I';
            if (values.All(v => v is long)) return 'L';
            if (values.All(v => v is long or double)) return 'F';
            return values.All(v => v is string s && Regex.IsMatch(s, @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d")) ? 'D' : 'S';
        }
        string d = declared.ToLowerInvariant();
        return d.Contains("bigint") ? 'L' : d.Contains("int") ? 'I' : d.Contains("bit") ? 'B'
            : d.Contains("date") || d.Contains("time") ? 'D'
            : d is "float" or "real" or "decimal" or "numeric" or "money" ? 'F' : 'S';
    }
}
