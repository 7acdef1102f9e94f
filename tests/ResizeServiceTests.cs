/*
 * Tests the folder and single-image resize services against files written into a fresh temporary
 * folder. They check pixel sizes, file statuses, untouched bytes, the Temp and Logs folders and
 * the log text. Magick.NET writes noisy images that stay above the size limits. Zero-filled files
 * with image extensions check sorting by size and what happens when the content can't be read.
 */
using ImageMagick;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

// Logger is static and shared by both services, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImageResizeWrapperLibrary.Tests
{
    public class ResizeServiceTests : IDisposable
    {
        private const int MB = 1024 * 1024;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own parent folder, and
        /// Dispose removes it with everything inside.
        /// </summary>
        private readonly string parent = Directory.CreateTempSubdirectory().FullName;
        private readonly string folder;

        public ResizeServiceTests()
        {
            // Images go into a child folder so that a check on parent can tell whether anything
            // was created beside that folder rather than inside it.
            folder = Directory.CreateDirectory(Path.Combine(parent, "imgs")).FullName;
        }

        public void Dispose() => Directory.Delete(parent, true);

        // Random noise barely compresses, so these images pass the 1 MB steps.
        private string NoisyImage(string name, uint width, uint height)
        {
            var path = Path.Combine(folder, name);
            using var image = new MagickImage(MagickColors.Gray, width, height);
            image.AddNoise(NoiseType.Random);
            image.Write(path);
            return path;
        }

        // Zero bytes under an image extension: classified by size, unreadable by Magick.NET.
        private string Junk(string name, int bytes)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllBytes(path, new byte[bytes]);
            return path;
        }

        private static (uint, uint) SizeOf(string path)
        {
            using var image = new MagickImage(path);
            return (image.Width, image.Height);
        }

        private void AssertTempAndLogsInsideFolder()
        {
            // Parent must hold only the image folder, which means Temp and Logs must be created
            // inside the processed folder.
            Assert.Equal(new[] { folder }, Directory.GetFileSystemEntries(parent));
            // Temp must exist but be empty after a run.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(folder, "Temp")));
            Assert.True(Directory.Exists(Path.Combine(folder, "Logs")));
        }

        [Fact]
        public void FolderJobResizesLargeRecentImagesAndLogsASummary()
        {
            var portrait = NoisyImage("portrait.png", 1200, 1600);
            var landscape = NoisyImage("landscape.tiff", 1600, 1200);
            var small = File.ReadAllBytes(NoisyImage("small.png", 120, 80));
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not an image");
            var broken = Junk("broken.jpg", 2 * MB);

            var service = new ImageFolderSizerService();
            service.StartResizeProcess(folder, 1, 1);

            // The expected sizes are 90% of each side, which keeps the ratio: 1200×0.9=1080 and
            // 1600×0.9=1440.
            Assert.Equal((1080u, 1440u), SizeOf(portrait));
            Assert.Equal((1440u, 1080u), SizeOf(landscape));
            Assert.Equal(small, File.ReadAllBytes(Path.Combine(folder, "small.png")));
            Assert.Equal("not an image", File.ReadAllText(Path.Combine(folder, "notes.txt")));
            // The unreadable file keeps its zero bytes, and its entry below stays Large with Done
            // false.
            Assert.Equal(new byte[2 * MB], File.ReadAllBytes(broken));

            // ToDictionary would throw on a repeated name, and the count of five shows that every
            // file, the text file too, gets an entry.
            var statuses = service.AllFiles.ToDictionary(f => f.Info.Name, f => (f.Status, f.Done));
            Assert.Equal(5, statuses.Count);
            Assert.Equal((FileStatus.Large, true), statuses["portrait.png"]);
            Assert.Equal((FileStatus.Large, true), statuses["landscape.tiff"]);
            Assert.Equal((FileStatus.SizeOK, true), statuses["small.png"]);
            Assert.Equal((FileStatus.NotSupported, true), statuses["notes.txt"]);
            Assert.Equal((FileStatus.Large, false), statuses["broken.jpg"]);

            AssertTempAndLogsInsideFolder();
            var logFile = Assert.Single(Directory.GetFiles(Path.Combine(folder, "Logs")));
            // The log name must be "Log-", then a group of one or two digits, a group of two
            // digits and a group of four digits.
            Assert.Matches(@"^Log-\d{1,2}-\d{2}-\d{4}\.txt$", Path.GetFileName(logFile));
            var log = File.ReadAllText(logFile);
            // The broken file counts as one of the three large files, so only two of three are
            // resized. The tabs and spaces must match the log exactly.
            Assert.Contains("Resized: \t2/ 3", log);
            Assert.Contains("Not Supported files: \t1/ 5", log);
            Assert.Contains("Smaller than 1 MB: \t 1/ 5", log);
            Assert.Contains("With Errors: \t1/ 5", log);
            Assert.Contains("Error resizing file broken.jpg.", log);
        }

        [Fact]
        public async Task SingleJobResizesALargeImageInPlace()
        {
            var landscape = NoisyImage("landscape.bmp", 1600, 1200);

            // True means the file was resized; the same path is then overwritten in place.
            Assert.True(await new SingleImageSizerService().ResizeImageAsync(landscape, 1, 1));

            Assert.Equal((1440u, 1080u), SizeOf(landscape));
            AssertTempAndLogsInsideFolder();
        }

        [Fact]
        public async Task SingleJobReturnsFalseForUnsupportedFilesAndThrowsForUnreadableImages()
        {
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not an image");
            var broken = Junk("broken.jpg", 2 * MB);
            var service = new SingleImageSizerService();

            Assert.False(await service.ResizeImageAsync(Path.Combine(folder, "notes.txt"), 1, 1));
            // Unlike the folder job, the single service lets the read failure escape as a
            // MagickException, and the file keeps its zero bytes.
            await Assert.ThrowsAnyAsync<MagickException>(() => service.ResizeImageAsync(broken, 1, 1));
            Assert.Equal(new byte[2 * MB], File.ReadAllBytes(broken));
        }

        [Fact]
        public void ZeroPastDaysMakesEveryFolderFileOldButLiftsTheSingleImageCutoff()
        {
            var large = Junk("large.jpg", 2 * MB);
            Junk("small.png", 10);

            var folderService = new ImageFolderSizerService();
            folderService.StartResizeProcess(folder, 1, 0);
            // With zero past days every file is Old and Done, the 2 MB one included, so nothing is
            // resized.
            Assert.All(folderService.AllFiles, f => Assert.Equal((FileStatus.Old, true), (f.Status, f.Done)));
            Assert.Equal(new byte[2 * MB], File.ReadAllBytes(large));

            var singleService = new SingleImageSizerService();
            // The single service applies no age cutoff when past days is zero, so the small file
            // is classified by size and the method returns false.
            Assert.False(singleService.ResizeImage(Path.Combine(folder, "small.png"), 1, 0));
            Assert.Equal(FileStatus.SizeOK, Assert.Single(singleService.AllFiles).Status);
        }

        [Fact]
        public void OnlyFilesLargerThanTheLimitInWholeMegabytesAreLarge()
        {
            // The expected statuses fit a size counted in whole megabytes. 2 MB minus one byte
            // truncates to 1, which is not over the limit of 1, while exactly 2 MB is 2.
            var under = Junk("under.png", 2 * MB - 1);
            Junk("over.bmp", 2 * MB);

            var folderService = new ImageFolderSizerService();
            folderService.StartResizeProcess(folder, 1, 1);
            var statuses = folderService.AllFiles.ToDictionary(f => f.Info.Name, f => f.Status);
            Assert.Equal(FileStatus.SizeOK, statuses["under.png"]);
            Assert.Equal(FileStatus.Large, statuses["over.bmp"]);

            var singleService = new SingleImageSizerService();
            // The single service sorts the same file the same way and does not resize it.
            Assert.False(singleService.ResizeImage(under, 1, 1));
            Assert.Equal(FileStatus.SizeOK, Assert.Single(singleService.AllFiles).Status);
        }
    }
}
