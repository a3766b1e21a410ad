/*
 * Runs a demo in a fresh temp folder. It zips a folder tree of two text files, prints the
 * archive's entries and extracts them. It then creates a SQL Server Compact database and builds a
 * People table from a DataTable's columns. It fills the table with the DataTable's rows and prints
 * the sorted rows as comma-delimited text before deleting the whole folder.
 */
using System;
using System.Data;
using System.IO;

using PFFileSystemObjects;
using PFSQLServerCE35Objects;

namespace Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // The GUID in "N" format (32 hex digits, no dashes) gives each run its own folder, so
            // the recursive delete at the end removes only this run's files.
            string work = Path.Combine(Path.GetTempPath(), "PFExample" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(work, "docs", "sub"));

            // zip a folder, list its entries and extract them
            File.WriteAllText(Path.Combine(work, "docs", "readme.txt"), "read me");
            File.WriteAllText(Path.Combine(work, "docs", "sub", "notes.txt"), "some notes");
            ZipArchive zip = new ZipArchive(Path.Combine(work, "docs.zip"));
            zip.AddFolder(Path.Combine(work, "docs"));
            Console.WriteLine("Zip entries: " + zip.Count);
            foreach (string entry in zip.Entries)
                Console.WriteLine("  " + entry);
            Console.WriteLine("Extracted: " + zip.ExtractAll(Path.Combine(work, "unzipped")));

            // create a SQL Server Compact database and a table, import rows and read them back
            PFSQLServerCE35 db = new PFSQLServerCE35(Path.Combine(work, "example.sdf"));
            db.CreateDatabase(db.ConnectionString);
            db.OpenConnection();

            DataTable people = new DataTable("People");
            people.Columns.Add("Name", typeof(string)).MaxLength = 30;
            people.Columns.Add("Age", typeof(int));
            people.Columns.Add("Joined", typeof(DateTime));
            people.Rows.Add("Ada", 36, new DateTime(2020, 1, 15));
            people.Rows.Add("Linus", 29, new DateTime(2021, 6, 1));
            db.CreateTable(people);
            db.ImportDataFromDataTable(people);

            // Attached before the extract call so that each line handed back reaches the console;
            // Write rather than WriteLine is used because Environment.NewLine is passed below as
            // the row delimiter.
            db.returnResultAsString += (line, tableNumber) => Console.Write(line);
            db.ExtractDelimitedDataFromTable(db.RunQueryDataTable("select * from People order by Name", CommandType.Text), ",", Environment.NewLine, true);
            db.CloseConnection();

            Directory.Delete(work, true);
        }
    }
}
