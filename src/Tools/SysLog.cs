/*
 * Appends lines of the form "yyyy-MM-dd HH:mm:ss.fff [title] message" to log\yyyyMMdd.log under
 * the base directory. The lock covers only the append, so concurrent callers never interleave
 * within one line.
 */
using System;
using System.IO;

namespace Ax.Tools
{
    /// <summary>
    /// 系统日志：在程序目录的 log 文件夹中按日期追加记录
    /// </summary>
    public static class SysLog
    {
        private static object locker = new object();

        public static void WriteLog(string title, string message)
        {
            // Every failure, such as an unwritable folder, is swallowed, so WriteLog never throws
            // to its caller.
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
                Directory.CreateDirectory(dir);
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + title + "] " + message + Environment.NewLine;
                lock (locker)
                {
                    File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd") + ".log"), line);
                }
            }
            catch
            {
            }
        }
    }
}
