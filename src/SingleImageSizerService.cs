/*
 * Applies the folder sizer's sorting rules and in-place ImageMagick resize to a single image file,
 * and reports whether that file was replaced. ResizeImage runs InitializeProc, then SortRootFolder
 * on a one-element array, then ProcessLargeImages, all over shared instance state.
 * ResizeImageAsync runs the same work on a thread-pool task. Unlike the folder service, it writes
 * no per-file log lines and lets resize and copy exceptions reach the caller.
 */
using ImageMagick;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ImageResizeWrapperLibrary
{
    public class SingleImageSizerService
    {
        private List<string> Extensions = new List<string> { "png", "jpg", "tiff", "bmp", "jpeg" };
        private DateTime CreatedSince { get; set; }
        private string RootDirectory { get; set; }
        private string TempDirectory { get; set; }
        private string LogDirectory { get; set; }
        private int Sizelimit { get; set; }
        public List<InstallFileModel> AllFiles { get; set; }


        public async Task<bool> ResizeImageAsync(string imageFilePath, int sizelimit, int numberOFpassDays)
        {
            // Creates a cold task and starts it explicitly on the default scheduler. Awaiting it
            // passes any exception that ResizeImage throws on to the caller.
            var resizing = new Task<bool>(()=> ResizeImage( imageFilePath,  sizelimit,  numberOFpassDays), TaskCreationOptions.None);  
           
            resizing.Start();                     
              
            // WhenAll over one task only waits for it, and the second await then yields its
            // result.
            await Task.WhenAll(resizing);

            return await resizing;
        }
        public bool ResizeImage(string imageFilePath, int sizelimit, int numberOFpassDays)
        {
            // Temp and Logs are created next to the image before anything else is checked.
            InitializeProc(imageFilePath, sizelimit, numberOFpassDays);

            var installationfolder = new DirectoryInfo(RootDirectory);

            if (!installationfolder.Exists)
            {

                return false;
            }

            // The file need not exist. A missing file ends as NoAccess with Done false, and the
            // method returns false.
            var allfiles = new FileInfo[] { new FileInfo(imageFilePath) };

            SortRootFolder(allfiles);

            ProcessLargeImages();

            // Returns true only when the image was over the limit and its replacement completed.
            // SizeOK, Old, unsupported and missing files all give false.
            return AllFiles.Any(f => f.Status == FileStatus.Large && f.Done == true);
        }

        private void ProcessLargeImages()
        {
            // Deferred query over AllFiles; the loop evaluates it after SortRootFolder has set
            // every status.
            var largeFiles = AllFiles.Where(f => f.Status  == FileStatus.Large);


            // Resize or copy exceptions leave the loop at once. After a failed copy, the temp file
            // stays in Temp.
            foreach (InstallFileModel largeFile in largeFiles)
            {
                var resizedImageFilePath = "";
                try
                {

                    //Need To Resize the image
                    resizedImageFilePath = ResizeImageFile(largeFile);
                }
                catch (Exception)
                {
                    throw;
                }
                try
                {

                    //copy the image to the origianl folder by replacing the orignial
                    File.Copy(resizedImageFilePath, largeFile.Info.FullName, true);
                    largeFile.Done = true;

                    File.Delete(resizedImageFilePath);
                }
                catch (Exception)
                {
                    throw;
                }

            }
        }

        /// <summary>
        /// Uses the same rules as the folder service, in the same order: extension first, then
        /// existence, then age, then size.
        /// </summary>
        private void SortRootFolder(FileInfo[] filesInfo)
        {
            foreach (var file in filesInfo)
            {
                var installFile = CreateFileModel(file);
                AllFiles.Add(installFile);

                var extension = file.Extension;

                var valid = !string.IsNullOrEmpty(extension) && Extensions.Contains(extension.Replace(".", "").ToLower());

                if (!valid)
                {
                    installFile.Status = FileStatus.NotSupported;
                    installFile.Done = true;
                    continue;
                }

                if (!file.Exists)
                {
                    installFile.Status = FileStatus.NoAccess;
                    continue;
                }

                if (file.CreationTime < CreatedSince)
                {
                    installFile.Status = FileStatus.Old;
                    installFile.Done = true;
                    continue;
                }

                installFile.OldSize = GetFileSize(file);

                if (installFile.OldSize > Sizelimit)
                {
                    installFile.Status = FileStatus.Large;
                }
                else
                {
                    installFile.Status = FileStatus.SizeOK;
                    installFile.Done = true;
                }
            }


        }

        public void InitializeProc(string fullImagePath, int sizelimit, int numberOFpassDays)
        {
            CreatedSince = DateTime.Now.AddDays(-1 * numberOFpassDays);
            // A value of 0 turns off the age filter, since no creation time is earlier than
            // MinValue. A value of 5 puts the cutoff five days before now.
            if( numberOFpassDays == 0) CreatedSince = DateTime.MinValue;

            RootDirectory =  Path.GetDirectoryName(fullImagePath); 
            
            Sizelimit = sizelimit;
            TempDirectory = Path.Combine(RootDirectory, "Temp");
            LogDirectory = Path.Combine(RootDirectory, "Logs");

            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(TempDirectory);
            Directory.CreateDirectory(LogDirectory);

            Logger.SetLogFilePath(LogDirectory);
            AllFiles = new List<InstallFileModel>();

        }
        private string ResizeImageFile(InstallFileModel largeFile)
        {

            string resizedImageFilepath = Path.Combine(TempDirectory, $"{Guid.NewGuid()}.{largeFile.Info.Extension}");

            using (MagickImageCollection collection = new MagickImageCollection(largeFile.Info))
            {
                foreach (MagickImage image in collection)
                {

                    // 0 For aspect
                    uint size = 1080;
                    // Portrait images get a width of 1080 and all others a height of 1080. The
                    // side passed as 0 is scaled to keep the aspect ratio.
                    bool isPortrait = image.Height > image.Width;

                    if (isPortrait)
                    {
                        image.Resize(size, 0);
                    }
                    else
                    {
                        image.Resize(0, size);
                    }
                }

                collection.Write(resizedImageFilepath);
            }
            return resizedImageFilepath;
        }

        private InstallFileModel CreateFileModel(FileInfo fileInfo)
        {
            var model = new InstallFileModel();
            model.Info = fileInfo;
            model.Done = false;
            model.Status = FileStatus.NoAccess;
            return model;
        }
        private int GetFileSize(FileInfo fileInfo)
        {
            // Sizes are truncated to whole megabytes, so a file counts as Large only from the
            // limit plus 1 MB. For example, 1,572,864 bytes (1.5 MB) gives 1.
            return Convert.ToInt32(fileInfo.Length / (1024 * 1024));
        }
    }
}
