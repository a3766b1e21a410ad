/*
 * Runs the PFSQLServerCE35 wrapper against a real SQL Server CE file in a fresh temp folder, since
 * xUnit builds a new instance, and so a new folder, for each test. The constructor creates
 * main.sdf, builds and fills People from People(), then hooks returnResultAsString so every text
 * line the extract methods raise lands in _lines in order. Query results are checked with
 * AssertPeople against a new People() table, which only works because Query sorts by Name in the
 * same order the rows were inserted. Dispose closes the connection before deleting the folder so
 * the database file is no longer in use.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using PFCollectionsObjects;
using PFDataAccessObjects;
using PFSQLServerCE35Objects;
using Xunit;

public class PFSQLServerCE35Tests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("PFSqlCe").FullName;
    private readonly PFSQLServerCE35 _db;
    private readonly List<string> _lines = new List<string>();

    public PFSQLServerCE35Tests()
    {
        _db = NewDatabase("main.sdf");
        _db.CreateTable(People());
        _db.ImportDataFromDataTable(People());
        // tabNumber is ignored, so lines from every source end up in one list; tests clear it
        // between checks.
        _db.returnResultAsString += (line, tabNumber) => _lines.Add(line);
    }

    public void Dispose()
    {
        _db.CloseConnection();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Creates the file from the instance's own connection string and then opens it; opening first
    /// fails, because a missing file raises SqlCeException rather than being created.
    /// </summary>
    private PFSQLServerCE35 NewDatabase(string fileName)
    {
        PFSQLServerCE35 db = new PFSQLServerCE35(Path.Combine(_dir, fileName));
        db.CreateDatabase(db.ConnectionString);
        db.OpenConnection();
        return db;
    }

    /// <summary>
    /// Builds a new table on each call, so it serves both as the schema for CreateTable and as the
    /// expected values. Name's MaxLength 20 and AllowDBNull false become nvarchar(20) not null, and
    /// Ada's 08:30 time checks that datetime keeps the time part.
    /// </summary>
    private static DataTable People()
    {
        DataTable dt = new DataTable("People");
        dt.Columns.Add("Name", typeof(string)).MaxLength = 20;
        dt.Columns.Add("Age", typeof(int));
        dt.Columns.Add("Born", typeof(DateTime));
        dt.Columns.Add("Active", typeof(bool));
        dt.Columns.Add("Salary", typeof(decimal));
        dt.Columns["Name"].AllowDBNull = false;
        dt.Rows.Add("Ada", 36, new DateTime(1990, 12, 10, 8, 30, 0), true, 1234.56m);
        dt.Rows.Add("Brian", 41, new DateTime(1985, 1, 2), false, 99.5m);
        dt.Rows.Add("Cleo", 29, new DateTime(1997, 7, 7), true, 0m);
        return dt;
    }

    private const string Query = "select * from People order by Name";

    /// <summary>
    /// Compares column types in order and then every cell, so a change in how bit, numeric or
    /// datetime map back to .NET types fails here.
    /// </summary>
    private static void AssertPeople(DataTable dt)
    {
        Assert.Equal(new[] { typeof(string), typeof(int), typeof(DateTime), typeof(bool), typeof(decimal) }, dt.Columns.Cast<DataColumn>().Select(c => c.DataType));
        DataTable expected = People();
        Assert.Equal(3, dt.Rows.Count);
        for (int r = 0; r < 3; r++)
            Assert.Equal(expected.Rows[r].ItemArray, dt.Rows[r].ItemArray);
    }

    [Fact]
    public void ConnectionStringIsBuiltAndParsedBack()
    {
        PFSQLServerCE35 db = new PFSQLServerCE35("/data/my db.sdf", "pw");
        db.EncryptionOn = true;
        db.EncryptionMode = SQLCE35EncryptionMode.ppc2003_compatibility;
        db.MaxDatabaseSize = 256;
        // Keys come out in a fixed order; values with spaces are single-quoted, and the enum's
        // underscore becomes a space in the mode text.
        Assert.Equal("data source='/data/my db.sdf';database password='pw';Encrypt=True;encryption mode='ppc2003 compatibility';Max Database Size=256;", db.ConnectionString);

        PFSQLServerCE35 parsed = new PFSQLServerCE35();
        // Assigning ConnectionString parses it back into the separate properties.
        parsed.ConnectionString = db.ConnectionString;
        Assert.Equal("/data/my db.sdf", parsed.DatabasePath);
        Assert.Equal("pw", parsed.DatabasePassword);
        Assert.True(parsed.EncryptionOn);
        Assert.Equal(SQLCE35EncryptionMode.ppc2003_compatibility, parsed.EncryptionMode);
        Assert.Equal(256, parsed.MaxDatabaseSize);
        Assert.Equal(new[] { "data source", "database password", "Encrypt", "encryption mode", "Max Database Size" }, parsed.ConnectionStringKeyVals.Select(kv => kv.Key));

        Assert.Equal(SQLCE35EncryptionMode.platform_default, PFSQLServerCE35.GetEncryptionMode("PlatformDefault"));
        // A name that matches no mode falls back to engine_default rather than throwing.
        Assert.Equal(SQLCE35EncryptionMode.engine_default, PFSQLServerCE35.GetEncryptionMode("unknown"));
        Assert.Equal("platform default", PFSQLServerCE35.GetEncryptionModeDescription(SQLCE35EncryptionMode.platform_default));
    }

    [Fact]
    public void CreateDatabaseFromConnectionStringOrTemplate()
    {
        // main.sdf already exists, so creating it again from the same connection string throws.
        Assert.ThrowsAny<SqlCeException>(() => _db.CreateDatabase(_db.ConnectionString));

        string copy = Path.Combine(_dir, "copy.sdf");
        // The two-path form copies an existing file as a template, so the copy already holds
        // People.
        Assert.True(_db.CreateDatabase(copy, Path.Combine(_dir, "main.sdf")));
        PFSQLServerCE35 db = new PFSQLServerCE35(copy);
        db.OpenConnection();
        Assert.True(db.TableExists("People"));
        db.CloseConnection();

        Assert.Contains("Unable to find template", Assert.Throws<Exception>(() => _db.CreateDatabase(Path.Combine(_dir, "x.sdf"), Path.Combine(_dir, "none.sdf"))).Message);
        // copy.sdf exists from the call above, so this hits the output-file check rather than the
        // template check.
        Assert.Contains("Output database file", Assert.Throws<Exception>(() => _db.CreateDatabase(copy, Path.Combine(_dir, "main.sdf"))).Message);
    }

    [Fact]
    public void OpenAndCloseConnection()
    {
        Assert.True(_db.IsConnected);
        _db.CloseConnection();
        Assert.False(_db.IsConnected);
        _db.OpenConnection();
        Assert.True(_db.IsConnected);

        Assert.Throws<SqlCeException>(() => new PFSQLServerCE35(Path.Combine(_dir, "none.sdf")).OpenConnection());
    }

    [Fact]
    public void CreateTableTableExistsAndDropTable()
    {
        DataTable dt = new DataTable("Things");
        dt.Columns.Add("Code", typeof(string)).MaxLength = 10;
        dt.Columns.Add("Notes", typeof(string));
        dt.Columns["Code"].AllowDBNull = false;
        string script;
        // A string column with no MaxLength becomes ntext, and AllowDBNull false becomes not null.
        Assert.True(_db.CreateTable(dt, out script));
        Assert.Equal("create table [Things] ([Code] nvarchar(10) not null, [Notes] ntext null)", script);

        // The lookup matches a lower-case name, so the check ignores case.
        Assert.True(_db.TableExists("things"));
        Assert.True(_db.DropTable("Things"));
        Assert.False(_db.TableExists("Things"));
        // Dropping a table that no longer exists still reports true.
        Assert.True(_db.DropTable("Things"));
    }

    [Fact]
    public void RunNonQueryAndQueries()
    {
        // The return value is the number of affected rows; the next line restores Age so
        // AssertPeople still matches.
        Assert.Equal(1, _db.RunNonQuery("update People set Age = 37 where Name = 'Ada'", CommandType.Text));
        _db.RunNonQuery("update People set Age = 36 where Name = 'Ada'");

        AssertPeople(_db.RunQueryDataTable(Query, CommandType.Text));
        // The DataSet form stores its result in a table named "query".
        AssertPeople(_db.RunQueryDataSet(Query, CommandType.Text).Tables["query"]);
        using (DbDataReader rdr = _db.RunQueryDataReader(Query, CommandType.Text))
            AssertPeople(_db.ConvertDataReaderToDataTable(rdr));
        using (SqlCeResultSet res = _db.RunQueryResultset(Query))
            AssertPeople(PFSQLServerCE35.ConvertResultSetToDataTable(res));

        // Returns columns with database constraints (length 20, not null) but no rows.
        DataTable schema = _db.GetQueryDataSchema(Query, CommandType.Text);
        Assert.Empty(schema.Rows);
        Assert.Equal(20, schema.Columns["Name"].MaxLength);
        Assert.False(schema.Columns["Name"].AllowDBNull);

        _db.SQLQuery = Query;
        // The parameterless overloads read SQLQuery and CommandType, and each of them rejects a
        // non-text command.
        _db.CommandType = CommandType.StoredProcedure;
        Assert.Contains("Only text commands", Assert.Throws<Exception>(() => _db.RunQueryDataTable()).Message);
        Assert.Throws<Exception>(() => _db.RunNonQuery());
        Assert.Throws<Exception>(() => _db.RunQueryDataReader());
        Assert.Throws<Exception>(() => _db.RunQueryDataSet());
        // Errors from the engine surface as SqlCeException, not as the plain Exception used for
        // argument checks.
        Assert.Throws<SqlCeException>(() => _db.RunNonQuery("select * from NoSuchTable"));
    }

    [Fact]
    public void ProcessMethodsRaiseReturnResultPerRow()
    {
        // Each of the four process calls runs the same sorted query, so the handler sees Ada,
        // Brian, Cleo four times in that order.
        List<string> names = new List<string>();
        _db.returnResult += (cols, row, tabNumber) => names.Add(row["Name"].ToString());

        using (DbDataReader rdr = _db.RunQueryDataReader(Query))
            _db.ProcessDataReader(rdr);
        using (SqlCeResultSet res = _db.RunQueryResultset(Query))
            _db.ProcessResultSet(res);
        _db.ProcessDataSet(_db.RunQueryDataSet(Query, CommandType.Text));
        _db.ProcessDataTable(_db.RunQueryDataTable(Query, CommandType.Text));

        Assert.Equal(Enumerable.Repeat(new[] { "Ada", "Brian", "Cleo" }, 4).SelectMany(n => n), names);
    }

    [Fact]
    public void DelimitedExtractionFromEachSource()
    {
        using (DbDataReader rdr = _db.RunQueryDataReader("select Name, Age from People order by Name"))
            _db.ExtractDelimitedDataFromDataReader(rdr, ",", "\n", true);
        Assert.Equal(new[] { "Name,Age\n", "Ada,36\n", "Brian,41\n", "Cleo,29\n" }, _lines);

        _lines.Clear();
        using (SqlCeResultSet res = _db.RunQueryResultset("select Name from People order by Name"))
            _db.ExtractDelimitedDataFromResultSet(res, "|", ";", false);
        _db.ExtractDelimitedDataFromDataSet(_db.RunQueryDataSet("select Name from People where Age > 40", CommandType.Text), "|", ";", false);
        _db.ExtractDelimitedDataFromTable(_db.RunQueryDataTable("select Age, Name from People where Age < 30", CommandType.Text), "|", ";", false);
        // Resultset gives three names, the Age > 40 DataSet gives Brian, and the Age < 30 table
        // gives 29|Cleo, with columns joined in select order.
        Assert.Equal(new[] { "Ada;", "Brian;", "Cleo;", "Brian;", "29|Cleo;" }, _lines);
    }

    [Fact]
    public void FixedLengthExtractionPadsTruncatesOrRefuses()
    {
        string nl = Environment.NewLine;
        using (DbDataReader rdr = _db.RunQueryDataReader("select Name, Age, Active from People where Name = 'Ada'"))
            _db.ExtractFixedLengthDataFromDataReader(rdr, true, true, false);
        Assert.Equal(new[] { "Name                Age        Active" + nl, "Ada                 36         True  " + nl }, _lines);

        _lines.Clear();
        using (SqlCeResultSet res = _db.RunQueryResultset("select Age from People where Name = 'Ada'"))
            _db.ExtractFixedLengthDataFromResultSet(res, false, false, false);
        _db.ExtractFixedLengthDataFromDataSet(_db.RunQueryDataSet("select Age from People where Name = 'Cleo'", CommandType.Text), false, false, false);
        // With no header and no terminator each value is just the padded field, still 11 wide for
        // an int.
        Assert.Equal(new[] { "36         ", "29         " }, _lines);

        // A string column with no MaxLength is given 255 characters, so 300 x's are cut to 255
        // when the last flag allows truncation and throw otherwise.
        DataTable dt = new DataTable("Notes");
        dt.Columns.Add("Text", typeof(string));
        dt.Rows.Add(new string('x', 300));
        _lines.Clear();
        _db.ExtractFixedLengthDataFromTable(dt, false, false, true);
        Assert.Equal(new[] { new string('x', 255) }, _lines);
        Assert.Contains("truncation is not allowed", Assert.Throws<Exception>(() => _db.ExtractFixedLengthDataFromTable(dt, false, false, false)).Message);
    }

    [Fact]
    public void ImportConvertsCharArraysAndRefusesValueColumn()
    {
        DataTable codes = new DataTable("Codes");
        codes.Columns.Add("Id", typeof(int));
        codes.Columns.Add("Code", typeof(char[]));
        codes.Rows.Add(1, "AB".ToCharArray());
        _db.CreateTable(codes);
        _db.ImportDataFromDataTable(codes);
        // The char[] column is stored as bytes of the UTF-16 text, so reading it back needs
        // Encoding.Unicode to get "AB".
        byte[] stored = (byte[])_db.RunQueryDataTable("select Code from Codes", CommandType.Text).Rows[0][0];
        Assert.Equal("AB", System.Text.Encoding.Unicode.GetString(stored));

        DataTable bad = new DataTable("Bad");
        bad.Columns.Add("value", typeof(int));
        bad.Rows.Add(1);
        _db.CreateTable(bad);
        // CreateTable accepts a column named value, but importing into it throws DataException.
        Assert.Throws<DataException>(() => _db.ImportDataFromDataTable(bad));
    }

    [Fact]
    public void XmlSaveFormsAndLoads()
    {
        string F(string name) => Path.Combine(_dir, name);
        DataTable dt = _db.RunQueryDataTable(Query, CommandType.Text);
        DataSet ds = _db.RunQueryDataSet(Query, CommandType.Text);

        // Each source has three forms: data only, data with inline schema, and schema alone as
        // .xsd.
        _db.SaveDataTableToXmlFile(dt, F("t.xml"));
        _db.SaveDataTableWithSchemaToXmlFile(dt, F("ts.xml"));
        _db.SaveDataTableToXmlSchemaFile(dt, F("t.xsd"));
        _db.SaveDataSetToXmlFile(ds, F("d.xml"));
        _db.SaveDataSetWithSchemaToXmlFile(ds, F("ds.xml"));
        _db.SaveDataSetToXmlSchemaFile(ds, F("d.xsd"));
        using (DbDataReader rdr = _db.RunQueryDataReader(Query)) _db.SaveDataReaderToXmlFile(rdr, F("r.xml"));
        using (DbDataReader rdr = _db.RunQueryDataReader(Query)) _db.SaveDataReaderWithSchemaToXmlFile(rdr, F("rs.xml"));
        using (DbDataReader rdr = _db.RunQueryDataReader(Query)) _db.SaveDataReaderToXmlSchemaFile(rdr, F("r.xsd"));
        using (SqlCeResultSet res = _db.RunQueryResultset(Query)) _db.SaveResultSetToXmlFile(res, F("s.xml"));
        using (SqlCeResultSet res = _db.RunQueryResultset(Query)) _db.SaveResultSetWithSchemaToXmlFile(res, F("ss.xml"));
        using (SqlCeResultSet res = _db.RunQueryResultset(Query)) _db.SaveResultSetToXmlSchemaFile(res, F("s.xsd"));

        // Only files with a schema keep the column types AssertPeople checks; plain files load as
        // strings, so they are checked just by Name in row order.
        AssertPeople(_db.LoadXmlFileToDataTable(F("ts.xml")));
        AssertPeople(_db.LoadXmlFileToDataSet(F("ds.xml")).Tables[0]);
        AssertPeople(_db.LoadXmlFileToDataTable(F("rs.xml")));
        AssertPeople(_db.LoadXmlFileToDataTable(F("ss.xml")));
        foreach (string plain in new[] { "t.xml", "d.xml", "r.xml", "s.xml" })
            Assert.Equal("Brian", _db.LoadXmlFileToDataSet(F(plain)).Tables[0].Rows[1]["Name"]);
        foreach (string xsd in new[] { "t.xsd", "d.xsd", "r.xsd", "s.xsd" })
            Assert.Contains("Salary", File.ReadAllText(F(xsd)));
    }

    [Fact]
    public void GetTableListHonoursIncludeAndExcludePatterns()
    {
        _db.RunNonQuery("create table PeopleArchive (Name nvarchar(20) null)");
        _db.RunNonQuery("create table Orders (Id int not null)");

        Assert.Equal(new[] { "Orders", "People", "PeopleArchive" }, _db.GetTableList().Select(t => t.TableName).OrderBy(n => n));
        // Include "peo*" matches regardless of case and exclude "*Arch?ve" removes PeopleArchive,
        // with ? standing for one character; Orders fails the include.
        PFList<PFTableDef> defs = _db.GetTableList(new[] { "peo*" }, new[] { "*Arch?ve" });
        PFTableDef people = Assert.Single(defs);
        Assert.Equal("People", people.TableFullName);
        // Shows the type mapping: string with MaxLength to nvarchar, int to int, DateTime to
        // datetime, bool to bit, decimal to numeric(28,10).
        Assert.Equal("create table [People] ([Name] nvarchar(20) not null, [Age] int null, [Born] datetime null, [Active] bit null, [Salary] numeric(28,10) null)", people.TableCreateStatement);
        Assert.Equal(_db.ConnectionString, people.DbConnectionString);
    }

    [Fact]
    public void ConvertAndCreateTablesFromTableDefs()
    {
        PFSQLServerCE35 dest = NewDatabase("dest.sdf");
        // Converted defs point at the destination: owner replaced by the given name and connection
        // string by dest's.
        PFList<PFTableDef> defs = dest.ConvertTableDefs(_db.GetTableList(), "newowner");
        PFTableDef def = Assert.Single(defs);
        Assert.Equal("People", def.TableFullName);
        Assert.Equal("newowner", def.TableOwner);
        Assert.Equal(dest.ConnectionString, def.DbConnectionString);

        // Returns how many tables were created; an existing table is left with its rows unless the
        // second argument is true, which recreates it empty.
        Assert.Equal(1, dest.CreateTablesFromTableDefs(defs));
        dest.RunNonQuery("insert into People (Name) values ('x')");
        Assert.Equal(0, dest.CreateTablesFromTableDefs(defs));
        Assert.Single(dest.RunQueryDataTable("select * from People", CommandType.Text).Rows);
        Assert.Equal(1, dest.CreateTablesFromTableDefs(defs, true));
        Assert.Empty(dest.RunQueryDataTable("select * from People", CommandType.Text).Rows);
        dest.CloseConnection();
    }

    [Fact]
    public void CopyTableDataFromAnotherDatabase()
    {
        _db.RunNonQuery("create table Skipped (Id int null)");
        PFSQLServerCE35 dest = NewDatabase("dest.sdf");

        // dest has no People table beforehand, so this call also creates it before copying three
        // rows; Skipped is excluded by the pattern.
        PFList<TableCopyDetails> details = dest.CopyTableDataFromTableDefs(new PFDatabase(_db), new[] { "*" }, new[] { "Skip*" }, String.Empty, true);

        TableCopyDetails copied = Assert.Single(details);
        Assert.Equal("People", copied.DestinationTableName);
        Assert.Equal(3, copied.NumRowsCopied);
        Assert.Equal(String.Empty, copied.ErrorMessage);
        Assert.False(dest.TableExists("Skipped"));
        AssertPeople(dest.RunQueryDataTable(Query, CommandType.Text));

        dest.RunNonQuery("drop table People");
        dest.RunNonQuery("create table People (Name nvarchar(20) not null, Extra int not null)");
        // The Extra not-null column gets no source value, and the failure is reported in
        // ErrorMessage instead of thrown.
        Assert.NotEqual(String.Empty, dest.CopyTableDataFromTableDefs(new PFDatabase(_db), String.Empty, false)[0].ErrorMessage);
        dest.CloseConnection();
    }
}
