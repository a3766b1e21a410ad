// Stand-in for ComponentOne C1Zip (namespace C1.C1Zip), which no package registry serves.
// It holds only the members that ZipArchive calls and hands the zip work on to SharpZipLib 1.4.2:
// real .zip files, every change written to the file at once, entries encrypted with the password.
// NoCompression stores entries; the other levels deflate at the level of SharpZipLib's archive update.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace C1.C1Zip
{
    public enum CompressionLevelEnum
    {
        NoCompression = 0,
        BestSpeed = 1,
        BestCompression = 9,
        DefaultCompression = -1
    }

    public class C1ZipEntry
    {
        private string _fileName;

        internal C1ZipEntry(string fileName)
        {
            _fileName = fileName;
        }

        public string FileName
        {
            get { return _fileName; }
        }
    }

    public class C1ZipFile
    {
        #region private variables
        private string _fileName;
        private C1ZipEntryCollection _entries;
        #endregion

        public C1ZipFile(string fileName)
        {
            _fileName = fileName;
            if (!File.Exists(fileName))
            {
                // an archive with no entries
                using (ZipOutputStream zos = new ZipOutputStream(File.Create(fileName)))
                { }
            }
            _entries = new C1ZipEntryCollection(this);
        }

        #region Properties
        public string FileName
        {
            get { return _fileName; }
        }

        public string Password { get; set; }

        public CompressionLevelEnum CompressionLevel { get; set; } = CompressionLevelEnum.DefaultCompression;

        public bool UseUtf8Encoding { get; set; }

        public bool OverwriteReadOnly { get; set; }

        public bool OverwriteHidden { get; set; }

        public bool OverwriteSystem { get; set; }

        /// <summary>
        /// This stub stores MemoryThreshold and TempFileName but never reads them, unlike C1Zip,
        /// which uses them to decide whether compression runs in memory or through a temporary
        /// file.
        /// </summary>
        public int MemoryThreshold { get; set; }

        public string TempFileName { get; set; }

        public C1ZipEntryCollection Entries
        {
            get { return _entries; }
        }

        public string Comment
        {
            get
            {
                using (ZipFile zf = OpenArchive())
                    return zf.ZipFileComment;
            }
            set { Update(zf => zf.SetComment(value)); }
        }
        #endregion

        #region Archive access
        internal ZipFile OpenArchive()
        {
            ZipFile zf = new ZipFile(_fileName);
            zf.Password = Password;
            return zf;
        }

        internal void Update(Action<ZipFile> change)
        {
            using (ZipFile zf = OpenArchive())
            {
                zf.BeginUpdate();
                change(zf);
                zf.CommitUpdate();
            }
            _entries.Refresh();
        }
        #endregion
    }

    public class C1ZipEntryCollection : IEnumerable<C1ZipEntry>
    {
        private C1ZipFile _owner;
        private List<C1ZipEntry> _list = new List<C1ZipEntry>();

        internal C1ZipEntryCollection(C1ZipFile owner)
        {
            _owner = owner;
            Refresh();
        }

        internal void Refresh()
        {
            _list.Clear();
            using (ZipFile zf = _owner.OpenArchive())
            {
                foreach (ZipEntry entry in zf)
                    _list.Add(new C1ZipEntry(entry.Name));
            }
        }

        #region Collection
        public int Count
        {
            get { return _list.Count; }
        }

        public C1ZipEntry this[int index]
        {
            get { return _list[index]; }
        }

        public IEnumerator<C1ZipEntry> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        public bool Contains(string name)
        {
            return _list.Exists(entry => entry.FileName == name);
        }
        #endregion

        #region Add
        public void Add(string fileName)
        {
            Add(fileName, 0);
        }

        public void Add(string fileName, int pathLevels)
        {
            // keep the last pathLevels folders of the file's path in the entry name
            string[] parts = Path.GetFullPath(fileName).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
            int start = Math.Max(0, parts.Length - 1 - pathLevels);
            Add(fileName, string.Join("/", parts, start, parts.Length - start));
        }

        public void Add(string fileName, string entryName)
        {
            _owner.Update(zf => AddEntry(zf, fileName, entryName));
        }

        public void Add(string[] fileNames)
        {
            _owner.Update(zf =>
            {
                foreach (string fileName in fileNames)
                    AddEntry(zf, fileName, Path.GetFileName(fileName));
            });
        }

        public void AddFolder(string folderName)
        {
            AddFolder(folderName, "*.*", true);
        }

        public void AddFolder(string folderName, string searchPattern)
        {
            AddFolder(folderName, searchPattern, true);
        }

        public void AddFolder(string folderName, string searchPattern, bool includeSubfolders)
        {
            // entries are named by their path below the folder
            string[] fileNames = Directory.GetFiles(folderName, searchPattern, includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            _owner.Update(zf =>
            {
                foreach (string fileName in fileNames)
                    AddEntry(zf, fileName, Path.GetRelativePath(folderName, fileName).Replace(Path.DirectorySeparatorChar, '/'));
            });
        }

        private void AddEntry(ZipFile zf, string fileName, string entryName)
        {
            // an entry added under a name already there replaces it
            ZipEntry entry = zf.EntryFactory.MakeFileEntry(fileName, entryName, true);
            entry.CompressionMethod = _owner.CompressionLevel == CompressionLevelEnum.NoCompression ? CompressionMethod.Stored : CompressionMethod.Deflated;
            entry.IsUnicodeText = _owner.UseUtf8Encoding;
            zf.Add(new StaticDiskDataSource(fileName), entry);
        }
        #endregion

        #region Extract
        public void Extract(string name)
        {
            // into the archive's own folder, keeping the entry's path
            string folder = Path.GetDirectoryName(Path.GetFullPath(_owner.FileName));
            Extract(name, Path.Combine(folder, name));
        }

        public void Extract(string name, string destFileName)
        {
            using (ZipFile zf = _owner.OpenArchive())
                ExtractEntry(zf, zf.GetEntry(name), destFileName);
        }

        public void ExtractFolder(string destFolder)
        {
            using (ZipFile zf = _owner.OpenArchive())
            {
                foreach (ZipEntry entry in zf)
                    ExtractEntry(zf, entry, Path.Combine(destFolder, entry.Name));
            }
        }

        private void ExtractEntry(ZipFile zf, ZipEntry entry, string destFileName)
        {
            if (entry == null)
                throw new ArgumentException("The archive holds no such entry.");
            if (entry.IsDirectory)
            {
                Directory.CreateDirectory(destFileName);
                return;
            }

            if (File.Exists(destFileName))
            {
                FileAttributes attr = File.GetAttributes(destFileName);
                if (((attr & FileAttributes.ReadOnly) != 0 && !_owner.OverwriteReadOnly)
                    || ((attr & FileAttributes.Hidden) != 0 && !_owner.OverwriteHidden)
                    || ((attr & FileAttributes.System) != 0 && !_owner.OverwriteSystem))
                    throw new IOException("Cannot overwrite " + destFileName + ": its attributes are " + attr.ToString() + ".");
                File.SetAttributes(destFileName, FileAttributes.Normal);
            }

            string folder = Path.GetDirectoryName(Path.GetFullPath(destFileName));
            Directory.CreateDirectory(folder);
            using (Stream input = zf.GetInputStream(entry))
            using (FileStream output = File.Create(destFileName))
                input.CopyTo(output);
        }
        #endregion

        #region Remove
        public void Remove(string name)
        {
            _owner.Update(zf => zf.Delete(name));
        }
        #endregion
    }
}
