/*
 * Collects timestamped debug entries in memory, but only while logging is enabled. Globals exposes
 * one shared instance, and callers read the entries back through LogItems.
 */
using System;
using System.Collections.Generic;

namespace com.LanlaTor.PokerSquares
{
    public class DebugLog
    {
        private bool m_LoggingEnabled = false;

        /// <summary>
        /// LoggingEnabled=true LogItems collection will keep adding items
        /// Use and set to false asap to minimize memory
        /// </summary>
        public bool LoggingEnabled
        {
            get { return m_LoggingEnabled; }
            set { m_LoggingEnabled = value; }
        }

        public void Log(string location, string message)
        {
            // When disabled, calls are discarded rather than queued, so nothing logged before
            // enabling is kept.
            if (m_LoggingEnabled == true)
            {
                this.m_Log.Add(new DebugLogInfo
                {
                    Location = location,
                    DateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    Message = message
                });
            }
        }

        /// <summary>
        /// Nothing here ever clears it; LogItems hands out this same list, so callers can read or
        /// clear it directly.
        /// </summary>
        private List<DebugLogInfo> m_Log = new List<DebugLogInfo>();

        public List<DebugLogInfo> LogItems
        {
            get { return this.m_Log; }
        }
    }

    public class DebugLogInfo
    {
        public string Location { get; set; }

        public string Message { get; set; }

        public string DateTime { get; set; }
    }
}
