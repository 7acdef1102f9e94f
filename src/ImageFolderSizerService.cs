/*
 * Scans the top-level files of one folder, sorts each image by extension, creation time and
 * whole-megabyte size, and shrinks the large ones in place with ImageMagick. StartResizeProcess
 * drives the run in a fixed order. InitializeProc sets the cutoff, the limit and the Temp and Logs
 * subfolders, and resets AllFiles. SortRootFolder adds one model per file with a status.
 * ProcessLargeImages resizes each Large file into Temp and copies it over the original, and
 * ReportResults logs counts taken from AllFiles. AllFiles and the settings are instance state
 * shared by these steps, so InitializeProc must run before the others.
 */
using ImageMagick;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ImageResizeWrapperLibrary
{
    public class ImageFolderSizerService
    {
        /// <summary>
        /// Matched against the file extension after its dot is removed and it is lowercased, so
        /// "Photo.JPG" matches "jpg".
        /// </summary>
        private List<string> Extensions = new List<string> { "png", "jpg", "tiff" , "bmp" , "jpeg" };
        /// <summary>
        /// Files whose CreationTime is earlier than this cutoff are marked Old and left untouched.
        /// </summary>
        private DateTime CreatedSince { get; set; }
        private string RootDirectory { get; set; }
        private string TempDirectory { get; set; }
        private string LogDirectory { get; set; }
        /// <summary>
        /// Limit in whole megabytes, compared against the truncated size from GetFileSize. With a
        /// limit of 2, a 2.9 MB file reads as 2, which is not greater than 2, so it counts as
        /// SizeOK.
        /// </summary>
        private int Sizelimit { get; set; }
        /// <summary>
        /// Holds one model per file found, whatever its status, and is replaced by a new list on
        /// each InitializeProc call.
        /// </summary>
        public List<InstallFileModel> AllFiles { get; set; }

        public void StartResizeProcess(string installationFileDirectory, int sizelimit, int numberOFpassDays)
        {
            InitializeProc(installationFileDirectory, sizelimit, numberOFpassDays);

            Logger.Section("Process Start");

            var installationfolder = new DirectoryInfo(RootDirectory);

            if (!installationfolder.Exists)
            {
                Logger.Error($"Installation folder does not exists or it is inaccessible: {RootDirectory}");
                Logger.Section("Application End");
                return;
            }

            // GetFiles lists only files directly in the folder, so the Temp and Logs subfolders
            // that InitializeProc creates are not scanned.
            var allfiles = installationfolder.GetFiles();

            SortRootFolder(allfiles);

            ProcessLargeImages();

            ReportResults();

            Logger.Section("Process End");
        }

        private void ProcessLargeImages()
        {
            // This query is deferred, so Count() and the foreach each evaluate it. The loop
            // changes only Done, so both see the same set of files.
            var largeFiles = AllFiles.Where(f=> f.Status == FileStatus.Large);
            var count = largeFiles.Count();

            if(count > 0)
            {
                Logger.Debug($"Going to resize {count} files larger than {Sizelimit} which are created since {CreatedSince} in folder {RootDirectory}" );
            }

            foreach (InstallFileModel largeFile in largeFiles)
            {
                var resizedImageFilePath = "";
                try
                {
                
                  //Need To Resize the image
                   resizedImageFilePath = ResizeImageFile(largeFile);
                    Logger.Debug($"Successfully resized file  {largeFile.Info.Name}.");

                }
                catch(Exception ex)
                {
                    Logger.Error($"Error resizing file {largeFile.Info.Name}.");
                    Logger.Exception(ex);
                    // Skips the copy step. Done stays false, so ReportResults counts this file
                    // under With Errors.
                    continue;
                }
                try
                {

                    //copy the image to the origianl folder by replacing the orignial
                    File.Copy(resizedImageFilePath,largeFile.Info.FullName , true);
                    Logger.Debug($"Successfully replaced file {largeFile.Info.Name}.");
                    // Done is set before the delete, so a failed delete logs a replace error while
                    // the file still counts as resized. If the copy itself throws, the temp file
                    // stays in Temp.
                    largeFile.Done = true;

                    File.Delete(resizedImageFilePath);  
                }
                catch(Exception ex)
                {
                    Logger.Error($"Error replacing file {largeFile.Info.Name}.");
                    Logger.Exception(ex);
                    //log Error copying/replacing the images

                }

            }
        }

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
                    Logger.DebugFileOnly($"File extension {extension} is not supported. File: {file.FullName}");
                    installFile.Status = FileStatus.NotSupported;
                    installFile.Done = true;
                    continue;
                }

                // The extension is checked before existence, and both are checked before the size
                // is read, so GetFileSize only sees existing files with a supported extension.
                if (!file.Exists)
                {
                    Logger.Error($"File: {file.FullName} does not exists or it is inaccessible");
                    installFile.Status = FileStatus.NoAccess;
                    continue;
                }

                // With 7 days, a file created 8 days before the call is Old and needs no further
                // work.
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

        public void InitializeProc(string installationFileDirectory, int sizelimit , int numberOFpassDays )
        {
            // A value of 3 sets the cutoff three days before now. A value of 0 sets it to the
            // moment of the call, so any file created before it counts as Old.
            CreatedSince = DateTime.Now.AddDays(-1* numberOFpassDays);
            RootDirectory = installationFileDirectory;
            Sizelimit = sizelimit;
            TempDirectory = Path.Combine(RootDirectory, "Temp");
            LogDirectory =  Path.Combine(RootDirectory, "Logs");

            CreateFolder(TempDirectory);
            CreateFolder(LogDirectory);

            Logger.SetLogFilePath(LogDirectory);
            AllFiles = new List<InstallFileModel>();
        }
        private string ResizeImageFile(InstallFileModel largeFile)
        {

            // A new GUID name keeps each resized copy distinct inside Temp.
            string resizedImageFilepath = Path.Combine(TempDirectory, $"{Guid.NewGuid()}.{largeFile.Info.Extension}");

            // Reads every frame of the file, such as the pages of a multi-page TIFF, and writes
            // them all back into one temp file.
            using (MagickImageCollection collection = new MagickImageCollection(largeFile.Info))
            {
                foreach (MagickImage image in collection)
                {

                    // 0 For aspect
                    uint size = 1080;
                    // The shorter side ends at 1080, and the 0 keeps the aspect ratio. A portrait
                    // 3000x4000 image becomes 1080x1440, and a landscape or square 4000x3000 image
                    // becomes 1440x1080.
                    bool isPortrait = image.Height > image.Width;

                    if(isPortrait)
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
            // NoAccess with Done false is the starting state. SortRootFolder replaces it for every
            // file except those that fail the existence check, which keep it.
            model.Status = FileStatus.NoAccess;
            return model;
        }

        public void ReportResults()
        {
            var all = AllFiles.Count;

            var onlarge = AllFiles.Count(f => f.Status == FileStatus.Large);
            // Resized counts only the Large files whose replacement succeeded, out of all Large
            // files.
            var doneCount = AllFiles.Count(f => f.Status == FileStatus.Large && f.Done == true);

            Logger.Section("Summary");
            Logger.Debug($"Summary for files under{RootDirectory} directory:");
            Logger.Debug($"Resized: \t{doneCount}/ {onlarge}");

            var noAccess = AllFiles.Count(f => f.Status == FileStatus.NoAccess);
            Logger.Debug($"No Access: \t{noAccess}/ {all}");

            var notsupported = AllFiles.Count(f => f.Status == FileStatus.NotSupported);
            Logger.Debug($"Not Supported files: \t{notsupported}/ {all}");

            var sizeOK = AllFiles.Count(f => f.Status == FileStatus.SizeOK);
            Logger.Debug($"Smaller than {Sizelimit} MB: \t {sizeOK}/ {all}");

            // Counts every file that is not Done, which means Large files whose resize or copy
            // failed plus NoAccess files.
            var withErrors = AllFiles.Count(f => !f.Done);
            Logger.Debug($"With Errors: \t{withErrors}/ {all}");

            var old = AllFiles.Count(f => f.Status == FileStatus.Old);
            Logger.Debug($"Older than {CreatedSince}: \t{old}/ {all}");

            Logger.Section("End Summary");


            
        }

        private int GetFileSize(FileInfo fileInfo)
        {
            // Integer division truncates to whole megabytes before the conversion. For example,
            // 3,040,870 bytes / 1,048,576 = 2.
            return Convert.ToInt32(fileInfo.Length / (1024 * 1024));
        }

        private  void CreateFolder(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
    }

  
}
