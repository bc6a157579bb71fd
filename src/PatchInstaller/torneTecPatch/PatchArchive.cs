/*
 * Splits one combined executable into two files in an empty destination directory and then runs
 * one of them to unpack its contents. ExtractSelfExtractingArchiveAndPatchInstaller scans the
 * input for the byte sequence Constants.PatchArchiveSelfExtractingArchivePrefix. It writes every
 * byte after that sequence to sfxArchive.exe and every byte before it to MergedPatchInstaller.exe.
 * DoSelfExtract then runs sfxArchive.exe with the argument string x -y. Argument problems throw
 * ArgumentNullException or InvalidOperationException before any file is written, and failures in
 * either later step surface as PatchArchiveExtractException after being logged.
 */
using System;
using System.Diagnostics;
using System.IO;
using torneTec.SetupGen.Helpers.Logging;
using torneTec.SetupGen.PatchInstaller.UserInterface.Forms.Properties;
using torneTec.SetupGen.PatchInstaller.torneTecPatch.Exceptions;
using torneTec.SetupGen.Helpers;

namespace torneTec.SetupGen.PatchInstaller.torneTecPatch
{
    public static class PatchArchive
    {
        /// <summary>
        /// Never returns false: it returns true after both steps, and every failure is thrown. Only
        /// files directly in the destination count as content, so a directory holding just
        /// subdirectories passes the emptiness check.
        /// </summary>
        public static bool ExtractAndUnpackPatchArchive(System.IO.FileInfo archiveFile, System.IO.DirectoryInfo destinationDirectory)
        {
            // Parameter validation.
            if (null == archiveFile)
            {
                Log.Logger.Fatal("Parameter archiveFile must not be null.");
                throw new ArgumentNullException("archiveFile", "Parameter archiveFile must not be null.");
            }
            // Arguments are checked in order, archive first and then destination, each logged at
            // Fatal before throwing. A missing file or directory gives InvalidOperationException
            // rather than FileNotFoundException.
            if (false == archiveFile.Exists)
            {
                Log.Logger.Fatal("The archive file \"{0}\" does not exist.", archiveFile.FullName);
                throw new System.InvalidOperationException(string.Format("The archive file \"{0}\" does not exist.", archiveFile.FullName));
            }

            if (null == destinationDirectory)
            {
                Log.Logger.Fatal("Parameter destinationDirectory must not be null.");
                throw new ArgumentNullException("destinationDirectory", "Parameter destinationDirectory must not be null.");
            }
            if (false == destinationDirectory.Exists)
            {
                Log.Logger.Fatal("The destination directory \"{0}\" does not exist.", destinationDirectory.FullName);
                throw new System.InvalidOperationException(string.Format("The destination directory \"{0}\" does not exist.",
                    destinationDirectory.FullName));
            }

            if (0 != destinationDirectory.GetFiles().Length)
            {
                Log.Logger.Fatal("The destination directory \"{0}\" is not empty.", destinationDirectory.FullName);
                throw new System.InvalidOperationException(string.Format("The destination directory \"{0}\" is not empty.",
                    destinationDirectory.FullName));
            }

            // The order matters: DoSelfExtract runs the file that the first step has just written.
            FileInfo selfExtractingFile = ExtractSelfExtractingArchiveAndPatchInstaller(archiveFile, destinationDirectory);
            DoSelfExtract(selfExtractingFile);

            return true;
        }

        /// <returns>Returns the selfExtractorFile as a FileInfo object. </returns>
        private static FileInfo ExtractSelfExtractingArchiveAndPatchInstaller(FileInfo archiveFile, DirectoryInfo destinationDirectory)
        {
            // This .exe archive contains a self extracting .exe archive. The full file name for the self extracting .exe.
            string selfExtractingFile = Filesystem.EndWithPathSeperator(destinationDirectory.FullName) + "sfxArchive.exe";
            // This .exe archive also contains a new PatchInstaller .exe. The full file name for the new PatchInstaller .exe.
            string newPatchInstaller = Filesystem.EndWithPathSeperator(destinationDirectory.FullName) + "MergedPatchInstaller.exe";

            // Exceptions other than PatchArchiveExtractException are logged and wrapped in one
            // that keeps the original as inner exception.
            try
            {
                // Find the separator between the archive file (PatchInstaller.exe) and the self extracting .exe archive (sfxArchive.exe).
                // The position behind the separator in the archive file is returned inside byteOffset.
                long byteOffset = 0;
                // This read-only stream serves only the scan, whose single result is byteOffset.
                using (FileStream fileStream = new System.IO.FileStream(archiveFile.FullName, FileMode.Open, FileAccess.Read))
                {
                    // Find the separator and store the offset in the outer 64 bit "byteOffset" variable.
                    Byte[] buffer = new Byte[131072 + Constants.PatchArchiveSelfExtractingArchivePrefix.Length];

                    // File offset of buffer[0] for the current pass, used to turn a match index
                    // inside the buffer into a file position.
                    Int64 globalRead = 0;
                    // The first read tries to fill the whole buffer: 131072 bytes plus the
                    // separator length.
                    Int64 blockRead = fileStream.Read(buffer, 0, buffer.Length);

                    while (0 != blockRead)
                    {
                        // Iterate over the blocks.
                        for (int blockOffs = 0; blockOffs < blockRead - (Constants.PatchArchiveSelfExtractingArchivePrefix.Length - 1); blockOffs++)
                        {
                            // Iterate inside a block.
                            Boolean match = true;
                            // Compares the separator at blockOffs byte by byte and stops at the
                            // first mismatch. The bound of the enclosing loop keeps blockOffs +
                            // patternOffs below blockRead, so no unread byte is compared.
                            for (int patternOffs = 0; match && (patternOffs < Constants.PatchArchiveSelfExtractingArchivePrefix.Length); patternOffs++)
                            {
                                if (buffer[blockOffs + patternOffs] != Constants.PatchArchiveSelfExtractingArchivePrefix[patternOffs])
                                {
                                    match = false;
                                }
                            }
                            if (match)
                            {
                                // byteOffset points just past the separator: a separator of length
                                // L starting at file offset 1000 gives 1000 + L. The result is
                                // never smaller than L, so 0 can only mean not found.
                                byteOffset = globalRead + blockOffs + Constants.PatchArchiveSelfExtractingArchivePrefix.Length;
                                break;
                            }
                        }
                        // Stop the outer while loop if separator has been found.
                        if (0 != byteOffset)
                        {
                            break;
                        }

                        // = 'memove' of Constants.PatchArchiveSelfExtractingArchivePrefix.Length - 1 Bytes from end of last block to start of buffer.
                        System.Array.Copy(buffer, 
                            131072 + 1, 
                            buffer, 
                            0, (Constants.PatchArchiveSelfExtractingArchivePrefix.Length -
                            1));

                        globalRead += 131072 + 1;

                        // The carried-over bytes fill the first L - 1 slots, where L is the
                        // separator length, and the count 131072 + 1 fills exactly the rest of the
                        // buffer.
                        blockRead = fileStream.Read(buffer, Constants.PatchArchiveSelfExtractingArchivePrefix.Length - 1, 131072 + 1);
                        if (0 == blockRead)
                        {
                            break;
                        }

                        // blockRead now includes the carried-over bytes, so the scan bound of the
                        // next pass covers every filled slot.
                        blockRead += Constants.PatchArchiveSelfExtractingArchivePrefix.Length - 1;
                    }
                }

                // A missing separator stops here, before any output file is created.
                if (0 == byteOffset)
                {
                    Log.Logger.Fatal("The separator prefix for the self extracting archive was not found in file \"{0}\".", archiveFile);
                    throw new PatchArchiveExtractException(string.Format("The separator prefix for the self extracting archive was not found in file \"{0}\".", archiveFile));
                }

                // Write the selfExtractingFile.
                try
                {
                    // A second stream is opened because the scanning one was disposed with its
                    // using block. Seeking to byteOffset skips the first part and the separator.
                    using (FileStream fileStream = new System.IO.FileStream(archiveFile.FullName, FileMode.Open, FileAccess.Read))
                    {
                        // Position the FileStream before the selfExtractingFile.
                        fileStream.Seek(byteOffset, SeekOrigin.Begin);
                        using (System.IO.BinaryReader binaryReader = new System.IO.BinaryReader(fileStream))
                        {
                            // Write the selfExtractingFile.
                            using (FileStream extractorFileStream = new System.IO.FileStream(selfExtractingFile, FileMode.Create, FileAccess.Write))
                            {
                                using (BinaryWriter binaryWriter = new BinaryWriter(extractorFileStream))
                                {
                                    byte[] block;
                                    // ReadBytes returns an empty array only at end of stream, so
                                    // this copies everything from byteOffset to the end in chunks
                                    // of 1048576 bytes.
                                    while (0 != (block = binaryReader.ReadBytes(1048576)).Length)
                                    {
                                        binaryWriter.Write(block);
                                    }
                                }
                            }
                            // Check whether we operated until the end of the reader stream.
                            if (fileStream.Position != fileStream.Length)
                            {
                                Log.Logger.Fatal("Extracting the self extracting archive: could not read to the end of file \"{0}\". Read position: \"{1}\", length: \"{2}\" ",
                                    fileStream.Name, fileStream.Position, fileStream.Length);
                                throw new PatchArchiveExtractException(string.Format("Extracting the self extracting archive: could not read to the end of file \"{0}\". Read position: \"{1}\", length: \"{2}\" ",
                                    fileStream.Name, fileStream.Position, fileStream.Length));
                            }
                        }
                    }

                    // Write the newPatchInstaller.
                    using (FileStream fileStream = new System.IO.FileStream(archiveFile.FullName, FileMode.Open, FileAccess.Read))
                    {
                        // Position the FileStream at the start of the file.
                        fileStream.Seek(0, SeekOrigin.Begin);

                        // Remember the number of remaining bytes to extract.
                        int remaining = (int)byteOffset - Constants.PatchArchiveSelfExtractingArchivePrefix.Length;
                        // remaining is byteOffset minus the separator length, the offset where the
                        // separator starts and so the length of the installer part. In the earlier
                        // example it is 1000.
                        using (System.IO.BinaryReader binaryReader = new System.IO.BinaryReader(fileStream))
                        {
                            // Write the newPatchInstaller.
                            using (FileStream extractorFileStream = new System.IO.FileStream(newPatchInstaller, FileMode.Create, FileAccess.Write))
                            {
                                using (BinaryWriter binaryWriter = new BinaryWriter(extractorFileStream))
                                {
                                    byte[] block = binaryReader.ReadBytes(1048576);
                                    // The first block must be non-empty and full-sized, or, when
                                    // fewer than 1048576 bytes remain, at least remaining bytes
                                    // long. Example: with remaining 300000, any first block of
                                    // 300000 bytes or more passes; with remaining 2000000, only a
                                    // full 1048576-byte block does.
                                    if (0 == block.Length ||
                                        !((1048576 <= remaining || block.Length >= remaining) &&
                                          (1048576 > remaining || block.Length == 1048576)))
                                    {
                                        Log.Logger.Fatal("Read block to short ({0}) while copying the PatchInstaller \"{1}\". Bytes left to copy: {2}",
                                            block.Length, newPatchInstaller, remaining);
                                        throw new PatchArchiveExtractException(string.Format("Read block to short ({0}) while copying the PatchInstaller \"{1}\". Bytes left to copy: {2}",
                                            block.Length, newPatchInstaller, remaining));
                                    }

                                    // Whole blocks are written while they fit, and the last one is
                                    // cut to the remaining count, so nothing from the separator
                                    // onward is copied. Example: with remaining 1500000, the first
                                    // block of 1048576 is written, leaving 451424, and only that
                                    // many bytes of the next block follow. If remaining starts at
                                    // 0, an empty file is written.
                                    while (0 != block.Length && 0 < remaining)
                                    {
                                        if (block.Length <= remaining)
                                        {
                                            binaryWriter.Write(block);
                                            remaining -= block.Length;
                                            block = binaryReader.ReadBytes(1048576);
                                        }
                                        else
                                        {
                                            binaryWriter.Write(block, 0, remaining);
                                            remaining = 0;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Only the self-extracting file is returned; MergedPatchInstaller.exe stays in
                    // the destination directory.
                    return new FileInfo(selfExtractingFile);
                }
                catch (PatchArchiveExtractException)
                {
                    // Exceptions this method already built and logged pass through unchanged
                    // instead of being wrapped a second time.
                    throw;
                }
                catch (Exception err)
                {
                    // Any other failure while writing, such as an IOException from
                    // FileMode.Create, is logged with its message and full stack trace before
                    // being wrapped.
                    Log.Logger.Fatal("Error writing the self extracting archive \"{0}\" or the torneTec Setup \"{1}\" to directory \"{2}\". Exception: {3}.",
                        selfExtractingFile, newPatchInstaller, destinationDirectory.FullName, err.Message);
                    Log.Logger.Trace(Helpers.Logging.Log.FullStackTrace(err));
                    throw new PatchArchiveExtractException(string.Format("Error writing the self extracting archive \"{0}\" or the torneTec Setup \"{1}\" to directory \"{2}\".",
                        selfExtractingFile, newPatchInstaller, destinationDirectory.FullName), err);
                }
            }
            catch (PatchArchiveExtractException)
            {
                throw;
            }
            catch (Exception err)
            {
                Log.Logger.Fatal("Error extracting the self extracting archive \"{0}\" or the torneTec Setup \"{1}\" from file \"{2}\" to directory \"{3}\". Exception: {4}.",
                    selfExtractingFile,
                    newPatchInstaller, 
                    archiveFile.FullName, 
                    destinationDirectory.FullName,
                    err.Message);
                Log.Logger.Trace(Helpers.Logging.Log.FullStackTrace(err));
                throw new PatchArchiveExtractException(
                    string.Format("Error extracting the self extracting archive \"{0}\" or the torneTec Setup \"{1}\" from file \"{2}\" to directory \"{3}\".",
                    selfExtractingFile,
                    newPatchInstaller, 
                    archiveFile.FullName, 
                    destinationDirectory.FullName), 
                    err);
            }
        }

        /// <summary>
        /// Runs the written archive with the argument string x -y and throws when the helper
        /// returns a nonzero value. The catch wraps every exception, including the one thrown just
        /// above, in a new PatchArchiveExtractException carrying only a message. The original
        /// message and stack trace go to the log.
        /// </summary>
        private static void DoSelfExtract(FileInfo selfExtractingFile)
        {
            try
            {
                string stdErrOutput;
                if (0 != Helpers.Execute.ExecuteCommandEx(selfExtractingFile, " x -y", true, out stdErrOutput))
                {
                    Log.Logger.Error("Cannot extract the MSI patch files from self extracting archive \"{0}\".", selfExtractingFile.FullName);
                    throw new PatchArchiveExtractException(string.Format("Can't extract the MSI patch files from self extracting archive \"{0}\".",
                        selfExtractingFile.FullName));
                }
            }
            catch (Exception err)
            {
                Log.Logger.Fatal("Error executing the self extracting archive \"{0}\". Exception: \"{1}\".", selfExtractingFile, err.Message);
                Log.Logger.Trace(Helpers.Logging.Log.FullStackTrace(err));
                throw new PatchArchiveExtractException(string.Format("Error executing the self extracting archive \"{0}\".", selfExtractingFile));
            }
        }
    }
}
