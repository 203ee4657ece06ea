/*
 * Builds zip archives with System.IO.Compression from a list of files, from a single file, or from
 * a whole directory tree. Each method creates or overwrites the destination file. Entries are
 * named by bare file name, or, for directories, by the path below the root. Only ZipFile catches
 * errors; the other two let IO exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Logger
{
    /// <summary>
    /// Zip压缩程序
    /// </summary>
    public class ZipHelper
    {
        /// <summary>
        /// Listed paths that do not exist are skipped, and entries take only the file name, so two
        /// listed files with the same name in different folders are both stored under that one
        /// name.
        /// </summary>
        public static string ZipFile(string zipFile, List<string> fileList, bool isBakBeforeZip)
        {
            try
            {
                using (FileStream fsOut = new FileStream(zipFile, FileMode.Create))
                {
                    using (var archive = new ZipArchive(fsOut, ZipArchiveMode.Create))
                    {
                        foreach (string file in fileList)
                        {
                            if (File.Exists(file))
                            {
                                FileStream fsIn = null;

                                // With isBakBeforeZip the file is first copied to file.bak,
                                // overwriting any existing copy. The copy is what gets read, so
                                // the archive holds the content as it was at copy time, and the
                                // .bak is deleted once its entry is written.
                                if (isBakBeforeZip)
                                {
                                    File.Copy(file, file + ".bak", true);
                                    fsIn = File.OpenRead(file + ".bak");
                                }
                                else
                                {
                                    fsIn = File.OpenRead(file);
                                }
                                
                                string fileName = Path.GetFileName(file);
                                var entry = archive.CreateEntry(fileName);
                                if (fsIn != null)
                                {
                                    using (var entryStream = entry.Open())
                                    {
                                        fsIn.CopyTo(entryStream);
                                        entryStream.Close();
                                    }
                                }
                                fsIn.Close();

                                if (isBakBeforeZip)
                                {
                                    File.Delete(file + ".bak");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception )
            {
                ;
            }

            // The path passed in is returned as given; exceptions raised above are caught, so the
            // caller gets the same value either way.
            return zipFile;

        }


        /// <summary>
        /// Stores one file as the only entry of a new archive at destinationZip; the entry name is
        /// the source file name without its folder.
        /// </summary>
        public static void CompressFile(string sourceFile, string destinationZip)
        {
            using (FileStream fsOut = new FileStream(destinationZip, FileMode.Create))
            {
                using (var archive = new ZipArchive(fsOut, ZipArchiveMode.Create))
                {
                    string fileName = Path.GetFileName(sourceFile);
                    var entry = archive.CreateEntry(fileName);
                    using (FileStream fsIn = new FileStream(sourceFile, FileMode.Open))
                    {
                        fsIn.CopyTo(entry.Open());
                    }
                }
            }
        }

        public static void CompressDirectory(string sourceDir, string destinationZip)
        {
            using (FileStream fsOut = new FileStream(destinationZip, FileMode.Create))
            {
                using (var archive = new ZipArchive(fsOut, ZipArchiveMode.Create))
                {
                    // The root is trimmed of any trailing separators and exactly one is added
                    // back, so "C:\logs\" and "C:\logs" both give "C:\logs\", and stripping that
                    // length from "C:\logs\sub\a.log" leaves "sub\a.log".
                    AddDirectoryToArchive(archive, sourceDir, sourceDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar);
                }
            }
        }

        /// <summary>
        /// Adds the files of dirPath, then recurses into each subdirectory with the same baseDir; a
        /// directory that holds no files gets no entry of its own.
        /// </summary>
        private static void AddDirectoryToArchive(ZipArchive archive, string dirPath, string baseDir)
        {
            // 添加目录中的文件
            foreach (var filePath in Directory.GetFiles(dirPath))
            {
                // The baseDir prefix is stripped, so each entry name is the file path relative to
                // the top directory.
                string fileName = filePath.Substring(baseDir.Length);
                var entry = archive.CreateEntry(fileName);
                using (FileStream fsIn = new FileStream(filePath, FileMode.Open))
                using (var entryStream = entry.Open())
                {
                    fsIn.CopyTo(entryStream);
                }
            }

            // 递归添加子目录
            foreach (var subDir in Directory.GetDirectories(dirPath))
            {
                AddDirectoryToArchive(archive, subDir, baseDir);
            }
        }


    }
}
