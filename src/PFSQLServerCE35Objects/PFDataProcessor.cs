/*
 * Passes DataTable rows to a subscriber one at a time, and loads XML files into a DataSet or
 * DataTable. ProcessDataTable raises returnResult once per row with the table's column collection
 * and table number 1, and does nothing when no one has subscribed. The loaders read the file
 * through a DataSet.
 */
using System;
using System.Data;

namespace PFDataAccessObjects
{
    public class PFDataProcessor
    {
        #region Events
        public event ResultDelegate returnResult;
        #endregion

        #region Delegates
        public delegate void ResultDelegate(DataColumnCollection columns, DataRow data, int tabNumber);
        #endregion

        #region ProcessDataTable
        public void ProcessDataTable(DataTable tab)
        {
            // pass each row back to the calling application
            foreach (DataRow row in tab.Rows)
            {
                if (returnResult != null)
                {
                    returnResult(tab.Columns, row, 1);
                }
            }
        }
        #endregion

        #region LoadXmlFileToDataTable
        /// <summary>
        /// A file that yields no table makes Tables[0] throw IndexOutOfRangeException. When the
        /// file holds several tables, only the first is returned.
        /// </summary>
        public DataTable LoadXmlFileToDataTable(string filePath)
        {
            // a DataSet reads files with or without a schema; a DataTable needs one
            return LoadXmlFileToDataSet(filePath).Tables[0];
        }
        #endregion

        #region LoadXmlFileToDataSet
        public DataSet LoadXmlFileToDataSet(string filePath)
        {
            DataSet ds = new DataSet();
            ds.ReadXml(filePath);
            return ds;
        }
        #endregion
    }
}
