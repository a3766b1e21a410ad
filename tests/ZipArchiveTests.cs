/*
 * Exercises the ZipArchive wrapper on a small fixed folder tree in a fresh temp folder. Every
 * NewZip call points at the same t.zip, so a second instance reads what an earlier one wrote,
 * which is how saved comments, entries and removals are checked. Entry names are compared after
 * ordinal sorting, so README sorts before lower-case names.
 */
using System;
using System.IO;
using System.Linq;
using PFFileSystemObjects;
using Xunit;

public class ZipArchiveTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("PFZip").FullName;
    private readonly string _docs;

    public ZipArchiveTests()
    {
        // docs/a.txt, docs/b.log, docs/README, docs/sub/c.TXT
        _docs = Path.Combine(_dir, "docs");
        Directory.CreateDirectory(Path.Combine(_docs, "sub"));
        File.WriteAllText(Path.Combine(_docs, "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(_docs, "b.log"), "beta");
        File.WriteAllText(Path.Combine(_docs, "README"), "read me");
        File.WriteAllText(Path.Combine(_docs, "sub", "c.TXT"), "gamma");
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private ZipArchive NewZip(string password = null) =>
        password == null ? new ZipArchive(Path.Combine(_dir, "t.zip")) : new ZipArchive(Path.Combine(_dir, "t.zip"), password);

    /// <summary>
    /// Ordinal order puts upper-case 'R' before 'a', matching the expected arrays.
    /// </summary>
    private static string[] Sorted(ZipArchive zip) => zip.Entries.OrderBy(e => e, StringComparer.Ordinal).ToArray();

    [Fact]
    public void OpenWithPasswordKeepsPropertiesAndProtectsEntries()
    {
        ZipArchive zip = NewZip("secret");
        zip.Comment = "my files";
        zip.CompressionLevel = ZipCompressionLevel.NoCompression;
        zip.AddFile(Path.Combine(_docs, "a.txt"));

        // Without a password the comment and entry names are readable, but extracting the entry
        // fails.
        ZipArchive reopened = NewZip();
        Assert.Equal("my files", reopened.Comment);
        Assert.Equal(new[] { "a.txt" }, reopened.Entries);
        Assert.Equal(1, reopened.Count);
        Assert.ThrowsAny<Exception>(() => reopened.Extract("a.txt", Path.Combine(_dir, "nopw.txt")));
        Assert.ThrowsAny<Exception>(() => NewZip("wrong").Extract("a.txt", Path.Combine(_dir, "bad.txt")));

        // Extract returns how many files it wrote.
        Assert.Equal(1, NewZip("secret").Extract("a.txt", Path.Combine(_dir, "ok.txt")));
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(_dir, "ok.txt")));
    }

    [Fact]
    public void AddFileFormsNameEntries()
    {
        ZipArchive zip = NewZip();
        zip.AddFile(Path.Combine(_docs, "a.txt"));
        // The number keeps that many folder levels above the file, giving docs/sub/c.TXT; the
        // string form sets the entry name outright.
        zip.AddFile(Path.Combine(_docs, "sub", "c.TXT"), 2);
        zip.AddFile(Path.Combine(_docs, "b.log"), "logs/b.log");
        // a.txt is added a second time but appears only once among the entries.
        zip.AddFiles(new[] { Path.Combine(_docs, "README"), Path.Combine(_docs, "a.txt") });

        Assert.Equal(new[] { "README", "a.txt", "docs/sub/c.TXT", "logs/b.log" }, Sorted(zip));
    }

    [Fact]
    public void AddFolderFormsNameEntriesBelowTheFolder()
    {
        ZipArchive zip = NewZip();
        // Non-recursive, so c.TXT in sub is skipped.
        zip.AddFolder(_docs, "*.txt", false);
        Assert.Equal(new[] { "a.txt" }, Sorted(zip));

        zip.AddFolder(_docs, "*.log");
        zip.AddFolders(new[] { Path.Combine(_docs, "sub") });
        Assert.Equal(new[] { "a.txt", "b.log", "c.TXT" }, Sorted(zip));

        zip.RemoveAll();
        // With no pattern or flag, every file is added recursively with names relative to the
        // folder.
        zip.AddFolder(_docs);
        Assert.Equal(new[] { "README", "a.txt", "b.log", "sub/c.TXT" }, Sorted(zip));

        Assert.Throws<Exception>(() => zip.AddFolders(null));
    }

    [Fact]
    public void AddFolderExKeepsPathLevelsAndPatterns()
    {
        // AddFolderEx keeps the full folder path in entry names, minus the leading slash.
        string top = _docs.TrimStart('/');
        ZipArchive zip = NewZip();
        zip.AddFolderEx(_docs);
        Assert.Contains(top + "/sub/c.TXT", zip.Entries);
        Assert.Equal(4, zip.Count);

        zip.RemoveAll();
        // Level 1 keeps only the last folder name, and *.txt also matches c.TXT, so the pattern
        // ignores case.
        zip.AddFolderEx(_docs, "*.txt", true, 1);
        Assert.Equal(new[] { "docs/a.txt", "docs/sub/c.TXT" }, Sorted(zip));

        zip.RemoveAll();
        zip.AddFoldersEx(new[] { _docs + "/" }, "*.log", false);
        Assert.Equal(new[] { top + "/b.log" }, Sorted(zip));
    }

    [Fact]
    public void ExtractFormsWriteTheRightFiles()
    {
        ZipArchive zip = NewZip();
        zip.AddFolder(_docs);
        string outDir = Path.Combine(_dir, "out");

        // Without a destination, the entry goes to the archive's own folder with its sub path
        // recreated.
        Assert.Equal(1, zip.Extract("sub/c.TXT"));
        Assert.Equal("gamma", File.ReadAllText(Path.Combine(_dir, "sub", "c.TXT")));
        Assert.Equal(0, zip.Extract("missing.txt"));
        // Missing names are skipped and not counted, giving 2 of 3.
        Assert.Equal(2, zip.Extract(new[] { "a.txt", "b.log", "missing" }));
        Assert.True(File.Exists(Path.Combine(_dir, "b.log")));
        Assert.Equal(2, zip.Extract(new[] { "a.txt", "sub/c.TXT" }, outDir));
        Assert.Equal("gamma", File.ReadAllText(Path.Combine(outDir, "sub", "c.TXT")));

        // The wildcard matches a.txt and sub/c.TXT regardless of case.
        Assert.Equal(2, zip.ExtractWildcard(Path.Combine(_dir, "wild"), "*.txt"));
        Assert.Equal(new[] { "a.txt", "c.TXT" }, Directory.GetFiles(Path.Combine(_dir, "wild"), "*", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(n => n).ToArray());
        Assert.Equal(1, zip.ExtractWildcard("READ*"));
        Assert.True(File.Exists(Path.Combine(_dir, "README")));

        Assert.Equal(4, zip.ExtractFolder(Path.Combine(_dir, "all")));
        Assert.Equal("read me", File.ReadAllText(Path.Combine(_dir, "all", "README")));
    }

    [Fact]
    public void EntryOutsideTheDestinationIsRefused()
    {
        ZipArchive zip = NewZip();
        zip.AddFile(Path.Combine(_docs, "a.txt"), "../evil.txt");
        string outDir = Path.Combine(_dir, "out");

        // An entry whose name climbs out with .. is refused with this message by both Extract and
        // ExtractWildcard, and no file is written above the destination.
        Exception ex = Assert.Throws<Exception>(() => zip.Extract(new[] { "../evil.txt" }, outDir));
        Assert.Contains("outside the destination folder", ex.Message);
        Assert.Throws<Exception>(() => zip.ExtractWildcard(outDir, "*.txt"));
        Assert.False(File.Exists(Path.Combine(_dir, "evil.txt")));
    }

    [Fact]
    public void ContainsAndRemoveForms()
    {
        ZipArchive zip = NewZip();
        zip.AddFolder(_docs);

        Assert.True(zip.Contains("sub/c.TXT"));
        Assert.Equal(1, zip.Remove("sub/c.TXT"));
        Assert.False(zip.Contains("sub/c.TXT"));
        Assert.Equal(0, zip.Remove("sub/c.TXT"));
        Assert.Equal(1, zip.Remove(new[] { "a.txt", "missing" }));
        // Only README and b.log remain, and *.* matches both even though README has no dot.
        Assert.Equal(2, zip.RemoveWildcard("*.*"));
        // A new instance sees zero entries, so the removals were saved to the file.
        Assert.Equal(0, NewZip().Count);

        zip.AddFolder(_docs);
        Assert.Equal(4, zip.RemoveAll());
        Assert.Empty(zip.Entries);
    }

    [Fact]
    public void GetNumberOfPathLevelsCountsFolders()
    {
        Assert.Equal(3, ZipArchive.GetNumberOfPathLevels("/tmp/a/b"));
        // A trailing slash does not add a level, so both paths count 3, and an empty string counts
        // 0.
        Assert.Equal(3, ZipArchive.GetNumberOfPathLevels("/tmp/a/b/"));
        Assert.Equal(0, ZipArchive.GetNumberOfPathLevels(""));
    }
}
