/*
 * Builds a SQL Server CE create table statement from a DataTable's schema. Each column becomes a
 * bracketed name, a SQL type chosen from its .NET type, and a null or not null clause taken from
 * AllowDBNull. A type outside the map stops the build with an exception that names the column and
 * the platform. The platform given at construction appears only in that message.
 */
using System;
using System.Data;
using System.Text;

namespace PFDataAccessObjects
{
    public class PFTableBuilder
    {
        #region private variables
        private DatabasePlatform _dbPlatform = DatabasePlatform.PocketPCSQLServerCE;
        private StringBuilder _msg = new StringBuilder();
        #endregion

        public PFTableBuilder(DatabasePlatform dbPlatform)
        {
            _dbPlatform = dbPlatform;
        }

        #region BuildTableCreateStatement
        /// <summary>
        /// Only names, types and nullability are emitted; no keys, defaults or identity. For
        /// example, table "Orders" with an Int32 "Id" (AllowDBNull false) and a String "Name" of
        /// MaxLength 50 gives: create table [Orders] ([Id] int not null, [Name] nvarchar(50) null).
        /// </summary>
        public string BuildTableCreateStatement(DataTable dt)
        {
            StringBuilder sql = new StringBuilder();

            sql.Append("create table [");
            // The whole TableName goes inside one pair of brackets; ConvertTableDefs sets it to
            // the destination full table name.
            sql.Append(dt.TableName);
            sql.Append("] (");

            for (int ictr = 0; ictr < dt.Columns.Count; ictr++)
            {
                DataColumn col = dt.Columns[ictr];
                if (ictr > 0)
                    sql.Append(", ");
                sql.Append("[");
                sql.Append(col.ColumnName);
                sql.Append("] ");
                sql.Append(GetColumnDataType(col));
                sql.Append(col.AllowDBNull ? " null" : " not null");
            }

            sql.Append(")");

            return sql.ToString();
        }
        #endregion

        #region GetColumnDataType
        private string GetColumnDataType(DataColumn col)
        {
            switch (col.DataType.FullName)
            {
                case "System.String":
                    // SQL Server CE character columns hold up to 4000 characters
                    return col.MaxLength > 0 && col.MaxLength <= 4000 ? "nvarchar(" + col.MaxLength.ToString() + ")" : "ntext";
                case "System.Char":
                    return "nchar(1)";
                case "System.Int32":
                    return "int";
                case "System.Int64":
                    return "bigint";
                case "System.Int16":
                    return "smallint";
                case "System.Byte":
                    return "tinyint";
                case "System.Boolean":
                    return "bit";
                case "System.DateTime":
                    return "datetime";
                case "System.Double":
                    return "float";
                case "System.Single":
                    return "real";
                case "System.Decimal":
                    // Every decimal column gets precision 28 and scale 10, whatever its source
                    // values.
                    return "numeric(28,10)";
                case "System.Guid":
                    return "uniqueidentifier";
                case "System.Byte[]":
                case "System.Char[]":
                    // Char arrays are stored as binary image columns, the same as byte arrays.
                    return "image";
                default:
                    // _msg is shared and cleared before each use.
                    _msg.Length = 0;
                    _msg.Append("Data type ");
                    _msg.Append(col.DataType.FullName);
                    _msg.Append(" of column ");
                    _msg.Append(col.ColumnName);
                    _msg.Append(" is not supported on ");
                    _msg.Append(_dbPlatform.ToString());
                    _msg.Append(".");
                    throw new System.Exception(_msg.ToString());
            }
        }
        #endregion
    }
}
