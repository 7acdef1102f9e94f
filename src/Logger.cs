/*
 * Writes timestamped lines to the console and appends them to a per-day text file in the folder
 * given to SetLogFilePath. Every write recomputes the file name from the current date, so a run
 * that crosses midnight continues in a new file.
 */
using System;
using System.IO;

namespace ImageResizeWrapperLibrary
{
    static class Logger
    {
        static public string LoggerFolder { get; set; } = "\\Logs";
        static private string LoggerFile { get; set; }

        static public void SetLogFilePath(string folder)
        {
            LoggerFolder = folder;
            // The name uses the day without padding, a two-digit month and a four-digit year, so
            // day 5 of month 3 gives "Log-5-03-" followed by the year.
            LoggerFile = Path.Combine(LoggerFolder, $"Log-{DateTime.Now.ToString("d-MM-yyyy")}.txt");
        }



        static public void DebugFileOnly(string text)
        {
            Log(text, "Info", true);
        }
        static public void Debug(string text)
        {
            Log(text, "Info");
        }

        static public void Error(string text)
        {
            Log(text, "Error");
        }

        static public void Exception(Exception ex)
        {
            Log(ex.Message, "Error");
            SetLogFilePath(LoggerFolder);
            // Appends the full exception text, including the stack trace, after the short message
            // line, with no leading newline or timestamp.
            File.AppendAllText(LoggerFile, ex.ToString());
        }

        static public void Log(string text, string type, bool fileOnly = false)
        {

            text = $"\n{DateTime.Now.ToString("t")}\t{type}\t{text}";

            WriteToLog(text, fileOnly);

        }
        static public void Section(string section)
        {
            var text = $"\n-----------------------------------{section} at {DateTime.Now}-----------------------------------------------";


            WriteToLog(text);
        }

        static private void WriteToLog(string text, bool fileOnly = false)
        {
            // DebugFileOnly passes true here, which keeps frequent per-file notes out of the
            // console.
            if (!fileOnly) { Console.WriteLine(text); }

            SetLogFilePath(LoggerFolder);
            File.AppendAllText(LoggerFile, text);
        }


    }
}
