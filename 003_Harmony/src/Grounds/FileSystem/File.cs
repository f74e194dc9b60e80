/*
 * Wraps a regular file path with operations that read, write, copy, move, create, delete, GZIP
 * and protect it, reporting each outcome through a Result error code instead of an exception, in
 * the same way as Folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace            Harmony.Grounds.FileSystem
{
    /// <summary>
    /// Represent a regular file
    /// </summary>
    /// <seealso cref="Item" />
    public class                                File : Item
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="File"/> class.
        /// </summary>
        /// <param name="path">The file's absolute or relative path on the filesystem</param>
        public                                  File(string path)
            : base(path)
        {}


        /// <summary>
        /// Runs a System.IO action on the file, logging and mapping any exception to an error code
        /// </summary>
        private Result<T>                       Attempt<T>(string action, Func<T> operation)
        {
            try
            {
                return operation();
            }
            catch (Exception exception)
            {
                Logger.ERR($"Failure while {action} the file [{Path}] due to exception: {exception}");
                return Error.AAERROR_EXCEPTION;
            }
        }


        /// <summary>
        /// Moves the <see cref="File"/> to a new location on the base filesystem
        /// </summary>
        /// <returns>Error code</returns>
        public override Result<_>               Move(Item target)
        {
            if (target is not File)
                return Error.AAERROR_INVALID_PARAM;
            if (!Exists())
                return Error.AAERROR_NOT_FOUND;
            if (target.Exists())
                return Error.AAERROR_ALREADY_EXIST;

            return Attempt<_>("moving", () => { System.IO.File.Move(Path, target.Path); return new _(); });
        }


        /// <summary>
        /// Copies the file to the target location, replacing any file already there
        /// </summary>
        /// <returns>Error code</returns>
        public Result<_>                        Copy(File target)
        {
            if (!Exists())
                return Error.AAERROR_NOT_FOUND;

            return Attempt<_>("copying", () => { System.IO.File.Copy(Path, target.Path, true); return new _(); });
        }


        /// <summary>
        /// Removes the file from the system; a missing file counts as removed
        /// </summary>
        /// <returns>Error code</returns>
        public override Result<_>               Delete()
        {
            return Attempt<_>("deleting", () => { System.IO.File.Delete(Path); return new _(); });
        }


        /// <summary>
        /// Creates the file, empty, if it does not exist yet
        /// </summary>
        /// <returns>Error code</returns>
        public override Result<_>               Create()
        {
            return Exists() ? new _() : Attempt<_>("creating", () => { System.IO.File.Create(Path).Dispose(); return new _(); });
        }


        /// <summary>
        /// Compress the current file into a GZIP archive
        /// </summary>
        /// <returns>Error code</returns>
        public override Result<_>               Compress(File target, bool removeAfterCompression)
        {
            if (!Exists())
                return Error.AAERROR_NOT_FOUND;
            if (target.Exists())
                return Error.AAERROR_ALREADY_EXIST;

            Result<_> ret = Attempt<_>("compressing", () =>
            {
                using (FileStream source = System.IO.File.OpenRead(Path))
                using (FileStream output = System.IO.File.Create(target.Path))
                using (GZipStream archive = new GZipStream(output, CompressionLevel.Optimal))
                {
                    source.CopyTo(archive);
                }
                return new _();
            });

            return ret.Ok() && removeAfterCompression ? Delete() : ret;
        }


        /// <summary>
        /// Gets the extension of the file, with its leading dot
        /// </summary>
        /// <returns>Error code / the extension</returns>
        public Result<string>                   GetExtension()
        {
            string extension                    = System.IO.Path.GetExtension(Path);
            return string.IsNullOrEmpty(extension) ? Error.AAERROR_NOT_FOUND : extension;
        }


        /// <summary>
        /// Reads the whole content of the file as text
        /// </summary>
        /// <returns>Error code / the content</returns>
        public Result<string>                   Read()
        {
            return Exists() ? Attempt("reading", () => System.IO.File.ReadAllText(Path)) : Error.AAERROR_NOT_FOUND;
        }


        /// <summary>
        /// Reads the whole content of the file as bytes
        /// </summary>
        /// <returns>Error code / the content</returns>
        public Result<byte[]>                   ReadBytes()
        {
            return Exists() ? Attempt("reading", () => System.IO.File.ReadAllBytes(Path)) : Error.AAERROR_NOT_FOUND;
        }


        /// <summary>
        /// Reads the content of the file line by line
        /// </summary>
        /// <returns>Error code / the lines</returns>
        public Result<string[]>                 ReadLines()
        {
            return Exists() ? Attempt("reading", () => System.IO.File.ReadAllLines(Path)) : Error.AAERROR_NOT_FOUND;
        }


        /// <summary>
        /// Replaces the content of the file with the given text, creating the file when missing
        /// </summary>
        /// <returns>Error code</returns>
        public Result<_>                        Write(string content)
        {
            return Attempt<_>("writing", () => { System.IO.File.WriteAllText(Path, content); return new _(); });
        }


        /// <summary>
        /// Encrypts the data for the current user and stores it as the content of the file
        /// </summary>
        /// <returns>Error code</returns>
        public Result<_>                        EncryptDPAPI(byte[] content)
        {
            return Attempt<_>("encrypting", () =>
            {
                System.IO.File.WriteAllBytes(Path, ProtectedData.Protect(content, null, DataProtectionScope.CurrentUser));
                return new _();
            });
        }


        /// <summary>
        /// Reads the content of the file and decrypts it for the current user
        /// </summary>
        /// <returns>Error code / the decrypted data</returns>
        public Result<byte[]>                   DecryptDPAPI()
        {
            return Exists() ? Attempt("decrypting", () => ProtectedData.Unprotect(System.IO.File.ReadAllBytes(Path), null,
                                                                                   DataProtectionScope.CurrentUser))
                            : Error.AAERROR_NOT_FOUND;
        }
    }
}
