/*
 * Defines the types the data-access layer shares: the platform and encryption enums, the provider
 * contract that PFTableDefinitions drives to list, create, drop and fill tables, and the records
 * that carry table definitions and copy results between those steps. PFSearchPattern turns a
 * wildcard table-name pattern into an anchored, case-insensitive regular expression. PFDatabase
 * only wraps a provider so that a source database can be passed around as one object.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;

using PFCollectionsObjects;

namespace PFDataAccessObjects
{
    #region Enums
    public enum DatabasePlatform
    {
        PocketPCSQLServerCE
    }

    public enum SQLCE35EncryptionMode
    {
        none,
        engine_default,
        platform_default,
        ppc2003_compatibility
    }
    #endregion

    #region Interfaces
    public interface IDatabaseProvider
    {
        DatabasePlatform DbPlatform { get; }
        string ConnectionString { get; set; }
        PFList<PFTableDef> GetTableList(String[] includePatterns, String[] excludePatterns);
        string BuildTableCreateStatement(DataTable dt);
        /// <summary>
        /// ConvertTableDefs calls this to get the destination full table name under newSchemaName,
        /// and uses the result as both TableFullName and the cloned DataTable's name.
        /// </summary>
        string RebuildFullTableName(PFTableDef tabDef, string newSchemaName);
        bool TableExists(PFTableDef td);
        bool DropTable(PFTableDef td);
        int RunNonQuery(string query);
        DataTable RunQueryDataTable(string sqlQuery, CommandType pCommandType);
        /// <summary>
        /// CopyTableDataFromTableDefs sets dt.TableName to the destination table's full name before
        /// passing the rows here.
        /// </summary>
        void ImportDataFromDataTable(DataTable dt);
    }

    public interface IDesktopDatabaseProvider
    {
    }
    #endregion

    #region Table definitions
    public class TableNameQualifiers
    {
        public string TableCatalog = String.Empty;
        public string TableSchema = String.Empty;
        public string TableName = String.Empty;
    }

    public class PFTableDef
    {
        public DatabasePlatform DbPlatform { get; set; }
        public string DbConnectionString { get; set; } = String.Empty;
        public string TableCreateStatement { get; set; } = String.Empty;
        public DataTable TableObject { get; set; }
        /// <summary>
        /// ConvertTableDefs also gives this name to the TableObject clone before building the
        /// create statement, so the statement and the copy step both use it.
        /// </summary>
        public string TableFullName { get; set; } = String.Empty;
        public string TableCatalog { get; set; } = String.Empty;
        public string TableOwner { get; set; } = String.Empty;
        public string TableName { get; set; } = String.Empty;
    }

    public class TableCopyDetails
    {
        public string SourceTableName { get; set; } = String.Empty;
        public string DestinationTableName { get; set; } = String.Empty;
        public int NumRowsCopied { get; set; }
        public string ErrorMessage { get; set; } = String.Empty;
    }

    /// <summary>
    /// Escaping first keeps every other character literal, and then only the escaped * and ? become
    /// wildcards. For example, "Cust*" escapes to "Cust\*" and becomes ^Cust.*$, which matches
    /// "customers" but not "MyCustomers". "Ord?" matches "Ord1" but not "Ord12".
    /// </summary>
    public class PFSearchPattern : Regex
    {
        // a * and ? table name pattern
        public PFSearchPattern(string pattern)
            : base("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase)
        {
        }
    }
    #endregion

    #region PFDatabase
    public class PFDatabase
    {
        private IDatabaseProvider _dbProvider = null;

        public PFDatabase(IDatabaseProvider dbProvider)
        {
            _dbProvider = dbProvider;
        }

        public IDatabaseProvider DbProvider
        {
            get { return _dbProvider; }
        }
    }
    #endregion
}
