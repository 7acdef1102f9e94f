/*
 * Per-file record: the file itself, the status set by a sizer's sorting, its whole-megabyte size,
 * and whether it needs no further work.
 */
using System.IO;

namespace ImageResizeWrapperLibrary
{
    public class InstallFileModel
    {
        public FileInfo Info { get; set; }
        public bool Done { get; set; }
        public int OldSize { get; set; }

        public FileStatus Status { get; set; }
    }

    public enum FileStatus
    {
        Large,
        NoAccess,
        NotSupported,
        SizeOK,
        Old
    }
}
