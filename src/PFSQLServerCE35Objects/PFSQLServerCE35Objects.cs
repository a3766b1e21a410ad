/*
 * Wraps a SQL Server Compact 3.5 database file behind the shared provider interfaces. It keeps
 * connection settings in fields, turns them into a connection string, and runs text commands and
 * queries over one reused SqlCeConnection. Setting DatabasePath, DatabasePassword, EncryptionOn,
 * EncryptionMode or any max-size property rebuilds ConnectionString, while assigning
 * ConnectionString parses it back into those fields, so the two stay in step in both directions.
 * OpenConnection must run before the query and table methods, all of which use the shared
 * connection; CreateTable is the only method here that opens it on demand. Query results become
 * DataTables handed to PFDataProcessor or PFDataExporter, whose output comes back through
 * OutputResults and OutputResultsAsString to the returnResult and returnResultAsString events.
 */
using System;
using System.Data;
using System.Data.SqlServerCe;
using System.Data.Common;
using System.IO;
using System.Collections.Generic;
using System.Text;

using PFCollectionsObjects;
using PFTextObjects;
using PFDataAccessObjects;

namespace PFSQLServerCE35Objects
{
    /// <summary>
    /// Holds one SqlCeConnection and one SqlCeCommand for its whole life. The Command object it
    /// exposes is separate from the commands the Run, query and table methods create on the shared
    /// connection for each call.
    /// </summary>
    public class PFSQLServerCE35 : IDatabaseProvider, IDesktopDatabaseProvider
    {
        #region Constructors
        
		public PFSQLServerCE35()
		{}

		/// <summary>
		/// Setting DatabasePath through its property builds the connection string at once, so an
		/// object made this way is ready for OpenConnection without further setup.
		/// </summary>
		public PFSQLServerCE35(string databasePath)
		{
            DatabasePath = databasePath;
		}

        /// <summary>
        /// Each property assignment rebuilds the whole connection string from all current fields,
        /// so after both lines the string holds the data source and the database password.
        /// </summary>
        public PFSQLServerCE35(string databasePath, string databasePassword)
        {
            DatabasePath = databasePath;
            DatabasePassword = databasePassword;
        }

        #endregion Constructors
        
        #region Events
        /// <summary>
        /// Raised once for each row that PFDataProcessor reports back through OutputResults; when
        /// no handler is attached, nothing is raised and the rows go nowhere.
        /// </summary>
        public event ResultDelegate returnResult;
        /// <summary>
        /// Raised for each text line that PFDataExporter reports back through OutputResultsAsString
        /// during delimited or fixed-length extraction.
        /// </summary>
        public event ResultAsStringDelegate returnResultAsString;
        #endregion
        
        #region Delegates
        public delegate void ResultDelegate(DataColumnCollection columns, DataRow data, int tabNumber);
        public delegate void ResultAsStringDelegate(string outputLine, int tabNumber);
        #endregion

        #region Static Methods
        
        #region GetEncryptionMode
        /// <summary>
        /// Maps text to an encryption mode, accepting three spellings of each mode: joined
        /// CamelCase, spaced title case and spaced lower case. Matching is exact, so ENGINE
        /// DEFAULT, an empty string or null all reach the default branch and give engine_default.
        /// No branch throws, so an unknown value never surfaces as an error.
        /// </summary>
        public static SQLCE35EncryptionMode GetEncryptionMode(string encMode)
        {
            SQLCE35EncryptionMode isEncMode = SQLCE35EncryptionMode.engine_default;

            switch (encMode)
            {
                case "EngineDefault":
                    isEncMode = SQLCE35EncryptionMode.engine_default;
                    break;
                case "PlatformDefault":
                    isEncMode = SQLCE35EncryptionMode.platform_default;
                    break;
                case "PPC2003Compatibility":
                    isEncMode = SQLCE35EncryptionMode.ppc2003_compatibility;
                    break;
                    
                case "Engine Default":
                    isEncMode = SQLCE35EncryptionMode.engine_default;
                    break;
                case "Platform Default":
                    isEncMode = SQLCE35EncryptionMode.platform_default;
                    break;
                case "PPC2003 Compatibility":
                    isEncMode = SQLCE35EncryptionMode.ppc2003_compatibility;
                    break;
                    
                case "engine default":
                    isEncMode = SQLCE35EncryptionMode.engine_default;
                    break;
                case "platform default":
                    isEncMode = SQLCE35EncryptionMode.platform_default;
                    break;
                case "ppc2003 compatibility":
                    isEncMode = SQLCE35EncryptionMode.ppc2003_compatibility;
                    break;
                    
                default:
                    isEncMode = SQLCE35EncryptionMode.engine_default;
                    break;
            }

            return isEncMode;
        }
        #endregion

        #region GetEncryptionModeDescription
        /// <summary>
        /// Gives the inverse of GetEncryptionMode, in the lower-case spaced form that
        /// BuildConnectionString writes and ParseConnectionString reads back. none and any other
        /// value map to engine default, so none turns into engine_default after a round trip
        /// through the connection string.
        /// </summary>
        public static string GetEncryptionModeDescription(SQLCE35EncryptionMode encMode)
        {
            string isEncModeDescription = "engine default";

            switch (encMode)
            {
                case SQLCE35EncryptionMode.engine_default:
                    isEncModeDescription = "engine default";
                    break;
                case SQLCE35EncryptionMode.platform_default:
                    isEncModeDescription = "platform default";
                    break;
                case SQLCE35EncryptionMode.ppc2003_compatibility:
                    isEncModeDescription = "ppc2003 compatibility";
                    break;
                
                default:
                    isEncModeDescription = "engine default";
                    break;
            }

            return isEncModeDescription;
        }
        #endregion
        #endregion

        #region private variables

        /// <summary>
        /// _commandTimeout is copied into most per-call SqlCeCommand objects below as their
        /// CommandTimeout; it starts at 0.
        /// </summary>
        private bool _encryptionOn = false;
        private int _commandTimeout = 0;
        /// <summary>
        /// _msg is a reused buffer for exception text; each use first sets Length to 0 so an
        /// earlier message never leaks into a later one.
        /// </summary>
        private StringBuilder _msg = new StringBuilder();
        private StringBuilder _str = new StringBuilder();

	    #endregion


        #region Object Accessors

        #region class state
        private DatabasePlatform _dbPlatform = DatabasePlatform.PocketPCSQLServerCE;
        /// <summary>
        /// The three _default values are baseline sizes. BuildConnectionString writes a size key
        /// only when the current value differs from its baseline, and ParseConnectionString passes
        /// the baseline as the fallback when a size value is parsed.
        /// </summary>
        private int _defaultMaxDatabaseSize = 128;
        private int _defaultMaxBufferSize = 640;
        private int _defaultMaxTempFileSize = 128;
        private string _databasePath = String.Empty;
        private string _databasePassword = String.Empty;
        private SQLCE35EncryptionMode _encryptionMode = SQLCE35EncryptionMode.engine_default;
        /// <summary>
        /// The current sizes start equal to the baselines, so a freshly built object emits no size
        /// keys at all.
        /// </summary>
        private int _maxDatabaseSize = 128;
        private int _maxBufferSize = 640;
        private int _maxTempFileSize = 128;
        private string _connectionString = String.Empty;
        /// <summary>
        /// Shared list that GetConnectionStringKeyVals clears and refills on every read of
        /// ConnectionStringKeyVals.
        /// </summary>
        private PFKeyValueList<string, string> _connectionStringKeyVals = new PFKeyValueList<string, string>();
        /// <summary>
        /// The one connection for the object's lifetime; the settings setters never touch it, and
        /// its ConnectionString is copied in only by OpenConnection.
        /// </summary>
        private SqlCeConnection _conn = new SqlCeConnection();
        /// <summary>
        /// Only returned through Command; none of the methods here execute it.
        /// </summary>
        private SqlCeCommand _cmd = new SqlCeCommand();
        private CommandType _commandType = CommandType.Text;
        /// <summary>
        /// Used with _commandType by the parameterless Run and schema methods.
        /// </summary>
        private String _sqlQuery = string.Empty;
        #endregion

        #region DbPlatform
        public DatabasePlatform DbPlatform
        {
            get
            {
                // read only value
                return _dbPlatform;
            }
        }
        #endregion

        #region Connection
        /// <summary>
        /// Returned as the base DbConnection for callers written against the provider interface; it
        /// is the same object every query method runs on.
        /// </summary>
        public DbConnection Connection
        {
            get 
            {
                return _conn;
            }
        }
        #endregion

        #region Command
        public DbCommand Command
        {
            get 
            {
                return _cmd;
            }
        }
        #endregion

        #region CommandType
        /// <summary>
        /// The Run overloads that take a command type accept only Text. Any other value stored here
        /// makes the parameterless RunNonQuery, RunQueryDataReader, RunQueryDataTable and
        /// RunQueryDataSet throw.
        /// </summary>
        public CommandType CommandType
        {
            get
            {
                return _commandType;
            }
            set
            {
                _commandType = value;
            }
        }
        #endregion

        #region CommandTimeout
        public int CommandTimeout
        {
            get
            {
                return _commandTimeout;
            }
            set
            {
                _commandTimeout = 0;
            }
        }
        #endregion

        #region SQLQuery
        public string SQLQuery
        {
            get
            {
                return _sqlQuery;
            }
            set
            {
                _sqlQuery = value;
            }
        }
        #endregion
        
        #region DatabasePath
        /// <summary>
        /// This setter and the other settings setters below rebuild _connectionString from all
        /// current fields, so assignment order does not matter and the string reflects the latest
        /// values.
        /// </summary>
        public string DatabasePath
        {
            get
            {
                return _databasePath;
            }
            set
            {
                _databasePath = value;
                BuildConnectionString();
            }
        }
        #endregion

        #region DatabasePassword
        public string DatabasePassword
        {
            get
            {
                return _databasePassword;
            }
            set
            {
                _databasePassword = value;
                BuildConnectionString();
            }
        }
        #endregion

        #region EncryptionOn
        /// <summary>
        /// Turning this on adds the Encrypt and encryption mode keys; the code neither adds nor
        /// requires a password for it.
        /// </summary>
        public bool EncryptionOn
        {
            get
            {
                return _encryptionOn;
            }
            set
            {
                _encryptionOn = value;
                BuildConnectionString();
            }
        }
        #endregion

        #region EncryptionMode
        /// <summary>
        /// none may be stored here, but BuildConnectionString swaps it for engine_default whenever
        /// EncryptionOn is true.
        /// </summary>
        public SQLCE35EncryptionMode EncryptionMode
        {
            get
            {
                return _encryptionMode;
            }
            set
            {
                _encryptionMode = value;
                BuildConnectionString();
            }
        }
        #endregion

        #region MaxDatabaseSize
        public int MaxDatabaseSize
        {
            get
            {
                return _maxDatabaseSize;
            }
            set
            {
                _maxDatabaseSize = value;
                BuildConnectionString();
            }
        }
        #endregion

        #region MaxBufferSize
        public int MaxBufferSize
        {
            get
            {
                return _maxBufferSize;
            }
            set
            {
                _maxBufferSize = value;
                BuildConnectionString();
            }
        }
        #endregion

        #region MaxTempFileSize
        public int MaxTempFileSize
        {
            get
            {
                return _maxTempFileSize;
            }
            set
            {
                _maxTempFileSize = value;
                BuildConnectionString();
            }
        }
        #endregion

        #region ConnectionString
        /// <summary>
        /// Assigning here parses the text into the settings fields but keeps the assigned text as
        /// it is. The string is not rebuilt, so its key order, case and quoting stay as given until
        /// a settings setter runs.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                return _connectionString;
            }

            set
            {
                _connectionString = value;
                ParseConnectionString();
            }
        }
        #endregion

        #region ConnectionStringKeyVals
        /// <summary>
        /// Each read re-parses the current connection string into the one shared list, so a list
        /// taken earlier is cleared and refilled by the next read.
        /// </summary>
        public PFKeyValueList<string, string> ConnectionStringKeyVals
        {
            get
            {
                return GetConnectionStringKeyVals();
            }
        }
        #endregion
        
        #region IsConnected
        /// <summary>
        /// False when there is no connection object or its State is anything other than Open, such
        /// as Closed, Connecting or Broken.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                bool isConnected = false;

                if (_conn != null)
                {
                    if (_conn.State == ConnectionState.Open)
                    {
                        isConnected = true;
                    }
                }

                return isConnected;
            }
        }
        #endregion

        #region ParseConnectionString
        /// <summary>
        /// Resets path, password and encryption fields before parsing, so those keys, when missing
        /// from the new string, clear the old values. The three size fields are not reset and keep
        /// their previous values when their keys are absent. Setting fields directly, not through
        /// properties, avoids rebuilding the string being parsed.
        /// </summary>
        private void ParseConnectionString()
        {
            PFParseString pps = new PFParseString();
            String str = String.Empty;
            PFParseString.PFKeyValuePair kvp;

            _databasePath = String.Empty;
            _databasePassword = String.Empty;
            _encryptionOn = false;
            _encryptionMode = SQLCE35EncryptionMode.engine_default;

            if (_connectionString.Trim().Length > 0)
            {
                // parse out the components of the connection string

                pps.KeyType = PFParseString.PFArgumentKeyType.NameString;
                pps.Delimiters = ";";
                pps.StringToParse = _connectionString.Trim();

                // Walks the key/value pairs until the parser returns an empty key. Keys are
                // compared lower-cased, so Data Source and DATA SOURCE both match.
                kvp = pps.GetFirstKeyValue();

                while (kvp.Key != String.Empty)
                {
                    if (kvp.Key.ToLower() == "data source")
                    {
                        // Strips the single quotes BuildConnectionString puts around the value, so
                        // 'data.sdf' becomes data.sdf.
                        str = kvp.Value.TrimStart('\'').TrimEnd('\'');
                        _databasePath = str;
                    }
                    else if (kvp.Key.ToLower() == "database password")
                    {
                        str = kvp.Value.TrimStart('\'').TrimEnd('\'');
                        _databasePassword = str;
                    }
                    else if (kvp.Key.ToLower() == "encrypt")
                    {
                        // The string false is passed to the converter as the fallback for this
                        // flag.
                        _encryptionOn = PFTextProcessor.ConvertStringToBoolean(kvp.Value, "false");
                    }
                    else if (kvp.Key.ToLower() == "encryption mode")
                    {
                        str = kvp.Value.TrimStart('\'').TrimEnd('\'');
                        try
                        {
                            _encryptionMode = GetEncryptionMode(str);
                        }
                        catch
                        {
                            // Leaves the mode as none when the lookup throws.
                            _encryptionMode = SQLCE35EncryptionMode.none;
                        }
                    }
                    else if (kvp.Key.ToLower().Trim() == "max database size")
                    {
                        str = kvp.Value.TrimStart('\'').TrimEnd('\'').Trim();
                        // The baseline size is passed as the fallback; quotes and spaces are
                        // trimmed first, so ' 256 ' is handed over as 256.
                        _maxDatabaseSize = PFTextProcessor.ConvertStringToInt(str, _defaultMaxDatabaseSize);
                    }
                    else if (kvp.Key.ToLower().Trim() == "max buffer size")
                    {
                        str = kvp.Value.TrimStart('\'').TrimEnd('\'').Trim();
                        _maxBufferSize = PFTextProcessor.ConvertStringToInt(str, _defaultMaxBufferSize);
                    }
                    else if (kvp.Key.ToLower().Trim() == "temp file max size")
                    {
                        str = kvp.Value.TrimStart('\'').TrimEnd('\'').Trim();
                        _maxTempFileSize = PFTextProcessor.ConvertStringToInt(str, _defaultMaxTempFileSize);
                    }
                    else
                    {
                        // Unrecognised keys are skipped and change no setting.
                        str = String.Empty;
                    }

                    kvp = pps.GetNextKeyValue();
                }
            }
            else
            {
                _databasePath = String.Empty;
                _databasePassword = String.Empty;
                _encryptionOn = false;
                _encryptionMode = SQLCE35EncryptionMode.engine_default;
            }
        }
        #endregion

        #region BuildConnectionString
        /// <summary>
        /// Emits only keys with something to say: path and password when non-empty, the encryption
        /// keys when EncryptionOn is set, and each size only when it differs from its baseline. For
        /// example path data.sdf, password pw, EncryptionOn with platform_default and MaxBufferSize
        /// 1024 give data source='data.sdf';database password='pw';Encrypt=True;encryption
        /// mode='platform default';Max Buffer Size=1024;
        /// </summary>
        private String BuildConnectionString()
        {
            StringBuilder connStr = new StringBuilder();

            connStr.Length = 0;

            if (DatabasePath.Length > 0)
            {
                connStr.Append("data source=");
                // Quotes are added only where missing, so a value already wrapped in single quotes
                // is not quoted twice.
                if (!DatabasePath.StartsWith("'"))
                {
                    connStr.Append("'");
                }
                connStr.Append(DatabasePath);
                if (!DatabasePath.EndsWith("'"))
                {
                    connStr.Append("'");
                }
                connStr.Append(";");
            }

            if (DatabasePassword.Length > 0)
            {
                connStr.Append("database password=");
                if (!DatabasePassword.StartsWith("'"))
                {
                    connStr.Append("'");
                }
                connStr.Append(DatabasePassword);
                if (!DatabasePassword.EndsWith("'"))
                {
                    connStr.Append("'");
                }
                connStr.Append(";");
            }

            if (EncryptionOn == true)
            {
                connStr.Append("Encrypt=True");
                connStr.Append(";");

                connStr.Append("encryption mode='");
                // Replacing none through the property re-enters BuildConnectionString. That inner
                // call finishes and stores a full string, and this outer call then overwrites it
                // with the same content.
                if (EncryptionMode == SQLCE35EncryptionMode.none)
                {
                    EncryptionMode = SQLCE35EncryptionMode.engine_default;
                }
                connStr.Append(GetEncryptionModeDescription(EncryptionMode));
                connStr.Append("'");
                connStr.Append(";");
            }

            // With the baseline of 128, a MaxDatabaseSize of 128 adds nothing and 256 adds Max
            // Database Size=256;
            if (MaxDatabaseSize != _defaultMaxDatabaseSize)
            {
                connStr.Append("Max Database Size=");
                connStr.Append(MaxDatabaseSize.ToString());
                connStr.Append(";");
            }

            if (MaxBufferSize != _defaultMaxBufferSize)
            {
                connStr.Append("Max Buffer Size=");
                connStr.Append(MaxBufferSize.ToString());
                connStr.Append(";");
            }

            if (MaxTempFileSize != _defaultMaxTempFileSize)
            {
                // Written as Temp File Max Size, which ParseConnectionString matches lower-cased
                // as temp file max size, so the key survives a round trip.
                connStr.Append("Temp File Max Size=");
                connStr.Append(MaxTempFileSize.ToString());
                connStr.Append(";");
            }

            // Stored straight into the field rather than through ConnectionString, so the new
            // string is not parsed again.
            _connectionString = connStr.ToString();

            return connStr.ToString();
        }
        #endregion

        #region GetConnectionStringKeyVals
        /// <summary>
        /// Lists every pair as written in the connection string, including keys
        /// ParseConnectionString ignores. An empty or blank string yields an empty list.
        /// </summary>
        private PFKeyValueList<string, string> GetConnectionStringKeyVals()
        {
            PFParseString pps = new PFParseString();

            _connectionStringKeyVals.Clear();

            if (_connectionString.Trim().Length > 0)
            {
                // parse out the components of the connection string

                pps.KeyType = PFParseString.PFArgumentKeyType.NameString;
                pps.Delimiters = ";";
                pps.StringToParse = _connectionString.Trim();

                PFParseString.PFKeyValuePair kvp = pps.GetFirstKeyValue();

                while (kvp.Key != String.Empty)
                {
                    _connectionStringKeyVals.Add(new stKeyValuePair<string, string>(kvp.Key, kvp.Value));
                    kvp = pps.GetNextKeyValue();
                }
            }

            return _connectionStringKeyVals;
        }
        #endregion
        #endregion

        #region CreateDatabase
        /// <summary>
        /// The engine is built from the given string, not from this object's settings; the caller
        /// owns it, including its disposal.
        /// </summary>
        public SqlCeEngine GetSqlCeEngine(string connectionString)
        {
            SqlCeEngine eng = new SqlCeEngine(connectionString);

            // return the result
            return eng;
        }

        /// <summary>
        /// Creates a database by copying a template file. A missing template or an existing target
        /// throws before any copy, and File.Copy runs with overwrite set to false as well, so an
        /// existing file is never replaced. The result is true after the copy; failures come back
        /// as exceptions, not as false.
        /// </summary>
        public bool CreateDatabase(string databasePath, string pathToTemplateDatabase)
        {
            bool createDbResult = false;

            if (!File.Exists(pathToTemplateDatabase))
            {
                _msg.Length = 0;
                _msg.Append("Unable to find template database: ");
                _msg.Append(pathToTemplateDatabase);
                throw new System.Exception(_msg.ToString());
            }

            if (File.Exists(databasePath))
            {
                _msg.Length = 0;
                _msg.Append("Output database file aready exists:  ");
                _msg.Append(databasePath);
                _msg.Append(". You must first delete the existing file before creating a new file with the same name.");
                throw new System.Exception(_msg.ToString());
            }

            // create a new database from the template
            File.Copy(pathToTemplateDatabase, databasePath, false);

            createDbResult = true;

            // return the result
            return createDbResult;
        }

        /// <summary>
        /// Asks SqlCeEngine to create the database file named by connectionString, which must not
        /// exist yet. Any failure is rethrown, so the method either returns true or throws.
        /// </summary>
        public bool CreateDatabase(string connectionString)
        {
            bool createDbResult = false;

            // create a new database by passing a connection string that does not exist
            SqlCeEngine eng = new SqlCeEngine(connectionString);

            try
            {
                // create a new database
                eng.CreateDatabase();
                createDbResult = true;
            }
            catch (SqlCeException Ex)
            {
                createDbResult = false;
                throw Ex;
            }
            catch (System.Exception Ex)
            {
                createDbResult = false;
                throw Ex;
            }
            finally
            {
                eng = null;
            }

            // return the result
            return createDbResult;
        }
        #endregion

        #region CreateTable
        /// <summary>
        /// Builds and runs the create statement, discarding the script text.
        /// </summary>
        public bool CreateTable(DataTable dt)
        {
            string createScript = String.Empty;
            return this.CreateTable(dt, out createScript);
        }

        /// <summary>
        /// Builds the CREATE TABLE text from the DataTable's columns through PFTableBuilder, opens
        /// the shared connection if it is not already open, then executes the text. createScript is
        /// set before any database work, and a failure is rethrown, not reported as false.
        /// </summary>
        public bool CreateTable(DataTable dt, out string createScript)
        {
            bool createResult = true;
            string createTableString = string.Empty;

            try
            {
                // build the create string
                createTableString = BuildTableCreateStatement(dt);
                createScript = createTableString;

                // make sure the connection is open
                if (_conn.State != ConnectionState.Open)
                {
                    OpenConnection();
                }

                // create the table
                RunNonQuery(createTableString);
                createResult = true;
            }
            catch (SqlCeException Ex)
            {
                createResult = false;
                throw Ex;
            }
            catch (System.Exception Ex)
            {
                createResult = false;
                throw Ex;
            }

            // return the result
            return createResult;
        }

        /// <summary>
        /// The builder is made for PocketPCSQLServerCE, the fixed DbPlatform of this class.
        /// </summary>
        public string BuildTableCreateStatement(DataTable dt)
        {
            PFTableBuilder tc = new PFTableBuilder(this.DbPlatform);
            return tc.BuildTableCreateStatement(dt);
        }

        /// <summary>
        /// Reads one row of INFORMATION_SCHEMA.TABLES; only a TABLE_TYPE equal to TABLE in any
        /// letter case counts, which leaves out any other table type.
        /// </summary>
        public bool TypeIsUserTable(DataRow dr)
        {
            bool isUserTable = false;

            if (dr["TABLE_TYPE"].ToString().ToUpper() == "TABLE")
            {
                isUserTable = true;
            }

            return isUserTable;
        }

        /// <summary>
        /// No schema or catalog prefix is added; the bare TABLE_NAME serves as the full name.
        /// </summary>
        public string GetFullTableName(DataRow dr)
        {
            return (dr["TABLE_NAME"].ToString());
        }

        /// <summary>
        /// Catalog and schema are left empty because only TABLE_NAME is read from the row.
        /// </summary>
        public TableNameQualifiers GetTableNameQualifiers(DataRow dr)
        {
            TableNameQualifiers tnq = new TableNameQualifiers();

            tnq.TableCatalog = String.Empty;
            tnq.TableSchema = String.Empty;
            tnq.TableName = dr["TABLE_NAME"].ToString();

            return tnq;
        }

        /// <summary>
        /// newSchemaName is not applied; the result is always the definition's bare TableName.
        /// </summary>
        public string RebuildFullTableName(PFTableDef tabDef, string newSchemaName)
        {
            string newTableFullName = String.Empty;

            // SQL server CE does not support database owners or schemas at the moment

            newTableFullName = tabDef.TableName;

            return newTableFullName;
        }
        #endregion

        #region TableExists
        /// <summary>
        /// TableOwner is passed on, but the two-part overload below ignores it and matches by table
        /// name only.
        /// </summary>
        public bool TableExists(PFTableDef td)
        {
	        return TableExists(td.TableOwner, td.TableName);
        }
        public bool DropTable(PFTableDef td)
        {
            return DropTable(td.TableOwner, td.TableName);
        }

        /// <summary>
        /// Counts rows in INFORMATION_SCHEMA.TABLES whose name equals the bound parameter. A null
        /// name is sent as an empty string, counts 0 and gives false. The shared connection must
        /// already be open, since nothing here opens it.
        /// </summary>
        public bool TableExists(string tableName)
        {
            bool tabExists = false;
            StringBuilder sql = new StringBuilder();
            SqlCeDataReader rdr = null;
            int rows = -1;

            sql.Length = 0;
            sql.Append("select count(*) as NumRows from INFORMATION_SCHEMA.TABLES where TABLE_NAME = @tableName;");
            SqlCeCommand cmd = new SqlCeCommand(sql.ToString(), this._conn);
            cmd.CommandTimeout = this._commandTimeout;
            cmd.Parameters.AddWithValue("@tableName", tableName ?? String.Empty);
            rdr = cmd.ExecuteReader();

            // count(*) returns one row; rows stays -1 only if Read finds nothing, and -1 still
            // gives false.
            if (rdr.Read())
            {
                rows = Convert.ToInt32(rdr[0].ToString());
            }

            // The reader is closed before the result is worked out, so no open reader is left on
            // the shared connection.
            rdr.Close();

            if (rows > 0)
            {
                tabExists = true;
            }
            else
            {
                tabExists = false;
            }

            return tabExists;
        }

        /// <summary>
        /// Schema and catalog are dropped because the lookup matches on TABLE_NAME only.
        /// </summary>
        public bool TableExists(string schemaName, string tableName)
        {
            return TableExists(tableName);
        }

        public bool TableExists(string catalogName, string schemaName, string tableName)
        {
            return TableExists(tableName);
        }
        #endregion

        #region DropTable
        /// <summary>
        /// Returns true when the table is gone afterwards, including when it never existed. After
        /// the DROP it checks again, so a statement that ran but left the table in place reports
        /// false. The name goes into the SQL text as given, so it must be a name the engine
        /// accepts.
        /// </summary>
        public bool DropTable(string tableName)
        {
            bool dropTableResult = false;
            StringBuilder sql = new StringBuilder();

            if (this.TableExists(tableName))
            {
                sql.Length = 0;
                sql.Append("drop table ");
                sql.Append(tableName);
                sql.Append(";");

                RunNonQuery(sql.ToString());

                // verify that the table was dropped
                if (this.TableExists(tableName))
                {
                    dropTableResult = false;
                }
                else
                {
                    dropTableResult = true;
                }
            }
            else
            {
                dropTableResult = true;
            }

            return dropTableResult;
        }

        /// <summary>
        /// Schema and catalog are dropped; only the table name takes part.
        /// </summary>
        public bool DropTable(string schemaName, string tableName)
        {
            return DropTable(tableName);
        }

        public bool DropTable(string catalogName, string schemaName, string tableName)
        {
            return DropTable(tableName);
        }
        #endregion

        #region OpenConnection
        /// <summary>
        /// Copies the current ConnectionString into the shared connection on each call, so settings
        /// changed since the last open take effect on the next open. SqlCeConnection throws when
        /// Open is called on a connection that is already open.
        /// </summary>
        public void OpenConnection()
        {
            _conn.ConnectionString = ConnectionString;
            _conn.Open();
        }
        #endregion

        #region CloseConnection
        /// <summary>
        /// Closes only an open connection, so calling it twice or before any open does nothing.
        /// </summary>
        public void CloseConnection()
        {
            if (_conn.State == ConnectionState.Open)
            {
                _conn.Close();
            }
        }
        #endregion
        
        #region RunNonQuery
        /// <summary>
        /// Runs SQLQuery with the stored CommandType.
        /// </summary>
        public int RunNonQuery()
        {
            return RunNonQuery(this._sqlQuery, this._commandType);
        }

        /// <summary>
        /// Checks that the type is Text before running; StoredProcedure, for example, throws with
        /// StoredProcedure named in the message.
        /// </summary>
        public int RunNonQuery(string sqlText, CommandType pCommandType)
        {
            if (pCommandType != CommandType.Text)
            {
                _msg.Length = 0;
                _msg.Append("Only text commands accepted by this sql ce object. Invalid command type for this object: ");
                _msg.Append(pCommandType.ToString());
                throw new System.Exception(_msg.ToString());
            }

            return this.RunNonQuery(sqlText);
        }

        /// <summary>
        /// Executes on the shared connection and returns ExecuteNonQuery's count, which ADO.NET
        /// gives as -1 for statements other than INSERT, UPDATE and DELETE, such as CREATE or DROP
        /// TABLE.
        /// </summary>
        public int RunNonQuery(string query)
        {
            int rowsAffected = -1;

            SqlCeCommand cmd = new SqlCeCommand(query, this._conn);
            cmd.CommandTimeout = this._commandTimeout;
            rowsAffected = cmd.ExecuteNonQuery();

            return rowsAffected;
        }
        #endregion
        
        #region RunQueryDataReader
        /// <summary>
        /// Rejects an empty or blank SQLQuery before the command type is checked.
        /// </summary>
        public DbDataReader RunQueryDataReader()
        {
            if (_sqlQuery.Trim().Length == 0)
            {
                throw new System.Exception("You must specify a SQL query to execute.");
            }

            return RunQueryDataReader(this._sqlQuery, this._commandType);
        }

        public DbDataReader RunQueryDataReader(string sqlQuery, CommandType pCommandType)
        {
            if (pCommandType != CommandType.Text)
            {
                _msg.Length = 0;
                _msg.Append("Only text commands accepted by this sql ce object. Invalid command type for this object: ");
                _msg.Append(pCommandType.ToString());
                throw new System.Exception(_msg.ToString());
            }

            return this.RunQueryDataReader(sqlQuery);
        }

        /// <summary>
        /// The reader is returned open on the shared connection; the caller owns it and must close
        /// it.
        /// </summary>
        public DbDataReader RunQueryDataReader(string query)
        {
            SqlCeCommand cmd = new SqlCeCommand(query, this._conn);
            cmd.CommandTimeout = this._commandTimeout;
            SqlCeDataReader rdr = cmd.ExecuteReader();
            return rdr;
        }
        #endregion

        #region RunQueryResultset
        /// <summary>
        /// Returns a scrollable SqlCeResultSet over the shared connection; unlike the other query
        /// methods it leaves the command's timeout at its own default.
        /// </summary>
        public SqlCeResultSet RunQueryResultset(string query)
        {
            SqlCeCommand cmd = new SqlCeCommand(query, this._conn);
            cmd.CommandType = CommandType.Text;
            SqlCeResultSet rSet = cmd.ExecuteResultSet(ResultSetOptions.Scrollable);
            return rSet;
        }
        #endregion

        #region RunQueryDataTable
        public DataTable RunQueryDataTable()
        {
            return RunQueryDataTable(this._sqlQuery, this._commandType);
        }

        /// <summary>
        /// Only Text passes; the text overload then runs with the name query.
        /// </summary>
        public DataTable RunQueryDataTable(string sqlQuery, CommandType pCommandType)
        {
            if (pCommandType != CommandType.Text)
            {
                _msg.Length = 0;
                _msg.Append("Only text commands accepted by this sql ce object. Invalid command type for this object: ");
                _msg.Append(pCommandType.ToString());
                throw new System.Exception(_msg.ToString());
            }

            return this.RunQueryDataTable(sqlQuery, "query");
        }
        
        /// <summary>
        /// FillSchema runs before Fill, so the table first gets the source column types, lengths
        /// and key constraints, and Fill then loads rows under them. queryName does not set the
        /// table's name.
        /// </summary>
        public DataTable RunQueryDataTable(string query, string queryName)
        {
            SqlCeCommand cmd = new SqlCeCommand(query, this._conn);
            cmd.CommandType = CommandType.Text;
            cmd.CommandTimeout = _commandTimeout;

            DataTable dt2 = new DataTable();
            SqlCeDataAdapter da = new SqlCeDataAdapter(cmd);

            // get the schema for the query, too
            da.FillSchema(dt2, SchemaType.Source);
            da.Fill(dt2);

            return dt2;
        }
        #endregion
        
        #region GetQueryDataSchema
        public DataTable GetQueryDataSchema()
        {
            return GetQueryDataSchema(this._sqlQuery, this._commandType);
        }

        /// <summary>
        /// Runs FillSchema only, giving column definitions with no rows; the command always runs as
        /// Text and pCommandType is not checked.
        /// </summary>
        public DataTable GetQueryDataSchema(string sqlQuery, CommandType pCommandType)
        {
            SqlCeCommand cmd = new SqlCeCommand(sqlQuery, this._conn);
            cmd.CommandType = CommandType.Text;
            cmd.CommandTimeout = _commandTimeout;

            DataTable dt2 = new DataTable();
            SqlCeDataAdapter da = new SqlCeDataAdapter(cmd);
            
            // get the schema for the query, too
            da.FillSchema(dt2, SchemaType.Source);

            return dt2;
        }
        #endregion

        #region RunQueryDataSet
        public DataSet RunQueryDataSet()
        {
            return this.RunQueryDataSet(this._sqlQuery, this._commandType);
        }

        public DataSet RunQueryDataSet(string sqlQuery, CommandType pCommandType)
        {
            if (pCommandType != CommandType.Text)
            {
                _msg.Length = 0;
                _msg.Append("Only text commands accepted by this sql ce object. Invalid command type for this object: ");
                _msg.Append(pCommandType.ToString());
                throw new System.Exception(_msg.ToString());
            }

            return this.RunQueryDataset(sqlQuery, "query");
        }

        /// <summary>
        /// Fill runs first and creates the table named queryName in the DataSet; FillSchema then
        /// applies the source schema to that same named table.
        /// </summary>
        public DataSet RunQueryDataset(string query, string queryName)
        {
            SqlCeCommand cmd = new SqlCeCommand(query, this._conn);
            cmd.CommandType = CommandType.Text;
            cmd.CommandTimeout = _commandTimeout;

            DataSet ds = new DataSet();
            SqlCeDataAdapter da = new SqlCeDataAdapter(cmd);
            da.Fill(ds, queryName);

            // get the schema for the query, too
            da.FillSchema(ds, SchemaType.Source, queryName);

            return ds;
        }
        #endregion

        #region ConvertDataReaderToDataTable
        public DataTable ConvertDataReaderToDataTable(DbDataReader rdr)
        {
            return ConvertDataReaderToDataTable(rdr, "Table");
        }

        /// <summary>
        /// Builds a DataTable from the reader's schema table, then copies rows by position. Each
        /// schema row becomes a column with its name and type. IsUnique, AllowDBNull and
        /// IsAutoIncrement are read as booleans, and DBNull in any of them counts as false. A null
        /// schema table gives a table with no columns.
        /// </summary>
        public DataTable ConvertDataReaderToDataTable(DbDataReader rdr, string tableName)
        {
            // get the schema data for the table
            DataTable tab1 = rdr.GetSchemaTable();

            // create a new data table
            DataTable tab2 = new DataTable();
            tab2.TableName = tableName;

            // create a list for the columns
            List<DataColumn> cols = new List<DataColumn>();

            // add the columns to the new table
            if (tab1 != null)
            {
                foreach (DataRow myRow in tab1.Rows)
                {
                    // For each column, define an equivalent DataColumn
                    // object properties from the schema.
                    
                    DataColumn col = new DataColumn(Convert.ToString(myRow["ColumnName"]),(Type)myRow["DataType"]);
                    col.Unique = Convert.ToBoolean(myRow["IsUnique"] is System.DBNull ? false.ToString() : myRow["isUnique"]); 
                    col.AllowDBNull = Convert.ToBoolean(myRow["AllowDBNull"] is System.DBNull ? false.ToString() : myRow["AllowDBNull"]);
                    col.AutoIncrement = Convert.ToBoolean(myRow["IsAutoIncrement"] is System.DBNull ? false.ToString() : myRow["IsAutoIncrement"]);
                    
                    // add additional properties that will be required by SqlServerCE
                    if (col.DataType.FullName == "System.String")
                    {
                        // String columns take ColumnSize as MaxLength, so an nvarchar(50) column
                        // gets 50; other types get -1, which DataColumn treats as no limit.
                        col.MaxLength = (int) myRow["ColumnSize"];
                    }
                    else
                    {
                        col.MaxLength = -1;
                    }

                    // add the the list of columns
                    cols.Add(col);
                    // cols keeps the columns in schema order for the positional copy below.
                    tab2.Columns.Add(col);
                }
            }

            // Transfer the rows in the data reader to the data table
            while (rdr.Read())
            {
                // This loop reads the reader to its end, starting from wherever it stands, so rows
                // the caller already read are not included.
                DataRow row = tab2.NewRow();

                // populate each element of each row from the data stream using 
                // the column order specified in the schema
                for (int count = 0; count < cols.Count; count++)
                {
                    // Values are copied by ordinal, relying on the reader's columns coming in
                    // schema order. A column marked unique that receives a repeated value makes
                    // Rows.Add throw.
                    row[cols[count]] = rdr[count];
                }

                tab2.Rows.Add(row);
            }

            // return the results
            return tab2;
        }

        public static DataTable ConvertResultSetToDataTable(SqlCeResultSet res)
        {
            return ConvertResultSetToDataTable(res, "Table");
        }

        /// <summary>
        /// Same conversion as ConvertDataReaderToDataTable, but static and over a SqlCeResultSet,
        /// which it reads forward with Read until the end.
        /// </summary>
        public static DataTable ConvertResultSetToDataTable(SqlCeResultSet res, string tableName)
        {
            // get the schema data for the table
            DataTable tab1 = res.GetSchemaTable();

            // create a new data table
            DataTable tab2 = new DataTable();
            tab2.TableName = tableName;

            // create a list for the columns
            List<DataColumn> cols = new List<DataColumn>();

            // add the columns to the new table
            if (tab1 != null)
            {
                foreach (DataRow myRow in tab1.Rows)
                {
                    // For each column, define an equivalent DataColumn
                    // object properties from the schema.

                    DataColumn col = new DataColumn(Convert.ToString(myRow["ColumnName"]), (Type)myRow["DataType"]);
                    col.Unique = Convert.ToBoolean(myRow["IsUnique"] is System.DBNull ? false.ToString() : myRow["isUnique"]);
                    col.AllowDBNull = Convert.ToBoolean(myRow["AllowDBNull"] is System.DBNull ? false.ToString() : myRow["AllowDBNull"]);
                    col.AutoIncrement = Convert.ToBoolean(myRow["IsAutoIncrement"] is System.DBNull ? false.ToString() : myRow["IsAutoIncrement"]);

                    // add additional properties that will be required by SqlServerCE
                    if (col.DataType.FullName == "System.String")
                    {
                        col.MaxLength = (int)myRow["ColumnSize"];
                    }
                    else
                    {
                        col.MaxLength = -1;
                    }

                    // add the the list of columns
                    cols.Add(col);
                    tab2.Columns.Add(col);
                }
            }

            // Transfer the rows in the data reader to the data table
            while (res.Read())
            {
                DataRow row = tab2.NewRow();

                // populate each element of each row from the data stream using 
                // the column order specified in the schema
                for (int count = 0; count < cols.Count; count++)
                {
                    row[cols[count]] = res[count];
                }

                tab2.Rows.Add(row);
            }

            // return the results
            return tab2;
        }
        #endregion

        #region ProcessDataReader
        /// <summary>
        /// The whole reader is loaded into a table before processing, so memory grows with the size
        /// of the result.
        /// </summary>
        public void ProcessDataReader(DbDataReader rdr)
        {
            // get the data from the reader and put it in a data table for processing
            ProcessDataTable(ConvertDataReaderToDataTable(rdr));
        }
        /// <summary>
        /// The whole result set is loaded into a table before processing.
        /// </summary>
        public void ProcessResultSet(SqlCeResultSet res)
        {
            // get the data from the reader and put it in a data table for processing
            ProcessDataTable(ConvertResultSetToDataTable(res));
        }
        #endregion

        #region ProcessDataSet
        /// <summary>
        /// Tables go through ProcessDataTable in index order, and each one is processed with table
        /// number 1.
        /// </summary>
        public void ProcessDataSet(DataSet ds)
        {
            int intTnbr = 0;

            // loop through each of the tables in the dataset and process them
            // we do not pass in a tablename since we need the table number for parameters
            for (intTnbr = 0; intTnbr <= ds.Tables.Count - 1; intTnbr++)
            {
                ProcessDataTable(ds.Tables[intTnbr]);
            }
        }
        #endregion

        #region ProcessDataTable
        public void ProcessDataTable(DataTable tab)
        {
            // set the default table number
            ProcessDataTable(tab, 1);
        }
        /// <summary>
        /// A new PFDataProcessor is made for each call, and its returnResult is wired to
        /// OutputResults, so rows reach this object's returnResult event. tableNumber is not handed
        /// to the processor.
        /// </summary>
        private void ProcessDataTable(DataTable tab, int tableNumber)
        {
            // loop through the rows and output the results to the output window
            PFDataProcessor dp = new PFDataProcessor();
            dp.returnResult += new PFDataProcessor.ResultDelegate(OutputResults);
            dp.ProcessDataTable(tab);
        }
        #endregion

        #region ExtractDelimitedDataFromDataReader
        /// <summary>
        /// The reader is loaded into a table first, and the lines come back through
        /// returnResultAsString.
        /// </summary>
        public void ExtractDelimitedDataFromDataReader(DbDataReader rdr, string columnSeparator, string lineTerminator, bool columnNamesOnFirstLine)
        {
            // get the data from the reader and put it in a data table for processing
            ExtractDelimitedDataFromTable(ConvertDataReaderToDataTable(rdr), columnSeparator, lineTerminator, columnNamesOnFirstLine);
        }
        #endregion

        #region ExtractDelimitedDataFromResultSet
        /// <summary>
        /// The result set is loaded into a table first, then exported as delimited lines.
        /// </summary>
        public void ExtractDelimitedDataFromResultSet(SqlCeResultSet res, string columnSeparator, string lineTerminator, bool columnNamesOnFirstLine)
        {
            // get the data from the reader and put it in a data table for processing
            ExtractDelimitedDataFromTable(ConvertResultSetToDataTable(res), columnSeparator, lineTerminator, columnNamesOnFirstLine);
        }
        #endregion

        #region ExtractDelimitedDataFromDataSet
        /// <summary>
        /// Each table is exported on its own, in index order, with the same separator, terminator
        /// and header options.
        /// </summary>
        public void ExtractDelimitedDataFromDataSet(DataSet ds, string columnSeparator, string lineTerminator, bool columnNamesOnFirstLine)
        {
            int intTnbr = 0;

            // loop through each of the tables in the dataset and process them
            // we do not pass in a tablename since we need the table number for parameters
            for (intTnbr = 0; intTnbr <= ds.Tables.Count - 1; intTnbr++)
            {
                ExtractDelimitedDataFromTable(ds.Tables[intTnbr], columnSeparator, lineTerminator, columnNamesOnFirstLine);
            }
        }
        #endregion

        #region ExtractDelimitedDataFromTable
        /// <summary>
        /// Lines from the exporter come back through OutputResultsAsString and are raised on
        /// returnResultAsString.
        /// </summary>
        public void ExtractDelimitedDataFromTable(DataTable tab, string columnSeparator, string lineTerminator, bool columnNamesOnFirstLine)        
        {
            PFDataExporter dp = new PFDataExporter();
            dp.returnResultAsString += new PFDataExporter.ResultAsStringDelegate(OutputResultsAsString);
            dp.ExtractDelimitedDataFromTable(tab, columnSeparator, lineTerminator, columnNamesOnFirstLine);
        }
        #endregion

        #region ExtractFixedLengthDataFromReader
        /// <summary>
        /// The reader is loaded into a table first and then exported as fixed-length lines.
        /// </summary>
        public void ExtractFixedLengthDataFromDataReader(DbDataReader rdr, bool lineTerminator, bool columnNamesOnFirstLine, bool allowDataTruncation)
        {
            // get the data from the reader and put it in a data table for processing
            ExtractFixedLengthDataFromTable(ConvertDataReaderToDataTable(rdr), lineTerminator, columnNamesOnFirstLine, allowDataTruncation);
        }
        #endregion

        #region ExtractFixedLengthDataResultSet
        public void ExtractFixedLengthDataFromResultSet(SqlCeResultSet res, bool lineTerminator, bool columnNamesOnFirstLine, bool allowDataTruncation)
        {
            // get the data from the reader and put it in a data table for processing
            ExtractFixedLengthDataFromTable(ConvertResultSetToDataTable(res), lineTerminator, columnNamesOnFirstLine, allowDataTruncation);
        }
        #endregion

        #region ExtractFixedLengthDataFromDataSet
        /// <summary>
        /// Unlike the delimited DataSet path, the whole DataSet goes to the exporter in one call,
        /// not table by table.
        /// </summary>
        public void ExtractFixedLengthDataFromDataSet(DataSet ds, bool lineTerminator, bool columnNamesOnFirstLine, bool allowDataTruncation)
        {
            PFDataExporter dp = new PFDataExporter();
            dp.returnResultAsString += new PFDataExporter.ResultAsStringDelegate(OutputResultsAsString);
            dp.ExtractFixedLengthDataFromDataSet(ds, lineTerminator, columnNamesOnFirstLine, allowDataTruncation);
        }
        #endregion

        #region ExtractFixedLengthDataFromTable
        /// <summary>
        /// A new exporter is wired to OutputResultsAsString for each call, so lines reach
        /// returnResultAsString.
        /// </summary>
        public void ExtractFixedLengthDataFromTable(DataTable tab, bool lineTerminator, bool columnNamesOnFirstLine, bool allowDataTruncation)
        {
            // loop through the rows and output the results to the output window
            PFDataExporter dp = new PFDataExporter();
            dp.returnResultAsString += new PFDataExporter.ResultAsStringDelegate(OutputResultsAsString);
            dp.ExtractFixedLengthDataFromTable(tab, lineTerminator, columnNamesOnFirstLine, allowDataTruncation);
        }
        #endregion

        #region	OutputResults
		/// <summary>
		/// Forwards to returnResult when a handler is attached; with none, the rows are dropped.
		/// </summary>
		private void OutputResults(DataColumnCollection cols, DataRow data, int tableNumber)
		{
            // pass the results back to the calling application instead of outputting as would a console application
            if (returnResult != null)
            {
                returnResult(cols, data, tableNumber);
            }
		}
        #endregion
        #region	OutputResultsAsString
		/// <summary>
		/// Forwards to returnResultAsString when a handler is attached; with none, the lines are
		/// dropped.
		/// </summary>
		private void OutputResultsAsString(string outputLine, int tableNumber)
		{
            // pass the results back to the calling application instead of outputting as would a console application
            if (returnResultAsString != null)
            {
                returnResultAsString(outputLine, tableNumber);
            }
		}
        #endregion

        #region ImportDataFromDataTable
        /// <summary>
        /// Runs the import with 1 as the update batch size argument.
        /// </summary>
        public void ImportDataFromDataTable(DataTable dt)
        {
            this.ImportDataFromDataTable(dt, 1);
        }

        /// <summary>
        /// Appends the rows of dt to the existing database table named by dt.TableName. A
        /// TableDirect select opens that table, SqlCeCommandBuilder derives the INSERT from it, and
        /// rows copied into a clone of dt go through the adapter as Added rows. The adapter's batch
        /// size is set to 1 before Update, and AcceptChanges afterwards marks the clone's rows
        /// unchanged. dt's column names must match the target table's.
        /// </summary>
        public void ImportDataFromDataTable(DataTable dt, int updateBatchSize)
        {
            // initialize the select command
            SqlCeCommand selectCmd = new SqlCeCommand(dt.TableName, _conn);
            // TableDirect treats the command text as a table name, not SQL, so dt.TableName must
            // name an existing table.
            selectCmd.CommandType = CommandType.TableDirect;
            selectCmd.CommandTimeout = _commandTimeout;

            // create a new data table that we will 
            DataTable dbTable = dt.Clone();

            // initialize the local data adapter
            SqlCeDataAdapter daApp = new SqlCeDataAdapter(selectCmd);

            // change the char[] to bit so we can read in the data
            bool changesWereMade = FixColumnDataTypes(dt, dbTable);

            // assign the select command
            daApp.SelectCommand = selectCmd;

            // create the command builder for the insert command
            SqlCeCommandBuilder cmdBldr = new SqlCeCommandBuilder(daApp);

            // add the insert command to the data adapter
            daApp.InsertCommand = cmdBldr.GetInsertCommand();

            // add a reserved word check
            for (int ictr = 0; ictr < dt.Columns.Count; ictr++)
            {
                // Any column named value, in any case, stops the import with a DataException
                // before a single row is copied.
                if (dt.Columns[ictr].ColumnName.ToLower() == "value")
                {
                    _msg.Length = 0;
                    _msg.Append("Column name ");
                    _msg.Append(dt.Columns[ictr].ColumnName);
                    _msg.Append(" is invalid. Please choose another name for the column.");
                    throw new System.Data.DataException(_msg.ToString());
                }
            }

            // loop through the source table's rows and copy them to the destination
            if (!changesWereMade)
            {
                // Without char[] columns, each row's values are copied wholesale through ItemArray
                // into a new Added row of the clone.
                for (int rctr = 0; rctr < dt.Rows.Count; rctr++)
                {
                    DataRow dr1 = dt.Rows[rctr];
                    DataRow dr2 = dbTable.NewRow();
                    dr2.ItemArray = dr1.ItemArray;
                    dbTable.Rows.Add(dr2);
                }
            }
            else
            {
                // With char[] columns, rows are rebuilt cell by cell so those cells can be turned
                // into byte arrays.
                FixColumnDataValues(dt, dbTable);
            }

            // Must set batch size to 1 for Pocket PC version
            daApp.UpdateBatchSize = 1;

            // can only insert batch sizes larger than 1 in full desktop version
            daApp.Update(dbTable);
            // mark the records in the temp table as updated
            dbTable.AcceptChanges();

        }

        /// <summary>
        /// Changes each char[] column of the clone to byte[] and clears its default value, and
        /// returns whether any column changed. This works because the clone holds no rows yet: a
        /// DataColumn's type cannot change once the column holds data.
        /// </summary>
        private bool FixColumnDataTypes(System.Data.DataTable dt, System.Data.DataTable dbTable)
        {
            // v1.5.8 add fix for SQL Server CE datatype
            bool changesWereMade = false;

            for (int ictr = 0; ictr < dt.Columns.Count; ictr++)
            {
                if (dt.Columns[ictr].DataType.FullName == "System.Char[]")
                {
                        dbTable.Columns[ictr].DefaultValue = null;
                        dbTable.Columns[ictr].DataType = System.Type.GetType("System.Byte[]");
                        changesWereMade = true;
                }
            }

            return changesWereMade;
        }

        /// <summary>
        /// Builds one new clone row for each source row, converting char[] cells and copying every
        /// other cell as it is.
        /// </summary>
        private void FixColumnDataValues(System.Data.DataTable dt, System.Data.DataTable dbTable)
        {
            System.Data.DataRow dr2;
            char[] ca;
            string s1;
            byte[] b1;

            for (int rctr = 0; rctr < dt.Rows.Count; rctr++)
            {
                dr2 = dbTable.NewRow();

                for (int cctr = 0; cctr < dt.Columns.Count; cctr++)
                {
                    if (dt.Columns[cctr].DataType.FullName == "System.Char[]")
                    {
                        // A DBNull cell in a char[] column fails this cast and stops the import.
                        ca = (char[])dt.Rows[rctr][cctr];
                        s1 = new string(ca);
                        // Two bytes per char, because BlockCopy copies the UTF-16 code units raw:
                        // the chars A and B become 4 bytes, 0x41 0x00 0x42 0x00, on a
                        // little-endian machine.
                        b1 = new byte[s1.Length * 2];
                        System.Buffer.BlockCopy(s1.ToCharArray(), 0, b1, 0, b1.Length);
                        dr2[cctr] = b1;
                    }
                    else
                    {
                        dr2[cctr] = dt.Rows[rctr][cctr];
                    }
                }

                dbTable.Rows.Add(dr2);
            }
        }
        #endregion

        #region LoadXmlFileToDataTable
        /// <summary>
        /// Delegates to PFDataProcessor; this does not touch the database.
        /// </summary>
        public DataTable LoadXmlFileToDataTable(string filePath)
        {
            PFDataProcessor dp = new PFDataProcessor();
            return dp.LoadXmlFileToDataTable(filePath);
        }
        #endregion

        #region LoadXmlFileToDataSet
        public DataSet LoadXmlFileToDataSet(string filePath)
        {
            PFDataProcessor dp = new PFDataProcessor();
            return dp.LoadXmlFileToDataSet(filePath);
        }
        #endregion

        #region SaveDataReaderToXmlFile
        /// <summary>
        /// The reader is read fully into a table, and PFDataExporter then writes the XML.
        /// </summary>
        public void SaveDataReaderToXmlFile(DbDataReader rdr, string filePath)
        {
            DataTable tab1 = ConvertDataReaderToDataTable(rdr);
            this.SaveDataTableToXmlFile(tab1, filePath);
        }
        #endregion

        #region SaveDataReaderWithSchemaToXmlFile
        /// <summary>
        /// The reader is read fully into a table, which is written with its schema.
        /// </summary>
        public void SaveDataReaderWithSchemaToXmlFile(DbDataReader rdr, string filePath)
        {
            DataTable tab1 = ConvertDataReaderToDataTable(rdr);
            this.SaveDataTableWithSchemaToXmlFile(tab1, filePath);
        }
        #endregion

        #region SaveDataReaderToXmlSchemaFile
        /// <summary>
        /// The reader is read fully into a table, and only its schema is written.
        /// </summary>
        public void SaveDataReaderToXmlSchemaFile(DbDataReader rdr, string filePath)
        {
            DataTable tab1 = ConvertDataReaderToDataTable(rdr);
            this.SaveDataTableToXmlSchemaFile(tab1, filePath);
        }
        #endregion
        
        #region SaveResultSetToXmlFile
        /// <summary>
        /// The result set is read fully into a table before it is written.
        /// </summary>
        public void SaveResultSetToXmlFile(SqlCeResultSet res, string filePath)
        {
            DataTable tab1 = ConvertResultSetToDataTable(res);
            this.SaveDataTableToXmlFile(tab1, filePath);
        }
        #endregion
        
        #region SaveResultSetWithSchemaToXmlFile
        public void SaveResultSetWithSchemaToXmlFile(SqlCeResultSet res, string filePath)
        {
            DataTable tab1 = ConvertResultSetToDataTable(res);
            this.SaveDataTableWithSchemaToXmlFile(tab1, filePath);
        }
        #endregion
        
        #region SaveResultSetToXmlSchemaFile
        public void SaveResultSetToXmlSchemaFile(SqlCeResultSet res, string filePath)
        {
            DataTable tab1 = ConvertResultSetToDataTable(res);
            this.SaveDataTableToXmlSchemaFile(tab1, filePath);
        }
        #endregion

        #region SaveDataTableToXmlFile
        public void SaveDataTableToXmlFile(DataTable dt, string filePath)
        {
            PFDataExporter dp = new PFDataExporter();
            dp.ExportDataTableToXmlFile(dt, filePath);
        }
        #endregion

        #region SaveDataTableWithSchemaToXmlFile
        public void SaveDataTableWithSchemaToXmlFile(DataTable dt, string filePath)
        {
            PFDataExporter dp = new PFDataExporter();
            dp.ExportDataTableWithSchemaToXmlFile(dt, filePath);
        }
        #endregion

        #region SaveDataTableToXmlSchemaFile
        public void SaveDataTableToXmlSchemaFile(DataTable dt, string filePath)
        {
            PFDataExporter dp = new PFDataExporter();
            dp.ExportDataTableToXmlSchemaFile(dt, filePath);
        }
        #endregion

        #region SaveDataSetToXmlFile
        public void SaveDataSetToXmlFile(DataSet ds, string filePath)
        {
            PFDataExporter dp = new PFDataExporter();
            dp.ExportDataSetToXmlFile(ds, filePath);
        }
        #endregion

        #region SaveDataSetWithSchemaToXmlFile
        public void SaveDataSetWithSchemaToXmlFile(DataSet ds, string filePath)
        {
            PFDataExporter dp = new PFDataExporter();
            dp.ExportDataSetWithSchemaToXmlFile(ds, filePath);
        }
        #endregion

        #region SaveDataSetToXmlSchemaFile
        public void SaveDataSetToXmlSchemaFile(DataSet ds, string filePath)
        {
            PFDataExporter dp = new PFDataExporter();
            dp.ExportDataSetToXmlSchmaFile(ds, filePath);
        }
        #endregion

        #region GetTableList
        /// <summary>
        /// Passes null for both lists, which the overload turns into its default include and
        /// exclude patterns.
        /// </summary>
        public PFList<PFTableDef> GetTableList()
        {
            return GetTableList(null, null);
        }

        /// <summary>
        /// Lists user tables from INFORMATION_SCHEMA.TABLES, filters them by the include and
        /// exclude patterns, and builds one PFTableDef for each kept table. Pattern arrays are
        /// converted with * as the include default and an empty string as the exclude default.
        /// Needs the shared connection to be open.
        /// </summary>
        public PFList<PFTableDef> GetTableList(String[] includePatterns, String[] excludePatterns)
        {
            PFList<PFTableDef> tableDefColl = new PFList<PFTableDef>();
            DataTable dt = null;
            string allTablesQuery = "select * from information_schema.tables";
            // where 1=0 returns no rows but still carries the full column list, which is all the
            // schema step needs.
            string tableDefQuery = "select * from <tableName> where 1=0";
            PFTableDefinitions td = new PFTableDefinitions();
            PFSearchPattern[] includePatternsObjects = null;
            PFSearchPattern[] excludePatternsObjects = null;
            
            // convert the include patterns
            includePatternsObjects = td.GetSearchPatternRegexObjects(includePatterns, "*");

            // convert the exclude patterns
            excludePatternsObjects = td.GetSearchPatternRegexObjects(excludePatterns, String.Empty);

            // fill a data reader with the table list
            dt = RunQueryDataTable(allTablesQuery, "GetTablesSchema");

            // for each table create an object that has all the information for the table stored
            foreach (DataRow dr in dt.Rows)
            {
                // only process user tables - no system tables are processed
                if (this.TypeIsUserTable(dr))
                {

                    // A table is kept only when it matches the include set and does not match the
                    // exclude set.
                    String tabFullName = GetFullTableName(dr);

                    // process include and exclude pattern
                    if (!td.IsMatchToPattern(includePatternsObjects, tabFullName) ||
                        td.IsMatchToPattern(excludePatternsObjects, tabFullName))
                    {
                        // skip this table since it does not match the include condition
                        // or it matches the exclude condition
                        continue;
                    }

                    // get the table's schema
                    String tabDefQueryWithTabName = tableDefQuery.Replace("<tableName>", tabFullName);
                    // dt now holds the per-table schema result; the foreach still walks the rows
                    // of the first table, because it took that table's enumerator when the loop
                    // began.
                    dt = RunQueryDataTable(tabDefQueryWithTabName, "GetTabSchema");
                    // Naming the schema table after the source table lets
                    // BuildTableCreateStatement use that name in the create text.
                    dt.TableName = tabFullName;

                    // build the table create statement from the schema datatable
                    String tabCreateStmt = BuildTableCreateStatement(dt);

                    // save the data for the create table 
                    PFTableDef tabDef = new PFTableDef();
                    tabDef.DbPlatform = this.DbPlatform;
                    // Each definition records this object's platform and current connection
                    // string.
                    tabDef.DbConnectionString = this.ConnectionString;
                    tabDef.TableCreateStatement = tabCreateStmt;
                    tabDef.TableObject = dt;
                    tabDef.TableFullName = tabFullName;

                    // Catalog and owner come out empty, so TableExists and DropTable on these
                    // definitions match by name only.
                    TableNameQualifiers qualifiers = this.GetTableNameQualifiers(dr);
                    tabDef.TableCatalog = qualifiers.TableCatalog;
                    tabDef.TableOwner = qualifiers.TableSchema;
                    tabDef.TableName = qualifiers.TableName;

                    tableDefColl.Add(tabDef);
                }
            }

            return tableDefColl;
        }
        #endregion

        #region ConvertTableDefs
        public PFList<PFTableDef> ConvertTableDefs(PFList<PFTableDef> tableDefs, String newSchemaName)
        {
            PFTableDefinitions td = new PFTableDefinitions();
            // Hands the conversion to PFTableDefinitions with this object as the provider.
            return td.ConvertTableDefs(tableDefs, this, newSchemaName);
        }
        #endregion

        #region CreateTablesFromTableDefs
        public int CreateTablesFromTableDefs(PFList<PFTableDef> tableDefs)
        {
            // Runs with dropBeforeCreate set to false.
            return CreateTablesFromTableDefs(tableDefs, false);
        }

        public int CreateTablesFromTableDefs(PFList<PFTableDef> tableDefs, bool dropBeforeCreate)
        {
            PFTableDefinitions td = new PFTableDefinitions();
            // PFTableDefinitions does the work with this object as the target provider.
            return td.CreateTablesFromTableDefs(this, tableDefs, dropBeforeCreate);
        }
        #endregion

        #region CopyTableDataFromTableDefs
        public PFList<TableCopyDetails> CopyTableDataFromTableDefs(PFDatabase sourceDatabase,
                                                                   String newSchemaName,
                                                                   bool dropBeforeCreate)
        {
            // Passes null include and exclude lists to the full overload.
            return CopyTableDataFromTableDefs(sourceDatabase, null, null, newSchemaName, dropBeforeCreate);
        }

        public PFList<TableCopyDetails> CopyTableDataFromTableDefs(PFDatabase sourceDatabase, 
                                                                   String[] tableIncludePatterns, 
                                                                   String[] tableExcludePatterns, 
                                                                   String newSchemaName, 
                                                                   bool dropBeforeCreate)                                                                   
        {
            PFTableDefinitions td = new PFTableDefinitions();
            // The source database supplies the tables and this object is the destination;
            // patterns, schema name and dropBeforeCreate pass through unchanged.
            return td.CopyTableDataFromTableDefs(sourceDatabase, tableIncludePatterns, tableExcludePatterns, this, newSchemaName, dropBeforeCreate);
        }
        #endregion
    }
}
