using System;
using System.IO;

namespace xEngine.Framework
{
    /// <summary>
    /// Log levels, from the most to the least severe.
    /// </summary>
    public enum LL
    {
        ERROR,
        WARN,
        INFO,
        SYS
    }

    public interface ILogger
    {
        void Error(string text);
    }

    public interface IProvideLoggerContext
    {
        string CallerName { get; }
        string LogDirectory { get; }
        LL MaxLogLevel { get; }
    }

    /// <summary>
    /// Appends time-stamped lines to CallerName.log in the context's LogDirectory; levels above its
    /// MaxLogLevel are left out.
    /// </summary>
    public class Logger : ILogger
    {
        private readonly IProvideLoggerContext m_context;

        public Logger(IProvideLoggerContext context)
        {
            m_context = context;
        }

        public void Error(string text) => Write(LL.ERROR, text);

        private void Write(LL level, string text)
        {
            if (level > m_context.MaxLogLevel)
                return;
            Directory.CreateDirectory(m_context.LogDirectory);
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}", DateTime.Now, level, text, Environment.NewLine);
            lock (this)
                File.AppendAllText(Path.Combine(m_context.LogDirectory, m_context.CallerName + ".log"), line);
        }
    }
}
