/*
 * Classifies files by extension into images, videos, documents, web files and PDFs, and searches
 * directories for files with supported extensions. GetFiles drives the recursive GetDirectoryFiles
 * once per pattern and filters out system folders, the recycle bin and application data folders.
 * ProcessDirectory uses the same search to find any folder holding more supported files than the
 * application's file limit. Extension checks ignore case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fennedor.Services.WindowsServices;

namespace Fennedor.Reactiv.Helpers
{
    public class Media
    {
        /// <summary>
        /// Stored upper-case with a leading dot. The Is*File checks compare ignoring case, and
        /// GetSupportedExtensions turns them into "*.PNG"-style search patterns.
        /// </summary>
        static readonly string[] imageExtensions = { ".PNG", ".JPG", ".JPEG", ".BMP", ".GIF" };
        static readonly string[] videoExtensions = { ".AVI", ".MP4", ".WMV", ".MOV", ".MPEG" };
        static readonly string[] documentExtensions = { ".DOC", ".DOCX", ".DOCM", ".PPTX", ".PPTM", ".XLS", ".XLSX", ".PDF", ".XPS" };
        static readonly string[] webExtensions = { ".URL", ".WEBSITE", ".SVG" };
        static readonly string[] pdfExtensions = { ".PDF" };

        /// <summary>
        /// Substring checks on the full path, so a file anywhere below one of these folders is also
        /// ignored.
        /// </summary>
        private static bool IsIgnorable(string dir)
        {
            if (dir.EndsWith("System Volume Information")) return true;
            if (dir.Contains(@"$RECYCLE.BIN")) return true;
            if (dir.Contains(@"_$")) return true;
            if (dir.Contains(ReactivSuite.ScribbleDataFolderName)) return true;
            if (dir.Contains(ReactivSuite.StageDataFolderName)) return true;

            return false;
        }

        /// <summary>
        /// Returns the files matching patternMatch, lazily joining the results of each subdirectory
        /// ahead of the current directory's own files. Folders that deny access, or whose paths are
        /// too long, are skipped instead of ending the search. A missing root gives an empty
        /// sequence.
        /// </summary>
        public static IEnumerable<string> GetDirectoryFiles(string rootPath, string patternMatch, SearchOption searchOption)
        {
            var foundFiles = Enumerable.Empty<string>();

            if (Fennedor.Helpers.IO.Directory.Exists(rootPath))
            {
                if (searchOption == SearchOption.AllDirectories)
                {
                    try
                    {
                        IEnumerable<string> subDirs = Fennedor.Helpers.IO.Directory.EnumerateDirectories(rootPath);

                        foreach (string dir in subDirs)
                        {
                            foundFiles = foundFiles.Concat(GetDirectoryFiles(dir, patternMatch, searchOption)); // Add files from sub-directories
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // continue
                    }
                    catch (PathTooLongException)
                    {
                        // continue;
                    }
                }

                try
                {
                    foundFiles = foundFiles.Concat(Fennedor.Helpers.IO.Directory.EnumerateFiles(rootPath, patternMatch, SearchOption.TopDirectoryOnly)); // Add files from the current directory
                }
                catch (UnauthorizedAccessException)
                {
                    // continue
                }
            }

            return foundFiles;
        }

        /// <summary>
        /// Runs each pattern in parallel, so the output order is not fixed. Distinct drops paths
        /// found by more than one pattern.
        /// </summary>
        public static IEnumerable<string> GetFiles(string path, string[] searchPatterns, SearchOption searchOption = SearchOption.TopDirectoryOnly)
        {
            return searchPatterns.AsParallel().SelectMany(searchPattern => Media.GetDirectoryFiles(path, searchPattern, searchOption))
                                 .Where(f => !new FileInfo(f).Attributes.HasFlag(FileAttributes.System | FileAttributes.Hidden))
                                 .Where(f => !IsIgnorable(f))
                                 .Distinct();
        }
        /// <summary>
        /// Returns true as soon as any directory in the tree has more supported files directly
        /// inside it than AppInfo.Instance.FileLimit. Each level counts only its top-level files,
        /// so files spread across many folders do not add up. Any exception ends the search with
        /// false.
        /// </summary>
        public static bool ProcessDirectory(string targetDirectory)
        {
            try
            {
                var files = GetFiles(targetDirectory, GetSupportedExtensions(), SearchOption.TopDirectoryOnly).Distinct();
                var formats = files.ToList();
                if (formats.Distinct().ToList().Count > AppInfo.Instance.FileLimit)
                {
                    return true;

                }
                // Recurse into subdirectories of this directory.


                foreach (string subdirectory in Fennedor.Helpers.IO.Directory.GetDirectories(targetDirectory))
                {
                    if (ProcessDirectory(subdirectory)) return true;
                }

            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (Exception) { }

            return false;
        }
        /// <summary>
        /// Returns an array containing all file extensions supported
        /// by the application
        /// </summary>
        /// <returns></returns>
        public static string[] GetSupportedExtensions()
        {
            // Gives 22 patterns in order: images, videos, documents and web files. pdfExtensions
            // is not added separately because ".PDF" is already among the documents.
            var extensions = new List<string>();
            var allExtensions = new string[
                imageExtensions.Length +
                videoExtensions.Length +
                documentExtensions.Length +
                webExtensions.Length];

            imageExtensions.CopyTo(allExtensions, 0);
            videoExtensions.CopyTo(allExtensions, imageExtensions.Length);
            documentExtensions.CopyTo(allExtensions, imageExtensions.Length + videoExtensions.Length);
            webExtensions.CopyTo(allExtensions, imageExtensions.Length + videoExtensions.Length + documentExtensions.Length);

            foreach (var ext in allExtensions)
            {
                extensions.Add(ext.Insert(0, "*"));
            }

            return extensions.ToArray();
        }

        /// <summary>
        /// Returns true if the path is a supported file, false
        /// otherwise
        /// </summary>
        /// <returns></returns>
        public static bool IsSupportedFile(string path)
        {
            // Also checks pdfExtensions, although ".PDF" already matches documentExtensions.
            var extension = Path.GetExtension(path);
            return
                imageExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase) ||
                    videoExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase) ||
                    documentExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase) ||
                    webExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase) ||
                    pdfExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);

        }

        /// <summary>
        /// Returns true if the path is an image file in background then 
        /// it can be set as background wallpaper.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsBackgroundFile(string path)
        {
            // The name must be exactly "background" in any case, e.g. "Background.JPG" is true but
            // "background1.png" is false.
            return IsImageFile(path) && string.Equals(System.IO.Path.GetFileNameWithoutExtension(path),
                "background", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true if the path is an Image
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsImageFile(string path)
        {
            return imageExtensions.Contains(
                Path.GetExtension(path),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true if the path is a video
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsVideoFile(string path)
        {
            return videoExtensions.Contains(
                Path.GetExtension(path),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true if the path is a document
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsDocumentFile(string path)
        {
            return documentExtensions.Contains(
                Path.GetExtension(path),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true if the path is a Web based file
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsWebFile(string path)
        {
            return webExtensions.Contains(
                Path.GetExtension(path),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true if the path is a PDF file
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsPDFFile(string path)
        {
            return pdfExtensions.Contains(
                Path.GetExtension(path),
                StringComparer.OrdinalIgnoreCase);
        }

        static readonly System.Random random = new System.Random();
        /// <summary>
        /// The lower bound is inclusive and the upper bound exclusive, so RandomNumber(1, 4)
        /// returns 1, 2 or 3.
        /// </summary>
        public static int RandomNumber(int min, int max)
        {
            return random.Next(min, max);
        }
    }
}
