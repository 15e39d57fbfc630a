/*
 * Passes messages to one log4net logger named after the Log type: plain and titled text at Info
 * level, and a title with its exception at Error level.
 */
using log4net;
using System;

namespace NorriTo.Utils
{
    /// <summary>
    /// 日志，写入log4net.Config所配置的文件
    /// </summary>
    public class Log
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(Log));

        public static void WriteLog(string msg)
        {
            logger.Info(msg);
        }

        public static void WriteLog(string title, string msg)
        {
            logger.Info(title + " | " + msg);
        }

        public static void WriteLog(string title, Exception ex)
        {
            logger.Error(title, ex);
        }
    }
}
