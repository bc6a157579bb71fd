/*
 * Fixed NLog settings for two log targets: a console target that passes only Error and above, and
 * a file target that passes everything from Trace up and writes UTF-8 under the temp directory.
 */
using System;
using System.Text;
using NLog;

namespace torneTec.SetupGen.Helpers.Logging
{
    public static class Constants
    {
        public const string LogToConsoleConfigTargetName = "Console"; //Target name must be the same as the Name attribute in the file "torneTecInstaller.log.config"
        /// <summary>
        /// ${callsite} names the calling method, and the level is padded to five characters so that
        /// messages line up.
        /// </summary>
        public const string LogToConsoleConfigLayout = @"${date:format=HH\:mm\:ss} ${level:uppercase=true:padding=-5:fixedLength=true} ${callsite}: ${message}";
        public static readonly LogLevel LogToConsoleConfigMinLevel = LogLevel.Error;

        public const string LogToFileConfigTargetName = "LogToFile"; //Target name must be the same as the Name attribute in the file "torneTecInstaller.log.config"
        public const string LogToFileConfigFileName = @"${tempdir}/torneTecInstaller/torneTecInstaller.log";
        /// <summary>
        /// The counter renderer numbers file lines with a five-digit sequence, and a tab comes
        /// before the message.
        /// </summary>
        public const string LogToFileConfigLayout = @"${counter:sequence=LogToFile:padding=5:fixedLength=true} ${longdate} ${level:uppercase=true:padding=-5:fixedLength=true} ${callsite}:${literal:text=\t;} ${message}";
        public const string LogToFileConfigEncoding = "utf-8"; // Encoding of logging file
        public static readonly LogLevel LogToFileConfigMinLevel = LogLevel.Trace;
    }
}
