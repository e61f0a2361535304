/*
 * Prepares job image XML for sending to another process by copying logo files that live in the
 * repository into a local temporary folder. Each XML string is deserialized, and every logo field
 * whose path names an existing repository file is pointed at the copied file before the image is
 * serialized again. One dictionary, shared across all images in a call, maps each repository path
 * to its copy, so a file is copied only once. The result owns the temporary folder: callers read
 * the rewritten XML and must dispose the result afterwards, which deletes the folder if one was
 * made.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using GARMETEC.Service.Api;
using GARMETEC.NGW.Imagedatamodel;
using GARMETEC.NGW.Imagedatamodel.Version1;
using GARMETEC.NGC.Interfaces.Utilities;
using RepositoryPath = GARMETEC.NGC.Interfaces.Utilities.IO.Path;

namespace OopDriver
{
    internal class ImageResolver
    {
        /// <summary>
        /// Wraps the one-element result so that ImageXml returns the single rewritten image and
        /// disposing it deletes any temporary folder.
        /// </summary>
        public static IImageCopy ResolveImage(ISystemServiceContainer sc, string imageXml)
        {
            IImageCopies copies = ResolveImage(sc, new[] { imageXml });
            return new ImageCopy(copies);
        }

        /// <summary>
        /// Results keep the input order, so entry i belongs to input i; cloning leaves the caller's
        /// array untouched. For example, two images that both use repository logo X yield one copy,
        /// and both images refer to it.
        /// </summary>
        public static IImageCopies ResolveImage(ISystemServiceContainer sc, string[] imageXmls)
        {
            bool tempDirCreated = false;
            // Only a unique path under the system temp folder is chosen here; the folder is
            // created later, when the first file actually needs copying.
            string tempDir = GetEmptyTempDirectory();
            string[] updatedImages = (string[])imageXmls.Clone();
            var repositoryFileToCopy = new Dictionary<string,string>();

            for (int i = 0; i < imageXmls.Length; i++)
            {
                IImage image = IdmSerializer.ReadXml(sc, updatedImages[i]);
                if (FixImage(image, tempDir, repositoryFileToCopy))
                {
                    ((IImageLoadContext)image).DefaultLocation = string.Empty;
                    updatedImages[i] = IdmSerializer.WriteXML(image);
                    tempDirCreated = true;
                }
            }

            // If any image had a file copied, the whole result owns the folder and deletes it on
            // dispose; otherwise nothing on disk needs cleanup.
            if (tempDirCreated)
                return new DirectoryImageCopies(updatedImages, tempDir);

            return new NoOpImageCopies(updatedImages);
        }

        /// <summary>
        /// Returns true when at least one logo field was redirected; fields that are not logo
        /// fields, or whose path does not qualify, keep their values.
        /// </summary>
        private static bool FixImage(IImage image, string directory, Dictionary<string, string> repositoryFileToCopy)
        {
            bool tempDirCreated = false;
            foreach (var field in image.Fields)
            {
                var logoField = field as ILogoField;
                if (logoField != null && CopyFileIfRequired(tempDirCreated, directory, repositoryFileToCopy, logoField.FilePath))
                {
                    logoField.FileName = repositoryFileToCopy[logoField.FilePath];
                    tempDirCreated = true;
                }
            }

            return tempDirCreated;
        }

        private static string GetEmptyTempDirectory()
        {
            string baseDir = Path.GetTempPath();
            string tempDir = Path.Combine(baseDir, Guid.NewGuid().ToString());

            return tempDir;
        }

        /// <summary>
        /// Returns false for an empty path, a path outside the repository or a missing file. It
        /// returns true even when the file was already copied, so later fields still get redirected
        /// to the cached copy. Directory.CreateDirectory does nothing if the folder already exists,
        /// so running it again for each image is harmless.
        /// </summary>
        private static bool CopyFileIfRequired(bool tempFolderCreated, string tempDir, Dictionary<string, string> repositoryFileToCopy, string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !RepositoryPath.IsRepositoryFile(filePath) || !RepositoryPath.Exists(filePath))
                return false;

            if (!tempFolderCreated)
                Directory.CreateDirectory(tempDir);

            if (!repositoryFileToCopy.ContainsKey(filePath))
            {
                string copyPath = CopyFile(filePath, tempDir);
                repositoryFileToCopy[filePath] = copyPath;
            }

            return true;
        }

        /// <summary>
        /// The copy keeps the source file name, with a numbered variant if that name is already
        /// taken in the folder.
        /// </summary>
        private static string CopyFile(string repositoryFilePath, string destDirectory)
        {
            using (Stream inputStream = RepositoryPath.Open(repositoryFilePath, FileMode.Open, FileAccess.Read))
            {
                string fileName = System.IO.Path.GetFileName(repositoryFilePath);
                string destPath = GetUniqueFileName(destDirectory, fileName);
                WriteStreamToFile(inputStream, destPath);
                return destPath;
            }
        }

        /// <summary>
        /// If "logo.png" is taken, the loop tries "logo (1).png", "logo (2).png" and so on. It
        /// throws only when names up to "logo (100).png" all exist, because by then attempt has
        /// reached 101.
        /// </summary>
        private static string GetUniqueFileName(string directory, string desiredFileName)
        {
            if (!FileExists(directory, desiredFileName))
                return Path.Combine(directory, desiredFileName);

            var desiredName = Path.GetFileNameWithoutExtension(desiredFileName);
            var desiredExt = Path.GetExtension(desiredFileName);

            string currentFileName = desiredFileName;
            int attempt = 1;
            while(FileExists(directory, currentFileName))
            {
                if (attempt > MAX_RETRIES)
                    throw new InvalidOperationException("Unable to generate a unique filename for file: " + desiredFileName);

                currentFileName = string.Format(CultureInfo.InvariantCulture, "{0} ({1}){2}", desiredName, attempt, desiredExt);

                attempt++;
            }

            return Path.Combine(directory, currentFileName);
        }

        private static bool FileExists(string dir, string name)
        {
            string currentTestPath = Path.Combine(dir, name);
            return File.Exists(currentTestPath);
        }

        private const int COPY_CHUNK_SIZE = 8192;
        private const int MAX_RETRIES = 100;

        /// <summary>
        /// Reads in chunks until Read returns 0 at end of stream, writing only the bytes each read
        /// actually returned.
        /// </summary>
        private static void WriteStreamToFile(Stream inStream, string outFilePath)
        {
            using (FileStream outStream = File.OpenWrite(outFilePath))
            {
                byte[] copyChunk = new byte[COPY_CHUNK_SIZE];

                while (true)
                {
                    int numBytes = inStream.Read(copyChunk, 0, COPY_CHUNK_SIZE);

                    if (numBytes == 0)
                        break;

                    outStream.Write(copyChunk, 0, numBytes);
                }
            }
        }

        /// <summary>
        /// The rewritten XML may refer to temporary files, so it stays valid only until Dispose.
        /// </summary>
        public interface IImageCopy : IDisposable
        {
            string ImageXml { get; }
        }

        public interface IImageCopies : IDisposable
        {
            string[] ImageXmls { get; }
        }

        /// <summary>
        /// Exposes the first image of the wrapped set; Dispose is forwarded so the shared folder is
        /// still removed.
        /// </summary>
        private class ImageCopy : IImageCopy
        {
            private IImageCopies _copies;

            public ImageCopy(IImageCopies copies)
            {
                _copies = copies;
            }

            public void Dispose()
            {
                _copies.Dispose();
            }
            public string ImageXml => _copies.ImageXmls[0];
        }

        /// <summary>
        /// Used when no file was copied, so there is nothing to delete.
        /// </summary>
        private class NoOpImageCopies : IImageCopies
        {
            private readonly string[] _imageXmls;
            public NoOpImageCopies(string[] imageXmls)
            {
                _imageXmls = imageXmls;
            }

            public void Dispose()
            {
            }
            public string[] ImageXmls => _imageXmls;
        }

        /// <summary>
        /// Owns the temporary folder that the rewritten images refer to.
        /// </summary>
        private class DirectoryImageCopies : IImageCopies
        {
            private readonly string[] _imageXmls;
            private string _directory;

            public DirectoryImageCopies(string[] images, string directory)
            {
                if (directory == null)
                    throw new ArgumentNullException("directory", "The directory cannot be null");

                _directory = directory;
                _imageXmls = images;
            }

            public void Dispose()
            {
                // Clearing the field after the recursive delete makes a repeated Dispose do
                // nothing.
                if (_directory != null)
                {
                    Directory.Delete(_directory, true);
                    _directory = null;
                }
            }

            public string[] ImageXmls => _imageXmls;
        }
    }
}
