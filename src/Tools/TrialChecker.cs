/*
 * Keeps the first-use time as UTC ticks in a file under LocalApplicationData\Ax. IsActive reads
 * that file once, under the lock, into firstUse, and later calls reuse the cached value. It
 * compares the current UTC time against a window that starts at that moment and ends TrialDays
 * later.
 */
using System;
using System.Globalization;
using System.IO;

namespace Ax.Tools
{
    /// <summary>
    /// 试用检查：本机第一次使用时记录日期，此后30天内有效
    /// </summary>
    internal static class TrialChecker
    {
        private const int TrialDays = 30;
        private static object locker = new object();
        private static DateTime? firstUse;

        internal static bool IsActive()
        {
            lock (locker)
            {
                if (firstUse == null)
                    firstUse = ReadFirstUse();
            }
            // MaxValue stands for an unreadable or unwritable file, so the result is then false on
            // every call. A stored time in the future also gives false, through the first
            // comparison below.
            if (firstUse == DateTime.MaxValue)
                return false;
            DateTime now = DateTime.UtcNow;
            return now >= firstUse.Value && now < firstUse.Value.AddDays(TrialDays);
        }

        //读取首次使用时间，没有记录时写入当前时间；无法读写时视为过期
        private static DateTime ReadFirstUse()
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ax");
                string file = Path.Combine(dir, "trial");
                if (!File.Exists(file))
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(file, DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
                }
                // Text that is not a plain integer makes long.Parse throw and turns into MaxValue.
                // Ticks from 10 days ago give true; from 30 or more days ago they give false.
                long ticks = long.Parse(File.ReadAllText(file).Trim(), CultureInfo.InvariantCulture);
                return new DateTime(ticks, DateTimeKind.Utc);
            }
            catch
            {
                return DateTime.MaxValue;
            }
        }
    }
}
