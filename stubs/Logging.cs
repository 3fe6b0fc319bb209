// Stand-in for the CCS SDK: Symantec.Logging, one line per entry in Symantec.Logging.log of the temp folder.
using System;
using System.IO;

namespace Symantec.Logging
{
    public interface ICategoryLogger
    {
        void Verbose(string format, params object[] args);
        void Warning(string format, params object[] args);
    }

    public class LogSingleton
    {
        public static readonly LogSingleton Instance = new LogSingleton();

        public ICategoryLogger this[string category] => new CategoryLogger(category);
    }

    internal class CategoryLogger : ICategoryLogger
    {
        private static readonly string LogFile = Path.Combine(Path.GetTempPath(), "Symantec.Logging.log");
        private readonly string category;

        public CategoryLogger(string category)
        {
            this.category = category;
        }

        public void Verbose(string format, params object[] args) => Write("Verbose", format, args);

        public void Warning(string format, params object[] args) => Write("Warning", format, args);

        // Formats only when args are given: messages may hold braces of exception text.
        private void Write(string level, string format, object[] args)
        {
            string message = args.Length == 0 ? format : string.Format(format, args);
            File.AppendAllText(LogFile, DateTime.Now.ToString("o") + " " + level + " " + category + " " + message + Environment.NewLine);
        }
    }
}
