// Stand-in for SQL Server, which cannot be had on this machine: the System.Data.SqlClient types that
// Galvelin.EntityFramework uses, handing the work on to SQLite (Microsoft.Data.Sqlite). The connection
// string is SQLite's ("Data Source=<file>"). Only the T-SQL forms that DbContext writes are turned into
// SQLite's: ISNULL, SET IDENTITY_INSERT, SCOPE_IDENTITY, OFFSET ... FETCH NEXT and '%' + @p + '%'.
using Microsoft.Data.Sqlite;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace System.Data.SqlClient
{
    public class SqlConnection : SqliteConnection
    {
        public SqlConnection(string connectionString) : base(connectionString)
        {
        }
        // Carries the connection's pending transaction, as SQLite's own commands do.
        public override SqliteCommand CreateCommand() => new SqlCommand(null, this) { Transaction = base.CreateCommand().Transaction };
    }

    public class SqlCommand : SqliteCommand
    {
        public SqlCommand(string query, SqlConnection connection) : base(query, connection)
        {
        }
        public override string CommandText
        {
            get => base.CommandText;
            // Unlike the real SqlCommand, which sends CommandText unchanged, this setter rewrites
            // it, so reading it back gives the SQLite text.
            set => base.CommandText = ToSqlite(value);
        }
        /// <summary>
        /// Hides rather than overrides, so only calls through a SqlCommand reference get the
        /// wrapper. Through DbCommand, or with a CommandBehavior, SQLite's own reader comes back,
        /// where the real SqlCommand always gives a SqlDataReader.
        /// </summary>
        public new SqlDataReader ExecuteReader() => new SqlDataReader(base.ExecuteReader());

        private static string ToSqlite(string query)
        {
            if (query == null)
            {
                return null;
            }
            query = Regex.Replace(query, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
            query = Regex.Replace(query, @"\bSET\s+IDENTITY_INSERT\s+\S+\s+(ON|OFF)\b", "", RegexOptions.IgnoreCase);
            query = Regex.Replace(query, @"\s+SELECT\s+CAST\(\s*SCOPE_IDENTITY\(\)", "; SELECT CAST(last_insert_rowid()", RegexOptions.IgnoreCase);
            query = Regex.Replace(query, @"\bOFFSET\s+(\d+)\s+ROWS\s+FETCH\s+NEXT\s+(\d+)\s+ROWS\s+ONLY\b", "LIMIT $2 OFFSET $1", RegexOptions.IgnoreCase);
            return Regex.Replace(query, @"'%'\s*\+\s*(@\w+)\s*\+\s*'%'", "'%' || $1 || '%'");
        }
    }

    /// <summary>
    /// Only the parameterless constructor exists here; the real SqlDataAdapter also takes a
    /// SqlCommand, or a query with a connection or connection string.
    /// </summary>
    public class SqlDataAdapter : DbDataAdapter
    {
    }

    // SqliteDataReader has no public constructor, so this wraps the reader that SQLite gives.
    public class SqlDataReader : DbDataReader
    {
        private readonly SqliteDataReader _reader;

        internal SqlDataReader(SqliteDataReader reader)
        {
            this._reader = reader;
        }
        public override int Depth => _reader.Depth;
        public override int FieldCount => _reader.FieldCount;
        public override bool HasRows => _reader.HasRows;
        public override bool IsClosed => _reader.IsClosed;
        public override int RecordsAffected => _reader.RecordsAffected;
        public override object this[int ordinal] => _reader[ordinal];
        public override object this[string name] => _reader[name];
        public override bool GetBoolean(int ordinal) => _reader.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => _reader.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => _reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => _reader.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => _reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => _reader.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => _reader.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => _reader.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => _reader.GetDouble(ordinal);
        public override IEnumerator GetEnumerator() => _reader.GetEnumerator();
        public override Type GetFieldType(int ordinal) => _reader.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => _reader.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => _reader.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => _reader.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => _reader.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => _reader.GetInt64(ordinal);
        public override string GetName(int ordinal) => _reader.GetName(ordinal);
        public override int GetOrdinal(string name) => _reader.GetOrdinal(name);
        public override string GetString(int ordinal) => _reader.GetString(ordinal);
        public override object GetValue(int ordinal) => _reader.GetValue(ordinal);
        public override int GetValues(object[] values) => _reader.GetValues(values);
        public override bool IsDBNull(int ordinal) => _reader.IsDBNull(ordinal);
        public override bool NextResult() => _reader.NextResult();
        public override bool Read() => _reader.Read();
        public override void Close() => _reader.Close();
        // As SQL Server without key info, no base table is named, so a DataSet may load two results of one table.
        public override DataTable GetSchemaTable()
        {
            var schema = _reader.GetSchemaTable();
            schema.Columns.Remove(SchemaTableColumn.BaseTableName);
            return schema;
        }
    }
}
