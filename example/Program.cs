/*
 * Runs the folder job when the first argument names an existing folder; otherwise resizes that one
 * image and prints the flag it returns.
 */
using ImageResizeWrapperLibrary;
using System;
using System.IO;

// Example start: dotnet run --project example -- <folder-or-image> <sizeLimitMB> <pastDays>
var path = args[0];
var sizeLimitMB = int.Parse(args[1]);
var pastDays = int.Parse(args[2]);

if (Directory.Exists(path))
{
    new ImageFolderSizerService().StartResizeProcess(path, sizeLimitMB, pastDays);
}
else
{
    var resized = await new SingleImageSizerService().ResizeImageAsync(path, sizeLimitMB, pastDays);
    Console.WriteLine(resized);
}
