/*
 * Wraps one zip archive object and exposes its settings as properties, plus add, extract, remove
 * and lookup operations by single name, array, folder or wildcard pattern. Adding comes in two
 * families: AddFile and AddFolder hand their arguments straight to the library's entry collection,
 * while AddFolderEx walks directories itself. AddFolderEx filters files through PFFileSpec and
 * passes a path level that starts at GetNumberOfPathLevels of the root folder and rises by one for
 * each subfolder. Extraction into a destination folder sends each entry name through
 * GetDestinationFileName, which throws for names that resolve outside that folder. Failures are
 * rethrown as plain Exceptions, so a bool-returning method returns true whenever it returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using AppGlobals;
#pragma warning disable 1591

namespace PFFileSystemObjects
{
    /// <summary>
    /// The CompressionLevel property casts these values to and from the library by their underlying
    /// integers, so the numbers, not the names, are what take effect; DefaultCompression is -1 and
    /// lies outside the 0 to 9 span of the others.
    /// </summary>
    public enum ZipCompressionLevel
    {
        NoCompression = 0,
        BestSpeed = 1,
        BestCompression = 9,
        DefaultCompression = -1
    }
    
    /// <summary>
    /// Turns the archive's entry collection into add, extract and remove calls that return success
    /// flags or counts; every exception raised inside a method leaves it as a plain Exception, so
    /// callers cannot catch by the original exception type.
    /// </summary>
    public class ZipArchive
    {    
        /// <summary>
        /// Assigned only in the constructors and never replaced, so every property and method below
        /// acts on this one archive object.
        /// </summary>
        private C1.C1Zip.C1ZipFile _zip = null;  // ComponentOne C1Zip           
        /// <summary>
        /// Reused buffer for error text; each method that formats an error sets Length to 0 before
        /// appending, so text from an earlier failure never leaks into the next message.
        /// </summary>
        private StringBuilder _msg = new StringBuilder();
        
        public ZipArchive(string fileName)
        {
            _zip = new C1.C1Zip.C1ZipFile(fileName);
        }
        
        /// <summary>
        /// Builds the archive object as the one-argument constructor does, then stores the password
        /// on it before any other member can run.
        /// </summary>
        public ZipArchive(string fileName, string password)
        {
            _zip = new C1.C1Zip.C1ZipFile(fileName);
            _zip.Password = password;
        }

        public string FileName
        {
            get { return _zip.FileName; }
        }
        
        public int Count
        {
            get { return _zip.Entries.Count; }
        }

        /// <summary>
        /// Builds a new array on every read, so changing the returned array does not touch the
        /// archive, and reading this property inside a loop repeats the copy each time.
        /// </summary>
        public string[] Entries
        {
            get { return GetArrayOfArchiveEntries(); }
        }

        public string Comment
        {
            get { return _zip.Comment; }
            set { _zip.Comment = value; }
        }
        
        /// <summary>
        /// Both directions cast by integer value between ZipCompressionLevel and the library's
        /// level type, with no range check here, so any integer cast to ZipCompressionLevel is
        /// passed on as is.
        /// </summary>
        public ZipCompressionLevel CompressionLevel
        {
            get { return (ZipCompressionLevel)_zip.CompressionLevel; }
            set { _zip.CompressionLevel = (C1.C1Zip.CompressionLevelEnum)value; }
        }
        
        public int MemoryThreshold
        {
            get { return _zip.MemoryThreshold;}
            set { _zip.MemoryThreshold = value; }
        }

        public bool OverwriteHidden
        {
            get { return _zip.OverwriteHidden; }
            set { _zip.OverwriteHidden = value; }
        }

        public bool OverwriteReadOnly
        {
            get { return _zip.OverwriteReadOnly; }
            set { _zip.OverwriteReadOnly = value; }
        }

        public bool OverwriteSystem
        {
            get { return _zip.OverwriteSystem; }
            set { _zip.OverwriteSystem = value; }
        }

        public string TempFileName
        {
            get { return _zip.TempFileName; }
            set { _zip.TempFileName = value; }
        }

        public bool UseUtf8Encoding
        {
            get { return _zip.UseUtf8Encoding; }
            set { _zip.UseUtf8Encoding = value; }
        }

        /// <summary>
        /// Passes the path straight to the entry collection; it returns true whenever it returns,
        /// because any failure is rethrown as a new Exception carrying only the original message.
        /// </summary>
        public bool AddFile(string sourceFile)
        {
            bool rSuccess = false;
            try
            {
                _zip.Entries.Add(sourceFile);
                rSuccess = true;

            } catch (Exception ex)
            { throw new Exception(ex.Message); }
            
            return rSuccess;
        }

        /// <summary>
        /// Same as AddFile(string) but also hands pathLevel to the library unchanged;
        /// GetNumberOfPathLevels is one way to derive such a value from a folder path.
        /// </summary>
        public bool AddFile(string sourceFile, int pathLevel)
        {
            bool rSuccess = false;
            try
            {
                _zip.Entries.Add(sourceFile, pathLevel);
                rSuccess = true;
                
            } catch (Exception ex)
            { throw new Exception(ex.Message); }

            return rSuccess;
        }

        /// <summary>
        /// Passes both names to the library in one call; the true-or-throw result matches the other
        /// AddFile overloads.
        /// </summary>
        public bool AddFile(string sourceFile, string entryName)
        {
            bool rSuccess = false;
            try
            {
                _zip.Entries.Add(sourceFile, entryName);
                rSuccess = true;

            } catch (Exception ex)
            { throw new Exception(ex.Message); }

            return rSuccess;
        }

        /// <summary>
        /// Hands the whole array to the library in one call rather than looping here, so this
        /// wrapper cannot report which file failed.
        /// </summary>
        public bool AddFiles(string[] sourceFiles)
        {
            bool rSuccess = false;
            try
            {
                // This method adds the files specified by an array of file names.
                _zip.Entries.Add(sourceFiles);
                rSuccess = true;

            } catch (Exception ex)
            { throw new Exception(ex.Message); }

            return rSuccess;
        }

        public bool AddFolder(string folderName)
        {
            bool rSuccess = false;
            try
            {   // Function adds all files inside a folder. 
                _zip.Entries.AddFolder(folderName);
                rSuccess = true;

            } catch (Exception ex)
            { throw new Exception(ex.Message); }

            return rSuccess;
        }

        public bool AddFolder(string folderName, string searchPattern)
        {
            bool rSuccess = false;
            try
            {   // Function adds all files matching the specified pattern in the specified folder. 
                _zip.Entries.AddFolder(folderName, searchPattern);
                rSuccess = true;

            } catch (Exception ex)
            { throw new Exception(ex.Message); }

            return rSuccess;
        }

        public bool AddFolder(string folderName, string searchPattern, bool includeSubFolders)
        {
            bool rSuccess = false;
            try
            {   // Function adds all files matching the specified pattern in the specified folder.
                // Function can recursively include the subfolders.
                _zip.Entries.AddFolder(folderName, searchPattern, includeSubFolders);
                rSuccess = true;

            } catch (Exception ex)
            { throw new Exception(ex.Message); }

            return rSuccess;
        }

        /// <summary>
        /// Adds the folders one at a time through AddFolder; if one fails, the exception ends the
        /// loop and folders already added stay in the archive. The null check's message survives
        /// the catch unchanged, since the catch rethrows ex.Message.
        /// </summary>
        public bool AddFolders(string[] folderNames)
        {
            bool rSuccess = false;
            try
            {
                if (folderNames == null)
                    throw new Exception("folderNames parameter cannot be null.");
                
                for (int k = 0; k < folderNames.Length; k++)
                    AddFolder(folderNames[k]);
                
                rSuccess = true;

            } catch (Exception ex)
            { throw new Exception(ex.Message); }

            return rSuccess;
        }

        /// <summary>
        /// Applies the same searchPattern to every folder, with the same stop-on-first-failure rule
        /// as AddFolders(string[]).
        /// </summary>
        public bool AddFolders(string[] folderNames, string searchPattern)
        {
            bool rSuccess = false;
            try
            {
                if (folderNames == null)
                    throw new Exception("folderNames parameter cannot be null.");

                for (int k = 0; k < folderNames.Length; k++)
                    AddFolder(folderNames[k], searchPattern);
                
                rSuccess = true;

            } catch (Exception ex)
            { throw new Exception(ex.Message); }

            return rSuccess;
        }

        /// <summary>
        /// Same loop again, passing includeSubFolders through to each AddFolder call.
        /// </summary>
        public bool AddFolders(string[] folderNames, string searchPattern, bool includeSubFolders)
        {
            bool rSuccess = false;
            try
            {
                if (folderNames == null)
                    throw new Exception("folderNames parameter cannot be null.");

                for (int k = 0; k < folderNames.Length; k++)
                    AddFolder(folderNames[k], searchPattern, includeSubFolders);
               
                rSuccess = true;

            } catch (Exception ex)
            { throw new Exception(ex.Message); }

            return rSuccess;
        }

        /// <summary>
        /// Derives pathLevels from the folder path, then delegates to the four-argument AddFolderEx
        /// with pattern *.* and subfolders included. For example, C:\Data\Reports yields 2, so
        /// files directly inside it are added with level 2.
        /// </summary>
        public bool AddFolderEx(string folderName)
        {
            int pathLevels = 0;

            try
            {
                // Get the number of sub-folder levels in folderName sent into our method.
                pathLevels = GetNumberOfPathLevels(folderName);

            }
            catch (Exception ex)
            { throw new Exception(ex.Message); }

            return AddFolderEx(folderName, "*.*", true, pathLevels);
        }

        /// <summary>
        /// Like AddFolderEx(string), but the caller decides whether subfolders are walked.
        /// </summary>
        public bool AddFolderEx(string folderName, bool includeSubFolders)
        {
            int pathLevels = 0;

            try
            {
                // Get the number of sub-folder levels in folderName sent into our method.
                pathLevels = GetNumberOfPathLevels(folderName);

            }
            catch (Exception ex)
            { throw new Exception(ex.Message); }

            return AddFolderEx(folderName, "*.*", includeSubFolders, pathLevels);
        }

        /// <summary>
        /// Skips the path-level calculation and uses the caller's pathLevels for the root folder.
        /// </summary>
        public bool AddFolderEx(string folderName, bool includeSubFolders, int pathLevels)
        {
            return AddFolderEx(folderName, "*.*", includeSubFolders, pathLevels);
        }

        public bool AddFolderEx(string folderName, int pathLevels)
        {
            return AddFolderEx(folderName, "*.*", true, pathLevels);
        }

        /// <summary>
        /// Computes pathLevels from the folder, keeps subfolders included, and filters files by
        /// searchPattern.
        /// </summary>
        public bool AddFolderEx(string folderName, string searchPattern)
        {
            int pathLevels = 0;

            try
            {
                // Get the number of sub-folder levels in folderName sent into our method.
                pathLevels = GetNumberOfPathLevels(folderName);

            }
            catch (Exception ex)
            { throw new Exception(ex.Message); }

            return AddFolderEx(folderName, searchPattern, true, pathLevels);
        }

        public bool AddFolderEx(string folderName, string searchPattern, bool includeSubFolders)
        {
            int pathLevels = 0;

            try
            {
                // Get the number of sub-folder levels in folderName sent into our method.
                pathLevels = GetNumberOfPathLevels(folderName);

            }
            catch (Exception ex)
            { throw new Exception(ex.Message); }

            return AddFolderEx(folderName, searchPattern, includeSubFolders, pathLevels);
        }

        /// <summary>
        /// Lists each file directly in the folder, tests it against searchPattern through
        /// PFFileSpec, and adds each match with pathLevels; when includeSubFolders is set, each
        /// subfolder is then processed by a recursive call with pathLevels + 1. Starting at
        /// C:\Data\Reports with level 2, a file in C:\Data\Reports\Sub is added with level 3. The
        /// PFFileSpec is built before the try, so an exception from its constructor is not
        /// rewrapped.
        /// </summary>
        public bool AddFolderEx(string folderName, string searchPattern, bool includeSubFolders, int pathLevels)
        {
            bool rSuccess = false;
            string path = folderName;
            PFFileSpec fileSpec = new PFFileSpec(searchPattern);
            
            try
            {
                // Normalizes the folder path to end in a separator before it is listed.
                if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    path += Path.DirectorySeparatorChar;  // ensure a trailing separator

                // Returns only files directly in this folder; deeper files come from the recursive
                // calls below.
                string[] fileNames = Directory.GetFiles(path);

                foreach (string fileName in fileNames)
                {
                    // Files that fail the pattern are skipped without notice and do not change the
                    // returned flag.
                    if (fileSpec.IsMatch(fileName))
                        _zip.Entries.Add(fileName, pathLevels);
                }

                if (includeSubFolders)
                {   // Get a list of the subfolder in the specified folder
                    string[] folderNames = Directory.GetDirectories(path);
                    
                    // Each nested call rethrows its own errors, so a failure in a deep subfolder
                    // ends the whole walk, leaving files found before it already added.
                    for (int j = 0; j < folderNames.Length; j++)
                        AddFolderEx(folderNames[j], searchPattern, includeSubFolders, pathLevels + 1);
                }

                rSuccess = true;

            } catch (Exception ex)
            { throw new Exception(ex.Message); }

            return rSuccess;
        }

        /// <summary>
        /// Uses the same pathLevels for every root folder, unlike the overloads without that
        /// argument, which compute it per folder with GetNumberOfPathLevels.
        /// </summary>
        public bool AddFoldersEx(string[] folderNames, string searchPattern, bool includeSubFolders, int pathLevels)
        {
            bool rSuccess = false;
            try
            {
                if (folderNames == null)
                    throw new Exception("folderNames parameter cannot be null.");

                for (int k = 0; k < folderNames.Length; k++)
                    AddFolderEx(folderNames[k], searchPattern, includeSubFolders, pathLevels);
                
                rSuccess = true;

            } catch (Exception ex)
            { throw new Exception(ex.Message); }

            return rSuccess;
        }

        /// <summary>
        /// Computes pathLevels separately for each folder, so roots at different depths each start
        /// from their own level.
        /// </summary>
        public bool AddFoldersEx(string[] folderNames, string searchPattern, bool includeSubFolders)
        {
            bool rSuccess = false;
            int pathLevels;

            try
            {
                if (folderNames == null)
                    throw new Exception("folderNames parameter cannot be null.");

                for (int k = 0; k < folderNames.Length; k++)
                {
                    pathLevels = GetNumberOfPathLevels(folderNames[k]);
                    AddFolderEx(folderNames[k], searchPattern, includeSubFolders, pathLevels);
                }
                
                rSuccess = true;

            } catch (Exception ex)
            { throw new Exception(ex.Message); }

            return rSuccess;
        }

        /// <summary>
        /// Per-folder path levels as above, with every file matched through the pattern *.*.
        /// </summary>
        public bool AddFoldersEx(string[] folderNames, bool includeSubFolders)
        {
            bool rSuccess = false;
            int pathLevels;
            try
            {
                if (folderNames == null)
                    throw new Exception("folderNames parameter cannot be null.");

                for (int k = 0; k < folderNames.Length; k++)
                {
                    pathLevels = GetNumberOfPathLevels(folderNames[k]);
                    AddFolderEx(folderNames[k], "*.*", includeSubFolders, pathLevels);
                }

                rSuccess = true;

            } catch (Exception ex)
            { throw new Exception(ex.Message); }

            return rSuccess;
        }

        /// <summary>
        /// Fixed pathLevels for every root and pattern *.*; includeSubFolders comes from the
        /// caller.
        /// </summary>
        public bool AddFoldersEx(string[] folderNames, bool includeSubFolders, int pathLevels)
        {
            bool rSuccess = false;
            try
            {
                if (folderNames == null)
                    throw new Exception("folderNames parameter cannot be null.");

                for (int k = 0; k < folderNames.Length; k++)
                    AddFolderEx(folderNames[k], "*.*", includeSubFolders, pathLevels);

                rSuccess = true;

            } catch (Exception ex)
            { throw new Exception(ex.Message); }
            
            return rSuccess;
        }

        /// <summary>
        /// Fixed pathLevels for every root, pattern *.*, subfolders always included.
        /// </summary>
        public bool AddFoldersEx(string[] folderNames, int pathLevels)
        {
            bool rSuccess = false;
            try
            {
                if (folderNames == null)
                    throw new Exception("folderNames parameter cannot be null.");

                for (int k = 0; k < folderNames.Length; k++)
                    AddFolderEx(folderNames[k], "*.*", true, pathLevels);

                rSuccess = true;

            } catch (Exception ex)
            { throw new Exception(ex.Message); }

            return rSuccess;
        }

        /// <summary>
        /// Per-folder path levels with the caller's pattern, subfolders always included.
        /// </summary>
        public bool AddFoldersEx(string[] folderNames, string searchPattern)
        {
            bool rSuccess = false;
            int pathLevels;

            try
            {
                if (folderNames == null)
                    throw new Exception("folderNames parameter cannot be null.");

                for (int k = 0; k < folderNames.Length; k++)
                {
                    pathLevels = GetNumberOfPathLevels(folderNames[k]);
                    AddFolderEx(folderNames[k], searchPattern, true, pathLevels);
                }
                
                rSuccess = true;

            } catch (Exception ex)
            { throw new Exception(ex.Message); }

            return rSuccess;
        }

        /// <summary>
        /// Per-folder path levels, pattern *.*, subfolders always included.
        /// </summary>
        public bool AddFoldersEx(string[] folderNames)
        {
            bool rSuccess = false;
            int pathLevels;

            try
            {
                if (folderNames == null)
                    throw new Exception("folderNames parameter cannot be null.");

                for (int k = 0; k < folderNames.Length; k++)
                {
                    pathLevels = GetNumberOfPathLevels(folderNames[k]);
                    AddFolderEx(folderNames[k], "*.*", true, pathLevels);
                }
               
                rSuccess = true;

            } catch (Exception ex)
            { throw new Exception(ex.Message); }

            return rSuccess;
        }

        /// <summary>
        /// Returns 1 when the entry exists and was extracted, 0 when the archive has no entry by
        /// that name; where the file lands is left to the library.
        /// </summary>
        public int Extract(string entryName)
        {
            int rCount = 0;

            try
            {
                if (_zip.Entries.Contains(entryName))
                {
                    _zip.Entries.Extract(entryName);
                    rCount = 1;
                }
            } catch (Exception ex)
            { throw new Exception(ex.Message); }

            return rCount;
        }

        /// <summary>
        /// Checks for the entry first, so a missing name gives 0 instead of reaching the library;
        /// destFileName is passed on unchanged.
        /// </summary>
        public int Extract(string entryName, string destFileName)
        {
            int rCount = 0;

            try
            {
                if (_zip.Entries.Contains(entryName))
                {
                    _zip.Entries.Extract(entryName, destFileName);
                    rCount = 1;
                }

            } catch (Exception ex)
            { throw new Exception(ex.Message); }

            return rCount;
        }
        
        /// <summary>
        /// A null or empty array yields 0 without touching the archive; names not found are
        /// skipped, and the first failed extraction ends the loop with earlier entries already
        /// written.
        /// </summary>
        public int Extract(string[] entryNames)
        {   // Returns the number of entries extracted
            int rCount = 0;
            int entryCount = entryNames != null ? entryNames.Length : 0;

            try
            {
                if (entryCount > 0)
                {
                    for (int k = 0; k < entryCount; k++)
                    {
                        if (_zip.Entries.Contains(entryNames[k])) // Check if the archive contains the specified entry name
                        {
                            _zip.Entries.Extract(entryNames[k]);  // extract with path
                            rCount++;
                        }
                    }
                }

            } catch (Exception ex)
            {
                // Clears the shared buffer first, so the thrown message holds only this failure's
                // text as produced by AppMessages.FormatErrorMessage.
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(ex));
                throw new Exception(_msg.ToString());
            }

            return rCount;
        }

        /// <summary>
        /// Same counting as Extract(string[]), but each found entry is written under
        /// destinationFolder instead of where the library would place it.
        /// </summary>
        public int Extract(string[] entryNames, string destinationFolder)
        {   // Returns the number of entries extracted
            int rCount = 0;
            int entryCount = entryNames != null ? entryNames.Length : 0;
            string fname = string.Empty;

            try
            {
                if (entryCount > 0)
                {
                    for (int k = 0; k < entryCount; k++)
                    {
                        if (_zip.Entries.Contains(entryNames[k]))  // Check if the archive contains the specified entry name
                        {
                            // Resolves the entry under destinationFolder and throws if the result
                            // falls outside it; that exception ends the loop like any other
                            // failure.
                            fname = GetDestinationFileName(destinationFolder, entryNames[k]);   // destination file = destinationFolder\sub-folder\filename.ext
                            _zip.Entries.Extract(entryNames[k], fname);   // extract with filepath
                            rCount++;
                        }
                    }
                }

            } catch (Exception ex)
            {
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(ex));
                throw new Exception(_msg.ToString());
            }

            return rCount;
        }

        /// <summary>
        /// Walks entries by index and tests each stored FileName against the pattern; the entry
        /// count is read once before the loop, and an empty archive returns 0.
        /// </summary>
        public int ExtractWildcard(string searchPattern)
        {   // Returns the number of entries extracted
            int rCount = 0;
            int entryCount = _zip.Entries.Count;
            // Built outside the try, so a bad pattern surfaces as PFFileSpec's own exception
            // rather than the formatted message.
            PFFileSpec filespec = new PFFileSpec(searchPattern);

            try
            {
                if (entryCount > 0)
                {
                    for (int k = 0; k < entryCount; k++)
                    {
                        C1.C1Zip.C1ZipEntry entry = _zip.Entries[k];
                        if (filespec.IsMatch(entry.FileName))
                        {
                            _zip.Entries.Extract(entry.FileName);  // extract with path
                            rCount++;
                        }
                    }
                }

            } catch (Exception ex)
            {
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(ex));
                throw new Exception(_msg.ToString());
            }

            return rCount;
        }

        /// <summary>
        /// Note the argument order: destinationFolder comes first and searchPattern second, the
        /// reverse of what the one-argument overload might suggest.
        /// </summary>
        public int ExtractWildcard(string destinationFolder, string searchPattern)
        {   // Returns the number of entries extracted
            int rCount = 0;
            int entryCount = _zip.Entries.Count;
            string destFileName = string.Empty;
            PFFileSpec filespec = new PFFileSpec(searchPattern);

            try
            {
                if (entryCount > 0)
                {
                    for (int k = 0; k < entryCount; k++)
                    {
                        C1.C1Zip.C1ZipEntry entry = _zip.Entries[k];
                        if (filespec.IsMatch(entry.FileName))
                        {
                            // Matched entries go through the same containment check as
                            // Extract(string[], string), so one entry resolving outside the folder
                            // stops the remaining extractions.
                            destFileName = GetDestinationFileName(destinationFolder, entry.FileName);  // destination file = destinationFolder\sub-folder\filename.ext
                            _zip.Entries.Extract(entry.FileName, destFileName);  // extract with filepath
                            rCount++;
                        }
                    }
                }

            } catch (Exception ex)
            {
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(ex));
                throw new Exception(_msg.ToString());
            }

            return rCount;
        }

        /// <summary>
        /// Creates the destination folder if needed, extracts everything with one library call, and
        /// returns Count, the total number of entries, rather than a tally of files actually
        /// written.
        /// </summary>
        public int ExtractAll(string destinationFolder)
        {   // Returns the number of entries extracted
            int rCount = 0;

            try
            {
                if (!Directory.Exists(destinationFolder))
                    Directory.CreateDirectory(destinationFolder);

                // Copy the archive content to a new location
                _zip.Entries.ExtractFolder(destinationFolder);
                rCount = this.Count;

            } catch (Exception ex)
            {
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(ex));
                throw new Exception(_msg.ToString());
            }

            return rCount;
        }

        /// <summary>
        /// Alias for ExtractAll with the same result and errors.
        /// </summary>
        public int ExtractFolder(string destinationFolder)
        {   // Returns the number of entries extracted
            return ExtractAll(destinationFolder);
        }

        /// <summary>
        /// Returns the library's answer; errors are rethrown with the original message only.
        /// </summary>
        public bool Contains(string entryName)
        {
            bool found = false;

            try
            {
                if (_zip.Entries.Contains(entryName))
                    found = true;

            } catch (Exception ex)
            { throw new Exception(ex.Message); }

            return found;
        }

        /// <summary>
        /// Returns 1 when an entry was removed and 0 when the name is absent, so callers can add up
        /// results.
        /// </summary>
        public int Remove(string entryName)
        {
            int rCount = 0;

            try
            {
                if (_zip.Entries.Contains(entryName))
                {
                    _zip.Entries.Remove(entryName);
                    rCount = 1;
                }

            } catch (Exception ex)
            {
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(ex));
                throw new Exception(_msg.ToString());
            }

            return rCount;
        }

        /// <summary>
        /// A null array throws inside the try and comes back as a formatted message. Each name is
        /// checked here and again inside Remove(string), and the count rises only for names that
        /// were found.
        /// </summary>
        public int Remove(string[] entryNames)
        {   // Returns the number of entries removed
            int rCount = 0;

            try
            {
                for (int k = 0; k < entryNames.Length; k++)
                {
                    if (_zip.Entries.Contains(entryNames[k]))
                    {
                        Remove(entryNames[k]);
                        rCount++;
                    }
                }

            } catch (Exception ex)
            {
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(ex));
                throw new Exception(_msg.ToString());
            }

            return rCount;
        }

        /// <summary>
        /// Copies every entry name into an array first and then removes by name, so the removal
        /// loop never indexes into a collection that shrinks as it goes. An empty archive returns
        /// 0.
        /// </summary>
        public int RemoveAll()
        {   // Returns the number of entries removed
            int rCount = 0;
            string[] entryNames = null;

            try
            {
                if (_zip.Entries.Count > 0)
                {
                    entryNames = new string[_zip.Entries.Count];
                    
                    for (int k = 0; k < _zip.Entries.Count; k++)
                        entryNames[k] = _zip.Entries[k].FileName;
                    
                    for (int k = 0; k < entryNames.Length; k++)
                    {
                        _zip.Entries.Remove(entryNames[k]);
                        rCount++;
                    }
                }

            } catch (Exception ex)
            {
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(ex));
                throw new Exception(_msg.ToString());
            }

            return rCount;
        }

        /// <summary>
        /// Uses the same copy-then-remove approach as RemoveAll, but only names matching
        /// searchPattern through PFFileSpec are removed and counted.
        /// </summary>
        public int RemoveWildcard(string searchPattern)
        {   // Returns the number of entries removed
            int rCount = 0;
            string[] entryNames = null;
            PFFileSpec filespec = new PFFileSpec(searchPattern);

            try
            {
                if (_zip.Entries.Count > 0)
                {
                    entryNames = new string[_zip.Entries.Count];

                    for (int k = 0; k < _zip.Entries.Count; k++)
                        entryNames[k] = _zip.Entries[k].FileName;

                    for (int k = 0; k < entryNames.Length; k++)
                    {
                        if (filespec.IsMatch(entryNames[k]))
                        {
                            _zip.Entries.Remove(entryNames[k]);
                            rCount++;
                        }
                    }
                }

            } catch (Exception ex)
            {
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(ex));
                throw new Exception(_msg.ToString());
            }

            return rCount;
        }

        /// <summary>
        /// Counts folder names in a path, ignoring drive specs and blank segments. Example:
        /// C:\Data\Reports becomes C:\Data\Reports\ and splits into C:, Data, Reports and an empty
        /// last part, giving 4; C: holds a colon and the last part is empty, so two are subtracted,
        /// leaving 2. An empty string returns 0; a null one throws.
        /// </summary>
        public static int GetNumberOfPathLevels(string sourcePath)
        {
            int rCount = 0;
            string[] pathParts = null;
            string path = sourcePath;

            if (sourcePath.Length > 0)
            {
                // The added separator always leaves an empty last part after the split, which the
                // loop subtracts, so inputs with and without a trailing separator give the same
                // count.
                if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    path += Path.DirectorySeparatorChar;  // ensure a trailing separator

                pathParts = path.Split(Path.DirectorySeparatorChar);
                rCount = pathParts.Length;

                if (rCount > 0)
                {
                    if (pathParts[0].StartsWith(@"\\"))  // It's a UNC path       
                        rCount--;  // subtract the first element of the UNC Server name          

                    for (int k = 0; k < pathParts.Length; k++)
                    {
                        if (pathParts[k].Contains(":"))
                            rCount--;   // discard a device spec
                        // Also removes the empty parts produced by doubled separators, and parts
                        // that are only whitespace.
                        if (pathParts[k].Trim().Length == 0)
                            rCount--;   // discard a null folder name
                    }
                }

                // Several subtractions can push the count below zero, so it is clamped here.
                if (rCount < 0)
                    rCount = 0;   // ensure we don't wind up with a negative number
            }

            return rCount;
        }

        /// <summary>
        /// Joins destinationFolder and entryName and checks that the full path stays inside the
        /// folder, but returns the joined path rather than the full one. Example: with C:\Out and
        /// docs\a.txt the full path C:\Out\docs\a.txt starts with C:\Out\ and is returned; with
        /// ..\a.txt it resolves to C:\a.txt and an exception is thrown. An empty destinationFolder
        /// makes the current directory the base.
        /// </summary>
        private static string GetDestinationFileName(string destinationFolder, string entryName)
        {
            string destFileName = Path.Combine(destinationFolder, entryName);
            string baseFolder = Path.GetFullPath(string.IsNullOrEmpty(destinationFolder) ? "." : destinationFolder);
            // The trailing separator stops a sibling folder such as C:\Output from passing the
            // prefix test for C:\Out.
            if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFolder += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(destFileName);
            // The prefix comparison ignores case.
            if (!fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
                throw new Exception("Entry " + entryName + " resolves to a location outside the destination folder.");
            return destFileName;
        }

        /// <summary>
        /// Copies each entry's FileName in collection order; an empty archive gives an empty array,
        /// not null.
        /// </summary>
        private string[] GetArrayOfArchiveEntries()
        {
            List<string> rItems = new List<string>();

            foreach (C1.C1Zip.C1ZipEntry entry in _zip.Entries)
                rItems.Add(entry.FileName);
            
            return rItems.ToArray();
        }

    }
}
