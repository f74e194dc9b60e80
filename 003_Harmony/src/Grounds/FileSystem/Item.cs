/*
 * Base for file-system entries. It fixes an absolute path at construction, reads the entry's
 * attributes on demand to tell folders apart, and derives the name and the parent from the path
 * string. Identity means the same full path held by the same runtime type, and the hash follows
 * the path alone. Subclasses supply Delete, Move, Create and Compress; of the members here, only
 * Exists and the attribute read behind IsFolder touch the disk after construction.
 */
using System;
using System.IO;

namespace            Harmony.Grounds.FileSystem
{
    /// <summary>
    /// Represent a generic object on the file system (a file, a folder, etc.)
    /// </summary>
    public abstract class                   Item
    {
        private readonly string             m_path;
        /// <summary>
        /// Cached attributes, null when the path does not exist or could not be read; only IsFolder
        /// uses them, and it refreshes them first.
        /// </summary>
        private FileAttributes?             m_attributes;


        /// <summary>
        /// Gets the path for the object
        /// </summary>
        /// <value>The object's path</value>
        public string                       Path => m_path;


        /// <summary>
        /// Initializes a new instance of the <see cref="Item"/> class.
        /// </summary>
        /// <param name="path">Absolute or relative path towards the object on the filesystem</param>
        protected                           Item(string path)
        {
            m_attributes                    = null;
            try
            {
                // Relative paths are resolved against the process's current directory at this
                // moment; the stored path never changes afterwards. Off Windows the Windows
                // separators the callers write are turned into the system's one.
                m_path                          = System.IO.Path.GetFullPath(OperatingSystem.IsWindows() ? path : path.Replace('\\', '/'));
            }
            catch (Exception exception)
            {
                Logger.WRN($"Failure in retrieving the absolute path for the item [{path}] due to " +
                            $"exception: [{exception}]");
                // On failure the raw string is kept, so Path may stay relative or malformed, and
                // later System.IO calls decide how it behaves.
                m_path                          = path;
            }

            SafelyGetAttributes();
        }


        /// <summary>
        /// Attempts to retrieve the attributes of the file without throwing exceptions
        /// </summary>
        private void                        SafelyGetAttributes()
        {
            if (System.IO.Path.Exists(m_path))
            {
                try
                {
                    // File.GetAttributes also works for directories, which IsFolder relies on; the
                    // entry can vanish between the existence test and this call, hence the catch.
                    m_attributes                = System.IO.File.GetAttributes(m_path);
                }
                catch (Exception exception)
                {
                    Logger.WRN($"Failure in retrieving the attributes for the item [{m_path}] due to " +
                                $"exception: {exception}");
                    m_attributes                = null;
                }
            }
            else
            {
                m_attributes = null;
            }
        }


        /// <summary>
        /// Deletes the item (without consideration for its nature)
        /// </summary>
        /// <returns>Error code</returns>
        /// <seealso cref="AAOK"/>
        public abstract Result<_>           Delete();


        /// <summary>
        /// Check if the object actually exist in reality on the base system.
        /// </summary>
        /// <returns><c>true</c> if the object exists on the base file system,
        /// <c>false</c> otherwise</returns>
        public bool                         Exists()
        {
            // Path.Exists is true for both files and directories, so this check does not tell them
            // apart.
            return System.IO.Path.Exists(m_path);
        }


        /// <summary>
        /// Check if the item points to a folder instead of a regular file.
        /// </summary>
        /// <returns><c>true</c> if the object points to a folder, <c>false</c> otherwise</returns>
        public bool                         IsFolder()
        {
            // Attributes are re-read on every call because the entry may have been created,
            // deleted or replaced since construction.
            SafelyGetAttributes();
            // Check if the file exists in the first place, return false otherwise.
            return (m_attributes != null ?
                        ((FileAttributes)m_attributes & FileAttributes.Directory) == FileAttributes.Directory :
                        false);
        }


        /// <summary>
        /// Get the basename of the file (the name of the file without any detail about the path to the file)
        /// </summary>
        /// <returns>Error code / the basename of the file</returns>
        /// <seealso cref="AAERROR_NOT_FOUND"/>
        public Result<string>               Basename()
        {
            Result<string> ret                  = Error.AAERROR_NOT_FOUND;
            // GetFileName takes the text after the last separator, so /data/app/a.txt gives a.txt,
            // while a path ending in a separator gives an empty name that still counts as success.
            var path                            = System.IO.Path.GetFileName(Path);
            if (path != null)
            {
                ret                             = path;
            }

            return ret;
        }


        /// <summary>
        /// Get the name of the folder containing the file
        /// </summary>
        /// <returns>Error code / the folder the file located in</returns>
        /// <seealso cref="AAERROR_NOT_FOUND"/>
        public Result<Folder>               Dirname()
        {
            Result<Folder>                  ret     = Error.AAERROR_NOT_FOUND;
            // /data/app/a.txt yields the Folder /data/app; a root such as / has no parent, so
            // GetDirectoryName returns null and the result stays AAERROR_NOT_FOUND.
            var path                                = System.IO.Path.GetDirectoryName(m_path);

            if (path != null)
                ret                                 = new Folder(path);

            return ret;
        }


        /// <summary>
        /// Moves / copies the file between various locations on the hard disk. The operation is irreversible.
        /// </summary>
        /// <param name="target">A file object pointing to a different location for the file so that
        /// it can be moved / copied at</param>
        /// <returns>Error code</returns>
        public abstract Result<_>           Move(Item target);


        /// <summary>
        /// Tries to create a new file with the same informations as the current file.
        /// </summary>
        /// <returns>Error code</returns>
        public abstract Result<_>           Create();


        /// <summary>
        /// Compress the current file into a GZIP archive
        /// </summary>
        /// <returns>Error code</returns>
        /// <seealso cref="AAOK"/>
        public abstract Result<_>           Compress(File target, bool removeAfterCompression);


        /// <summary>
        /// Determines if the provided object is equal to the caller
        /// </summary>
        /// <param name="first">An object</param>
        /// <param name="second">The other object</param>
        /// <returns><c>true</c> if the objects are equals (they are the same file on disk but the object
        /// type may vary), <c>false otherwise</c></returns>
        public static bool                  operator ==(Item first, Item second)
        {
            // Two nulls are equal, and a null against an object is not; the check uses 'is null',
            // because == here would call this operator again.
            if (first is null || second is null)
            {
                return first is null && second is null;
            }

            // Paths are compared as exact ordinal strings, so case and a trailing separator
            // matter, and a File and a Folder with the same path are not equal.
            return first.m_path == second.m_path && first.GetType() == second.GetType();
        }


        /// <summary>
        /// Determines if the provided object is different from the caller (they don't represent the same
        /// file on the filesystem, or the type of the two objects is different)
        /// </summary>
        /// <param name="first">An object</param>
        /// <param name="second">The other object</param>
        /// <returns><c>true</c> if the objects are distinct, <c>false otherwise</c></returns>
        public static bool                  operator !=(Item first, Item second)
        {
            // Negates the == operator above, so its null and type rules carry over.
            return first == second == false;
        }


        /// <summary>
        /// Determines if the provided object is equal to the caller
        /// </summary>
        /// <param name="other">Another object to compare the caller to</param>
        /// <returns><c>true</c> if the objects are equals (they are the same file on disk but the object
        /// type may vary), <c>false otherwise</c></returns>
        public override bool                Equals(Object? other)
        {
            return other is Item && this == (Item)other;
        }


        /// <summary>
        /// Gets the hash code for the underlying object (this is a hash of the object's path in disk)
        /// </summary>
        /// <returns>Hash code of the object</returns>
        public override int                 GetHashCode()
        {
            // Hashes the path only, which stays consistent with == because equal items always
            // share a path; this is what lets Folder serve as a dictionary key.
            return m_path.GetHashCode();
        }
    }
}
