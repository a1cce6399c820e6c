/*
 * Keeps the most recent 2000 log lines in memory as a ring buffer for ReadLog.
 */
using DorreBex.Properties;
using System;
using System.Text;

namespace DorreBex
{
    class MLog
    {
        private static readonly string[] userLog = new string[2000];
        private static int userLogIndex = 0;
        public static void Log(string message)
        {
            // Incremented before writing, so slot 1 fills first and slot 0 on the 2000th message;
            // later messages overwrite the oldest.
            userLog[(++userLogIndex) % userLog.Length] = DateTime.Now.ToString() + " - " + message;
        }

        public static string ReadLog()
        {
            StringBuilder sb = new StringBuilder();
            int iIndex = userLogIndex;
            int iDone = 0;
            // Walks back from the newest line, stopping at index 0 or after 2000 lines, so output
            // is newest first.
            while (iIndex > 0 && iDone++ < userLog.Length)
            {
                sb.AppendLine(userLog[(iIndex--) % userLog.Length]);
            }
            return sb.ToString();
        }
    }
}
