/*
 * Copies tables between two providers. It matches table names against wildcard patterns, converts
 * source table definitions into destination ones, creates destination tables and copies rows.
 * CopyTableDataFromTableDefs lists the source tables, converts them all with ConvertTableDefs,
 * then for each table creates it, reads its rows with select * and imports them, recording one
 * TableCopyDetails per table. Destination definitions are paired with source ones by list
 * position, which holds because ConvertTableDefs adds exactly one converted definition per input,
 * in order.
 */
using System;
using System.Data;

using PFCollectionsObjects;

namespace PFDataAccessObjects
{
    public class PFTableDefinitions
    {
        #region Search patterns
        /// <summary>
        /// Example: {"Cust*","Ord?"} gives two regexes, and null patterns with default "*" give one
        /// regex, ^.*$, that matches every name. If patterns are empty and defaultPattern is null,
        /// .Length throws.
        /// </summary>
        public PFSearchPattern[] GetSearchPatternRegexObjects(String[] patterns, String defaultPattern)
        {
            // no patterns: the default alone; an empty default matches nothing
            if (patterns == null || patterns.Length == 0)
                patterns = defaultPattern.Length > 0 ? new String[] { defaultPattern } : new String[0];

            PFSearchPattern[] regexObjects = new PFSearchPattern[patterns.Length];
            for (int pctr = 0; pctr < patterns.Length; pctr++)
                regexObjects[pctr] = new PFSearchPattern(patterns[pctr]);

            return regexObjects;
        }

        /// <summary>
        /// Returns true at the first matching pattern; an empty array gives false.
        /// </summary>
        public bool IsMatchToPattern(PFSearchPattern[] patterns, String name)
        {
            foreach (PFSearchPattern pattern in patterns)
            {
                if (pattern.IsMatch(name))
                    return true;
            }
            return false;
        }
        #endregion

        #region ConvertTableDefs
        /// <summary>
        /// Builds new definitions and leaves the inputs unchanged. The owner becomes newSchemaName,
        /// while the catalog and short table name are kept. The platform and connection string come
        /// from the destination provider.
        /// </summary>
        public PFList<PFTableDef> ConvertTableDefs(PFList<PFTableDef> tableDefs, IDatabaseProvider provider, String newSchemaName)
        {
            PFList<PFTableDef> newTableDefs = new PFList<PFTableDef>();

            foreach (PFTableDef tabDef in tableDefs)
            {
                PFTableDef newTabDef = new PFTableDef();
                newTabDef.DbPlatform = provider.DbPlatform;
                newTabDef.DbConnectionString = provider.ConnectionString;
                newTabDef.TableFullName = provider.RebuildFullTableName(tabDef, newSchemaName);
                newTabDef.TableCatalog = tabDef.TableCatalog;
                newTabDef.TableOwner = newSchemaName;
                newTabDef.TableName = tabDef.TableName;
                // Clone copies the schema without the rows, so renaming it leaves the source
                // TableObject as it was. A null TableObject throws here.
                newTabDef.TableObject = tabDef.TableObject.Clone();
                // The rename must come first, so that a builder naming the table from
                // dt.TableName, as PFTableBuilder does, creates it under the destination full
                // name.
                newTabDef.TableObject.TableName = newTabDef.TableFullName;
                newTabDef.TableCreateStatement = provider.BuildTableCreateStatement(newTabDef.TableObject);
                newTableDefs.Add(newTabDef);
            }

            return newTableDefs;
        }
        #endregion

        #region CreateTablesFromTableDefs
        /// <summary>
        /// Counts only tables actually created. A table left in place because dropBeforeCreate is
        /// false is not counted. A provider exception stops the loop and propagates.
        /// </summary>
        public int CreateTablesFromTableDefs(IDatabaseProvider provider, PFList<PFTableDef> tableDefs, bool dropBeforeCreate)
        {
            int numTablesCreated = 0;

            foreach (PFTableDef tabDef in tableDefs)
            {
                if (CreateTableFromTableDef(provider, tabDef, dropBeforeCreate))
                    numTablesCreated++;
            }

            return numTablesCreated;
        }

        private bool CreateTableFromTableDef(IDatabaseProvider provider, PFTableDef tabDef, bool dropBeforeCreate)
        {
            // an existing table is kept unless it is to be dropped first
            if (provider.TableExists(tabDef))
            {
                if (!dropBeforeCreate)
                    return false;
                provider.DropTable(tabDef);
            }

            // The definition counts as created once RunNonQuery returns; its result is not
            // checked, so only a thrown exception signals failure.
            provider.RunNonQuery(tabDef.TableCreateStatement);
            return true;
        }
        #endregion

        #region CopyTableDataFromTableDefs
        public PFList<TableCopyDetails> CopyTableDataFromTableDefs(PFDatabase sourceDatabase, String[] tableIncludePatterns, String[] tableExcludePatterns,
                                                                   IDatabaseProvider destProvider, String newSchemaName, bool dropBeforeCreate)
        {
            PFList<TableCopyDetails> copyDetails = new PFList<TableCopyDetails>();
            IDatabaseProvider sourceProvider = sourceDatabase.DbProvider;
            // Applying the include and exclude patterns is left to the source provider.
            PFList<PFTableDef> sourceTableDefs = sourceProvider.GetTableList(tableIncludePatterns, tableExcludePatterns);
            // All tables are converted before any copy, so a conversion failure throws before the
            // loop and returns no details at all.
            PFList<PFTableDef> destTableDefs = ConvertTableDefs(sourceTableDefs, destProvider, newSchemaName);

            for (int tctr = 0; tctr < sourceTableDefs.Count; tctr++)
            {
                TableCopyDetails details = new TableCopyDetails();
                details.SourceTableName = sourceTableDefs[tctr].TableFullName;
                details.DestinationTableName = destTableDefs[tctr].TableFullName;

                // A failure is recorded in ErrorMessage with NumRowsCopied left at 0, and the loop
                // goes on to the next table. The destination table may already exist by then. A
                // table kept because dropBeforeCreate is false still receives the imported rows.
                try
                {
                    CreateTableFromTableDef(destProvider, destTableDefs[tctr], dropBeforeCreate);

                    // The source full name is placed into the SQL text as it stands, so it must be
                    // in a form the source provider accepts.
                    DataTable data = sourceProvider.RunQueryDataTable("select * from " + details.SourceTableName, CommandType.Text);
                    data.TableName = details.DestinationTableName;
                    destProvider.ImportDataFromDataTable(data);
                    // This counts the rows read from the source, not the rows the destination
                    // reports as inserted.
                    details.NumRowsCopied = data.Rows.Count;
                }
                catch (System.Exception ex)
                {
                    // Only the outer message is kept; inner exceptions' messages are not included.
                    details.ErrorMessage = ex.Message;
                }

                copyDetails.Add(details);
            }

            return copyDetails;
        }
        #endregion
    }
}
