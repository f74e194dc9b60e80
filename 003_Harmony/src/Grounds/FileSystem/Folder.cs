/*
 * Wraps a directory path with operations that move, create, delete, zip and list it, reporting
 * each outcome through a Result error code instead of an exception. Each operation checks
 * existence first, runs the System.IO call inside a try block, logs any exception and maps it to
 * an error code. Delete, ForceDelete and Create decide their result by checking existence again
 * after the attempt, so the wanted end state counts as success even when nothing was done. A
 * DirectoryInfo is kept in m_info, filled by Create or on the first GetFiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace            Harmony.Grounds.FileSystem
{
    /// <summary>
    /// Represent a generic folder
    /// </summary>
    /// <seealso cref="Item" />
    public class                                Folder : Item
    {
        // This attribute can be loaded only when required to.
        private DirectoryInfo?                  m_info = null;


        /// <summary>
        /// Each access builds a new Folder; GetTempPath returns a path ending with a separator,
        /// which GetFullPath keeps, so this Path differs as a string from a Dirname result for the
        /// same directory.
        /// </summary>
        public static Folder                    TMP => new Folder(System.IO.Path.GetTempPath());


        /// <summary>
        /// Get the user's Application Data folder (meaning the Roaming folder on Windows and the
        /// ~/.config folder on Linux)
        /// </summary>
        /// <returns>The path to the User's Application Data folder</returns>
        public static Folder                    APP_DATA => new Folder(Environment.GetFolderPath(
                                                            Environment.SpecialFolder.ApplicationData));


        /// <summary>
        /// Get the User's Shared Application Data folder (meaning the C:\ProgramData folder on Windows
        /// and the /usr/share folder on linux)
        /// </summary>
        /// <returns>The path to the User's Shared Application Data folder</returns>
        public static Folder                    PROGRAM_DATA => new Folder(Environment.GetFolderPath(
                                                            Environment.SpecialFolder.CommonApplicationData));


        /// <summary>
        /// Get the User's Desktop Data folder
        /// </summary>
        /// <returns>The path to the User's Desktop Data folder</returns>
        public static Folder                    DESKTOP => new Folder(Environment.GetFolderPath(
                                                            Environment.SpecialFolder.DesktopDirectory));

        /// <summary>
        /// Initializes a new instance of the <see cref="Folder"/> class.
        /// </summary>
        /// <param name="path">The folder's absolute or relative path on the filesystem</param>
        public                                  Folder(string path)
            : base(path)
        {}


        /// <summary>
        /// Moves the <see cref="Folder"/> to a new location on the base filesystem
        /// </summary>
        /// <param name="target">A file pointing to the new location for the object</param>
        /// <returns>Error code</returns>
        /// <seealso cref="AAOK"/>
        /// <seealso cref="AAERROR_EXCEPTION"/>
        /// <seealso cref="AAERROR_INVALID_PARAM"/>
        /// <seealso cref="AAERROR_NOT_FOUND"/>
        /// <seealso cref="AAERROR_ALREADY_EXIST"/>
        public override Result<_>               Move(Item target)
        {
            // Starts at AAOK and is overwritten by the first failing check, so the later steps run
            // only while ret.Ok() holds.
            Result<_> ret                               = Error.AAOK;

            // Any Folder, including a subclass, is accepted; any other target is refused with
            // AAERROR_INVALID_PARAM before the disk is touched.
            if (target is Folder)
            {
                if (!Exists())
                {
                    Logger.ERR($"Failure in moving non-existing folder [{Path}]");
                    ret                             = Error.AAERROR_NOT_FOUND;
                }
                else if (target.Exists())
                {
                    Logger.ERR($"Failure in moving folder [{Path}] to [{target.Path}] due to it " +
                                "already existing on the system");
                    ret                             = Error.AAERROR_ALREADY_EXIST;
                }

                if (ret.Ok())
                {
                    try
                    {
                        // Directory.Move throws when the destination exists, hence the check
                        // above. After a successful move this object still holds the old path,
                        // because m_path is readonly, so Exists() on it returns false.
                        Directory.Move(Path, target.Path);
                    }
                    catch (Exception e)
                    {
                        Logger.ERR($"Failure in moving folder [{Path}] to [{target.Path}], an exception {e} " +
                                     "was thrown");
                        ret                         = Error.AAERROR_EXCEPTION;
                    }
                }
            }
            else
            {
                Logger.ERR($"Failure in moving the Folder [{Path}] to a non-folder target [{target.Path}]");
                ret                             = Error.AAERROR_INVALID_PARAM;
            }

            return ret;
        }


        /// <summary>
        /// Removes the file or folder (and its children) from the system, permanently. The operation is
        /// irreversible
        /// </summary>
        /// <returns>Error code</returns>
        /// <seealso cref="AAOK"/>
        /// <seealso cref="AAERROR_EXCEPTION"/>
        public Result<_>                         ForceDelete()
        {
            // Defaults to failure and becomes AAOK only if the folder is gone after the attempt,
            // so a folder that never existed also yields AAOK.
            var ret                             = Error.AAERROR_EXCEPTION;

            if (Exists())
            {
                try
                {
                    // The true argument removes all files and subfolders. An exception partway
                    // through is logged, and if anything remains, the existence check below leaves
                    // AAERROR_EXCEPTION.
                    Directory.Delete(Path, true);
                }
                catch (Exception exception)
                {
                    Logger.ERR($"Failure while deleting the folder [{Path}] due to exception: {exception}");
                }
            }

            if (!Exists())
            {
                ret                         = Error.AAOK;
            }

            return ret;
        }


        /// <summary>
        /// Deletes the folder from the filesystem if it is empty. If it's not empty, you must call
        /// <see cref="ForceDelete"/>
        /// </summary>
        /// <returns>Error code</returns>
        /// <seealso cref="AAOK"/>
        /// <seealso cref="AAERROR_EXCEPTION"/>
        public override Result<_>               Delete()
        {
            var ret                             = Error.AAERROR_EXCEPTION;

            if (Exists())
            {
                try
                {
                    // Without the recursive flag, Directory.Delete throws on a folder that is not
                    // empty; the exception is logged, the folder still exists, and the method
                    // returns AAERROR_EXCEPTION.
                    Directory.Delete(Path);
                }
                catch (Exception exception)
                {
                    Logger.ERR($"Failure while deleting the folder [{Path}] due to exception: {exception}");
                }
            }

            if (!Exists())
            {
                ret                         = Error.AAOK;
            }

            return ret;
        }


        /// <summary>
        /// Tries to create a new folder with the same informations as the current object.
        /// </summary>
        /// <returns>Error code</returns>
        /// <seealso cref="AAOK"/>
        /// <seealso cref="AAERROR_EXCEPTION"/>
        /// <seealso cref="AAERROR_NOT_FOUND"/>
        public override Result<_>                Create()
        {
            var ret                             = Error.AAERROR_EXCEPTION;

            // An existing path skips creation and returns AAOK without setting m_info.
            if (!Exists())
            {
                try
                {
                    // CreateDirectory also creates any missing parent folders, and the
                    // DirectoryInfo it returns is kept for GetFiles.
                    m_info                      = Directory.CreateDirectory(Path);
                }
                catch (Exception exception)
                {
                    Logger.ERR($"Failure while creating the folder [{Path}] due to exception: {exception}");
                }
            }

            if (Exists())
            {
                ret                         = Error.AAOK;
            }

            return ret;
        }


        /// <summary>
        /// Compress the current folder into a ZIP archive
        /// </summary>
        /// <returns>Error code</returns>
        /// <seealso cref="AAOK"/>
        /// <seealso cref="AAERROR_EXCEPTION"/>
        /// <seealso cref="AAERROR_ALREADY_EXIST"/>
        /// <seealso cref="AAERROR_NOT_FOUND"/>
        public override Result<_>                Compress(File target, bool removeAfterCompression)
        {
            // The checks run in order: a missing source gives AAERROR_NOT_FOUND, an existing
            // archive path gives AAERROR_ALREADY_EXIST, and either one skips compression.
            Result<_> ret                           = Error.AAOK;

            if (!Exists())
            {
                Logger.ERR($"Failure in compressing non-existing folder [{Path}]");
                ret                             = Error.AAERROR_NOT_FOUND;
            }
            else if (target.Exists())
            {
                Logger.ERR($"Failure in compressing folder [{Path}] to [{target.Path}] due to it " +
                            "already existing on the system");
                ret                             = Error.AAERROR_ALREADY_EXIST;
            }

            //
            // If we have the right to compress the folder, we try to compress it here explicitly using
            // the framework's internal compression system. If the operation was a success, we delete the
            // source folder if we have to (notice it results in an overriden return value, as it should
            // be Error.AAOK if you read the step by step process).
            //
            if (ret.Ok())
            {
                try
                {
                    // Passing true for includeBaseDirectory nests the entries under the folder's
                    // own name, so /data/logs holding a.txt yields the entry logs/a.txt. An
                    // exception here jumps past the removal step.
                    ZipFile.CreateFromDirectory(Path, target.Path,
                                                CompressionLevel.Optimal, true);
                    if (removeAfterCompression)
                    {
                        // ret takes ForceDelete's result, so a failed removal reports an error
                        // even though the archive was already written.
                        if ((ret = ForceDelete()).Err())
                        {
                            // The folder couldn't be deleted and is still present on the disk.
                            Logger.ERR($"Failure in deleting the file after compression, the procedure " +
                                        $"returned the following result: {ret}");
                        }
                    }
                }
                catch (Exception exception)
                {
                    Logger.ERR($"Failure while compressing the file [{Path}] into a GZIP file " +
                                $"[{target.Path}] due to exception: {exception}");
                    ret                         = Error.AAERROR_EXCEPTION;
                }
            }

            return ret;
        }


        /// <summary>
        /// Gets all the the files in a directory matching the specified string
        /// </summary>
        /// <param name="searchPattern">The filter for the files</param>
        /// <returns>Error code / the list of matching files</returns>
        /// <seealso cref="AAERROR_EXCEPTION"/>
        /// <seealso cref="AAERROR_NOT_FOUND"/>
        public Result<List<File>>               GetFiles(string searchPattern)
        {
            Result<List<File>> result               = Error.AAERROR_NOT_FOUND;
            if (Exists())
            {
                try
                {
                    List<File> files                = new List<File>();
                    if(m_info == null)
                    {
                        // m_info is built only once, but EnumerateFiles queries the disk on every
                        // call, so a cached DirectoryInfo still lists the current files.
                        m_info = new DirectoryInfo(Path);
                    }
                    // Only the folder's own files are listed, not subfolders or their contents,
                    // and the pattern takes the usual * and ? wildcards, such as *.json.
                    // Enumeration errors are raised inside this loop and are therefore caught
                    // below.
                    foreach (FileInfo file in m_info.EnumerateFiles(searchPattern))
                    {
                        files.Add(new File(file.FullName));
                    }
                    // An empty folder or no match gives an empty list with success, while a
                    // missing folder keeps AAERROR_NOT_FOUND from the start.
                    result                          = files;
                }
                catch (Exception e)
                {
                    Logger.ERR($"Failure in retrieving the files from the directory [{Path}] due to " +
                                $"exception: {e}");
                    result                          = Error.AAERROR_EXCEPTION;
                }
            }

            return result;
        }
    }
}
