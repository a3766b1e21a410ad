// Stand-in for SQL Server Compact 3.5's System.Data.SqlServerCe, which no package registry serves and which
// does not run on this machine. It holds only the members that PFSQLServerCE35 calls and hands the work on to
// Microsoft.Data.Sqlite: the database is a real SQLite file named by the connection string's data source.
// No encryption: the password, encryption and size keywords of a connection string are accepted and not enforced.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Only Scrollable exists in this stub; SQL Server Compact's enum also has the None, Updatable,
    /// Sensitive and Insensitive flags.
    /// </summary>
    public enum ResultSetOptions
    {
        Scrollable
    }

    public class SqlCeException : DbException
    {
        public SqlCeException(string message, Exception innerException) : base(message, innerException)
        { }
    }

    #region SqlCeEngine
    public class SqlCeEngine
    {
        private string _connectionString;

        public SqlCeEngine(string connectionString)
        {
            _connectionString = connectionString;
        }

        public void CreateDatabase()
        {
            string path = SqlCeConnection.GetDataSource(_connectionString);
            if (File.Exists(path))
                throw new SqlCeException("The database file already exists: " + path, null);

            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = path;
            builder.Pooling = false;
            using (SqliteConnection conn = new SqliteConnection(builder.ToString()))
                conn.Open();
        }
    }
    #endregion

    #region SqlCeConnection
    public class SqlCeConnection : DbConnection
    {
        private string _connectionString = string.Empty;
        private SqliteConnection _conn = new SqliteConnection();

        internal SqliteConnection Inner
        {
            get { return _conn; }
        }

        internal static string GetDataSource(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            object dataSource;
            return builder.TryGetValue("data source", out dataSource) ? dataSource.ToString() : string.Empty;
        }

        public override string ConnectionString
        {
            get { return _connectionString; }
            set { _connectionString = value ?? string.Empty; }
        }

        public override string Database
        {
            get { return _conn.Database; }
        }

        public override string DataSource
        {
            get { return GetDataSource(_connectionString); }
        }

        public override string ServerVersion
        {
            get { return _conn.ServerVersion; }
        }

        public override ConnectionState State
        {
            get { return _conn.State; }
        }

        public override void Open()
        {
            string path = DataSource;
            if (!File.Exists(path))
                throw new SqlCeException("The database file cannot be found: " + path, null);

            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = path;
            builder.Mode = SqliteOpenMode.ReadWrite;
            builder.Pooling = false;
            _conn.ConnectionString = builder.ToString();
            SqlCeCommand.Run(() => { _conn.Open(); return 0; });
        }

        public override void Close()
        {
            _conn.Close();
        }

        public override void ChangeDatabase(string databaseName)
        {
            _conn.ChangeDatabase(databaseName);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return _conn.BeginTransaction(isolationLevel);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCeCommand(string.Empty, this);
        }
    }
    #endregion

    #region SqlCeCommand
    public class SqlCeCommand : DbCommand
    {
        // INFORMATION_SCHEMA.TABLES lists the user tables
        private static readonly Regex _informationSchemaTables = new Regex(@"\binformation_schema\.tables\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// Only INFORMATION_SCHEMA.TABLES is rewritten, to a subquery over sqlite_master that
        /// yields TABLE_NAME and TABLE_TYPE. SQL Server Compact also has other INFORMATION_SCHEMA
        /// views, such as COLUMNS and INDEXES, and queries naming them fail here.
        /// </summary>
        private const string _userTablesQuery = "(select name collate nocase as TABLE_NAME, 'TABLE' as TABLE_TYPE from sqlite_master where type = 'table' and substr(name, 1, 7) <> 'sqlite_')";

        private SqliteCommand _cmd = new SqliteCommand();
        private SqlCeConnection _connection;
        private string _commandText = string.Empty;
        private CommandType _commandType = CommandType.Text;

        public SqlCeCommand()
        { }

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        internal static T Run<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (SqliteException ex)
            {
                throw new SqlCeException(ex.Message, ex);
            }
        }

        #region Properties
        public override string CommandText
        {
            get { return _commandText; }
            set { _commandText = value ?? string.Empty; }
        }

        public override int CommandTimeout
        {
            get { return _cmd.CommandTimeout; }
            set { _cmd.CommandTimeout = value; }
        }

        public override CommandType CommandType
        {
            get { return _commandType; }
            set { _commandType = value; }
        }

        public override bool DesignTimeVisible
        {
            get { return _cmd.DesignTimeVisible; }
            set { _cmd.DesignTimeVisible = value; }
        }

        public override UpdateRowSource UpdatedRowSource
        {
            get { return _cmd.UpdatedRowSource; }
            set { _cmd.UpdatedRowSource = value; }
        }

        /// <summary>
        /// Hands out Microsoft.Data.Sqlite's parameter collection, where SQL Server Compact returns
        /// a SqlCeParameterCollection.
        /// </summary>
        public new SqliteParameterCollection Parameters
        {
            get { return _cmd.Parameters; }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return _cmd.Parameters; }
        }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
            set
            {
                _connection = (SqlCeConnection)value;
                _cmd.Connection = _connection == null ? null : _connection.Inner;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get { return _cmd.Transaction; }
            set { _cmd.Transaction = (SqliteTransaction)value; }
        }
        #endregion

        #region Execute
        private SqliteCommand Prepared()
        {
            // TableDirect reads the whole named table
            _cmd.CommandText = _commandType == CommandType.TableDirect
                ? "select * from [" + _commandText + "]"
                : _informationSchemaTables.Replace(_commandText, _userTablesQuery);
            return _cmd;
        }

        public override int ExecuteNonQuery()
        {
            return Run(() => Prepared().ExecuteNonQuery());
        }

        public override object ExecuteScalar()
        {
            return Run(() => Prepared().ExecuteScalar());
        }

        public new SqlCeDataReader ExecuteReader()
        {
            return (SqlCeDataReader)ExecuteDbDataReader(CommandBehavior.Default);
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return new SqlCeDataReader(Run(() => Prepared().ExecuteReader(behavior)), _cmd.Connection);
        }

        /// <summary>
        /// The options argument is ignored and a plain forward-only reader comes back, unlike SQL
        /// Server Compact, where Scrollable and Updatable give a result set that can move to any
        /// row and change rows in place.
        /// </summary>
        public SqlCeResultSet ExecuteResultSet(ResultSetOptions options)
        {
            return new SqlCeResultSet(Run(() => Prepared().ExecuteReader()), _cmd.Connection);
        }

        public override void Prepare()
        {
            Run(() => { Prepared().Prepare(); return 0; });
        }

        public override void Cancel()
        {
            _cmd.Cancel();
        }

        protected override DbParameter CreateDbParameter()
        {
            return _cmd.CreateParameter();
        }
        #endregion
    }
    #endregion

    #region SqlCeDataReader
    public class SqlCeDataReader : DbDataReader
    {
        // the .NET types of SQL Server Compact's column types
        private static readonly Dictionary<string, Type> _types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "nvarchar", typeof(string) }, { "nchar", typeof(string) }, { "ntext", typeof(string) },
            { "int", typeof(int) }, { "bigint", typeof(long) }, { "smallint", typeof(short) }, { "tinyint", typeof(byte) },
            { "bit", typeof(bool) }, { "datetime", typeof(DateTime) }, { "float", typeof(double) }, { "real", typeof(float) },
            { "numeric", typeof(decimal) }, { "money", typeof(decimal) }, { "uniqueidentifier", typeof(Guid) },
            { "image", typeof(byte[]) }, { "varbinary", typeof(byte[]) }
        };

        private SqliteDataReader _rdr;
        private SqliteConnection _conn;

        internal SqlCeDataReader(SqliteDataReader rdr, SqliteConnection conn)
        {
            _rdr = rdr;
            _conn = conn;
        }

        #region Schema
        public override Type GetFieldType(int ordinal)
        {
            // the declared type comes without its length
            Type type;
            return _types.TryGetValue(_rdr.GetDataTypeName(ordinal), out type) ? type : _rdr.GetFieldType(ordinal);
        }

        public override DataTable GetSchemaTable()
        {
            DataTable schema = _rdr.GetSchemaTable();

            foreach (DataRow row in schema.Rows)
            {
                int ordinal = (int)row["ColumnOrdinal"];
                Type type = GetFieldType(ordinal);
                row["DataType"] = type;

                // the length of nvarchar(n), nchar(n) and varbinary(n), from the column's declared type
                if ((type == typeof(string) || type == typeof(byte[])) && row["BaseTableName"] is string table)
                {
                    SqliteCommand cmd = new SqliteCommand("select type from pragma_table_info(@table) where name = @column", _conn);
                    cmd.Parameters.AddWithValue("@table", table);
                    cmd.Parameters.AddWithValue("@column", row["BaseColumnName"]);
                    Match size = Regex.Match(Convert.ToString(cmd.ExecuteScalar()), @"\(\s*(\d+)\s*\)");
                    if (size.Success)
                        row["ColumnSize"] = int.Parse(size.Groups[1].Value);
                }
            }

            return schema;
        }

        public override string GetDataTypeName(int ordinal)
        {
            return _rdr.GetDataTypeName(ordinal);
        }
        #endregion

        #region Values
        public override object GetValue(int ordinal)
        {
            if (_rdr.IsDBNull(ordinal))
                return DBNull.Value;

            Type type = GetFieldType(ordinal);
            if (type == typeof(bool))
                return _rdr.GetBoolean(ordinal);
            if (type == typeof(DateTime))
                return _rdr.GetDateTime(ordinal);
            if (type == typeof(decimal))
                return _rdr.GetDecimal(ordinal);
            if (type == typeof(Guid))
                return _rdr.GetGuid(ordinal);
            return Convert.ChangeType(_rdr.GetValue(ordinal), type, CultureInfo.InvariantCulture);
        }

        public override int GetValues(object[] values)
        {
            int count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++)
                values[i] = GetValue(i);
            return count;
        }

        public override object this[int ordinal]
        {
            get { return GetValue(ordinal); }
        }

        public override object this[string name]
        {
            get { return GetValue(GetOrdinal(name)); }
        }

        public override bool GetBoolean(int ordinal) { return _rdr.GetBoolean(ordinal); }
        public override byte GetByte(int ordinal) { return _rdr.GetByte(ordinal); }
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { return _rdr.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override char GetChar(int ordinal) { return _rdr.GetChar(ordinal); }
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { return _rdr.GetChars(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override DateTime GetDateTime(int ordinal) { return _rdr.GetDateTime(ordinal); }
        public override decimal GetDecimal(int ordinal) { return _rdr.GetDecimal(ordinal); }
        public override double GetDouble(int ordinal) { return _rdr.GetDouble(ordinal); }
        public override float GetFloat(int ordinal) { return _rdr.GetFloat(ordinal); }
        public override Guid GetGuid(int ordinal) { return _rdr.GetGuid(ordinal); }
        public override short GetInt16(int ordinal) { return _rdr.GetInt16(ordinal); }
        public override int GetInt32(int ordinal) { return _rdr.GetInt32(ordinal); }
        public override long GetInt64(int ordinal) { return _rdr.GetInt64(ordinal); }
        public override string GetString(int ordinal) { return _rdr.GetString(ordinal); }
        public override bool IsDBNull(int ordinal) { return _rdr.IsDBNull(ordinal); }
        #endregion

        #region Reading
        public override int FieldCount { get { return _rdr.FieldCount; } }
        public override int Depth { get { return _rdr.Depth; } }
        public override bool HasRows { get { return _rdr.HasRows; } }
        public override bool IsClosed { get { return _rdr.IsClosed; } }
        public override int RecordsAffected { get { return _rdr.RecordsAffected; } }
        public override string GetName(int ordinal) { return _rdr.GetName(ordinal); }
        public override int GetOrdinal(string name) { return _rdr.GetOrdinal(name); }
        public override bool Read() { return SqlCeCommand.Run(() => _rdr.Read()); }
        public override bool NextResult() { return SqlCeCommand.Run(() => _rdr.NextResult()); }
        public override void Close() { _rdr.Close(); }
        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }
        #endregion
    }

    /// <summary>
    /// Adds nothing to the reader, so the scrolling, reading at a position and row updating methods
    /// of SQL Server Compact's SqlCeResultSet are absent in this stub.
    /// </summary>
    public class SqlCeResultSet : SqlCeDataReader
    {
        internal SqlCeResultSet(SqliteDataReader rdr, SqliteConnection conn) : base(rdr, conn)
        { }
    }
    #endregion

    #region SqlCeDataAdapter
    public class SqlCeDataAdapter : DbDataAdapter
    {
        public SqlCeDataAdapter(SqlCeCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }
    }

    public class SqlCeCommandBuilder : DbCommandBuilder
    {
        public SqlCeCommandBuilder(SqlCeDataAdapter adapter)
        {
            QuotePrefix = "[";
            QuoteSuffix = "]";
            DataAdapter = adapter;
        }

        protected override string GetParameterName(int parameterOrdinal)
        {
            return "@p" + parameterOrdinal.ToString(CultureInfo.InvariantCulture);
        }

        protected override string GetParameterName(string parameterName)
        {
            return "@" + parameterName;
        }

        protected override string GetParameterPlaceholder(int parameterOrdinal)
        {
            return GetParameterName(parameterOrdinal);
        }

        protected override void ApplyParameterInfo(DbParameter parameter, DataRow row, StatementType statementType, bool whereClause)
        {
            // the builder sets Size 0, which SQLite takes as a length limit; SQLite takes the type from the value
            parameter.Size = -1;
        }

        protected override void SetRowUpdatingHandler(DbDataAdapter adapter)
        {
            // the insert command is taken with GetInsertCommand, so no RowUpdating handler is hooked
        }
    }
    #endregion
}
