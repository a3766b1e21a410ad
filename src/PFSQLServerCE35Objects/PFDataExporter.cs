/*
 * Turns DataTable and DataSet contents into delimited text, fixed-length text or XML files. The
 * text exporters build each line in a shared StringBuilder and hand it to subscribers of
 * returnResultAsString along with a table number. When requested, a header line of column names
 * comes first, followed by one line per row. No text is kept or returned, so output exists only
 * through the event. Fixed-length widths come from the column's type, or from its MaxLength for
 * other types, and are widened to fit the column name when a header is written. The XML exports
 * write straight to a file path and give an unnamed DataTable a name first.
 */
using System;
using System.Data;
using System.Text;

namespace PFDataAccessObjects
{
    public class PFDataExporter
    {
        #region Events
        /// <summary>
        /// Raised once per output line. tabNumber is 1 for a single table, or the table's 1-based
        /// position when a DataSet is exported.
        /// </summary>
        public event ResultAsStringDelegate returnResultAsString;
        #endregion

        #region Delegates
        public delegate void ResultAsStringDelegate(string outputLine, int tabNumber);
        #endregion

        #region private variables
        private StringBuilder _msg = new StringBuilder();
        /// <summary>
        /// Cleared and refilled for each line. The event receives a new string from ToString, so a
        /// handler may keep it after the next line is built.
        /// </summary>
        private StringBuilder _str = new StringBuilder();
        /// <summary>
        /// Used for columns whose type has no fixed width in the switch and whose MaxLength is not
        /// positive.
        /// </summary>
        private int _defaultColumnWidth = 255;
        #endregion

        #region ExtractDelimitedDataFromTable
        /// <summary>
        /// Values are written as their ToString text without quoting, so a separator inside a value
        /// reads as a column break. A DBNull value writes as an empty field. The terminator ends
        /// every line, the header included.
        /// </summary>
        public void ExtractDelimitedDataFromTable(DataTable tab, string columnSeparator, string lineTerminator, bool columnNamesOnFirstLine)
        {
            if (columnNamesOnFirstLine)
            {
                _str.Length = 0;
                for (int cctr = 0; cctr < tab.Columns.Count; cctr++)
                {
                    // The separator goes only between columns, so three columns give "a,b,c" with
                    // no trailing separator.
                    if (cctr > 0)
                        _str.Append(columnSeparator);
                    _str.Append(tab.Columns[cctr].ColumnName);
                }
                _str.Append(lineTerminator);
                OutputResultAsString(_str.ToString(), 1);
            }

            foreach (DataRow row in tab.Rows)
            {
                _str.Length = 0;
                for (int cctr = 0; cctr < tab.Columns.Count; cctr++)
                {
                    if (cctr > 0)
                        _str.Append(columnSeparator);
                    _str.Append(row[cctr].ToString());
                }
                _str.Append(lineTerminator);
                OutputResultAsString(_str.ToString(), 1);
            }
        }
        #endregion

        #region ExtractFixedLengthDataFromTable
        public void ExtractFixedLengthDataFromTable(DataTable tab, bool lineTerminator, bool columnNamesOnFirstLine, bool allowDataTruncation)
        {
            // The public overload always reports table number 1.
            ExtractFixedLengthDataFromTable(tab, lineTerminator, columnNamesOnFirstLine, allowDataTruncation, 1);
        }

        private void ExtractFixedLengthDataFromTable(DataTable tab, bool lineTerminator, bool columnNamesOnFirstLine, bool allowDataTruncation, int tableNumber)
        {
            // Widths are fixed once per table from the schema, not from the data. For example, an
            // Int32 column named "CustomerIdentifier" (18 characters) gets max(11, 18) = 18 when a
            // header is written, and 11 otherwise.
            int[] widths = new int[tab.Columns.Count];

            for (int cctr = 0; cctr < tab.Columns.Count; cctr++)
            {
                widths[cctr] = GetFixedLengthColumnWidth(tab.Columns[cctr]);
                if (columnNamesOnFirstLine)
                    widths[cctr] = Math.Max(widths[cctr], tab.Columns[cctr].ColumnName.Length);
            }

            if (columnNamesOnFirstLine)
            {
                _str.Length = 0;
                // Fixed-length lines have no separator between columns; each name or value fills
                // exactly its width.
                for (int cctr = 0; cctr < tab.Columns.Count; cctr++)
                    _str.Append(tab.Columns[cctr].ColumnName.PadRight(widths[cctr]));
                // Without a line terminator, the records reach the event with no newline, so the
                // receiver must separate them itself.
                if (lineTerminator)
                    _str.Append(Environment.NewLine);
                OutputResultAsString(_str.ToString(), tableNumber);
            }

            foreach (DataRow row in tab.Rows)
            {
                _str.Length = 0;
                for (int cctr = 0; cctr < tab.Columns.Count; cctr++)
                {
                    string val = row[cctr].ToString();
                    // Example: a string column with MaxLength 10 holding a 12-character value
                    // throws unless truncation is allowed. When it is allowed, only the first 10
                    // characters are kept.
                    if (val.Length > widths[cctr])
                    {
                        if (!allowDataTruncation)
                        {
                            _msg.Length = 0;
                            _msg.Append("Value in column ");
                            _msg.Append(tab.Columns[cctr].ColumnName);
                            _msg.Append(" is longer than the column's length of ");
                            _msg.Append(widths[cctr].ToString());
                            _msg.Append(" and data truncation is not allowed: ");
                            _msg.Append(val);
                            // Throwing stops the export partway through the table; lines already
                            // raised have been delivered and are not taken back.
                            throw new System.Exception(_msg.ToString());
                        }
                        val = val.Substring(0, widths[cctr]);
                    }
                    _str.Append(val.PadRight(widths[cctr]));
                }
                if (lineTerminator)
                    _str.Append(Environment.NewLine);
                OutputResultAsString(_str.ToString(), tableNumber);
            }
        }

        /// <summary>
        /// Widths count the characters in each type's text. Int32.MinValue prints as "-2147483648"
        /// (11), Int16 -32768 as 6, Int64.MinValue as 20, Byte 255 as 3 and "False" as 5.
        /// </summary>
        private int GetFixedLengthColumnWidth(DataColumn col)
        {
            switch (col.DataType.FullName)
            {
                case "System.Boolean":
                    return 5;
                case "System.Byte":
                    return 3;
                case "System.Int16":
                    return 6;
                case "System.Int32":
                    return 11;
                case "System.Int64":
                    return 20;
                case "System.Single":
                    return 15;
                case "System.Double":
                    return 25;
                case "System.Decimal":
                case "System.DateTime":
                    return 30;
                case "System.Guid":
                    return 36;
                // DataColumn.MaxLength is -1 unless it is set, hence the test for a positive
                // value. This branch also takes types such as Char and Byte[].
                default:
                    // character columns have their length; text of unlimited length gets the default width
                    return col.MaxLength > 0 ? col.MaxLength : _defaultColumnWidth;
            }
        }
        #endregion

        #region ExtractFixedLengthDataFromDataSet
        public void ExtractFixedLengthDataFromDataSet(DataSet ds, bool lineTerminator, bool columnNamesOnFirstLine, bool allowDataTruncation)
        {
            // Tables are numbered from 1 in DataSet order, and each table gets its own header line
            // when one is requested.
            for (int tctr = 0; tctr < ds.Tables.Count; tctr++)
            {
                ExtractFixedLengthDataFromTable(ds.Tables[tctr], lineTerminator, columnNamesOnFirstLine, allowDataTruncation, tctr + 1);
            }
        }
        #endregion

        #region OutputResultAsString
        private void OutputResultAsString(string outputLine, int tableNumber)
        {
            // With no subscriber the line is dropped. The export still runs and can still throw on
            // truncation, but it produces nothing.
            if (returnResultAsString != null)
            {
                returnResultAsString(outputLine, tableNumber);
            }
        }
        #endregion

        #region Xml exports
        /// <summary>
        /// Writes data only. Reading the file back through a DataSet infers the columns from the
        /// XML, so their original types are not restored.
        /// </summary>
        public void ExportDataTableToXmlFile(DataTable dt, string filePath)
        {
            NameTable(dt).WriteXml(filePath);
        }

        /// <summary>
        /// The inline schema lets a later ReadXml restore the column types along with the data.
        /// </summary>
        public void ExportDataTableWithSchemaToXmlFile(DataTable dt, string filePath)
        {
            NameTable(dt).WriteXml(filePath, XmlWriteMode.WriteSchema);
        }

        public void ExportDataTableToXmlSchemaFile(DataTable dt, string filePath)
        {
            NameTable(dt).WriteXmlSchema(filePath);
        }

        public void ExportDataSetToXmlFile(DataSet ds, string filePath)
        {
            ds.WriteXml(filePath);
        }

        public void ExportDataSetWithSchemaToXmlFile(DataSet ds, string filePath)
        {
            ds.WriteXml(filePath, XmlWriteMode.WriteSchema);
        }

        public void ExportDataSetToXmlSchmaFile(DataSet ds, string filePath)
        {
            ds.WriteXmlSchema(filePath);
        }

        /// <summary>
        /// Renames the caller's own DataTable rather than a copy, so the table keeps the name
        /// "Table" after the export.
        /// </summary>
        private static DataTable NameTable(DataTable dt)
        {
            // a DataTable is written to XML under its name, so an unnamed table gets one
            if (dt.TableName.Length == 0)
                dt.TableName = "Table";
            return dt;
        }
        #endregion
    }
}
