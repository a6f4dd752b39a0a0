/*
 * Writes readable, timestamped event entries to EventLog.txt under Application.persistentDataPath,
 * either at once or through a static in-memory backlog. Both paths build the same header, "Log
 * Event Of Type <type> at <time>: <event>", followed by one line per data string. Both end in the
 * private LogEvent, which appends the text to the file. Backlogged entries stay in memory until
 * LogBackloggedEvents writes them. ClearBackloggedEvents must be called afterwards, or the next
 * flush writes the same entries again.
 */
using System.Collections.Generic;
using UnityEngine;
using Evleren.Core.Utils;
using System.Text;
using System.IO;
using System;

namespace Evleren.Core.Utils
{
    public static class EventLogHandler
    {
        private static string m_eventLogFileName = "EventLog.txt";
        /// <summary>
        /// Shared by all callers for the app's lifetime; entries accumulate here until
        /// ClearBackloggedEvents empties it.
        /// </summary>
        private static StringBuilder m_backlogStringBuild = new StringBuilder();

        /// <summary>
        /// Appends a string to a textfile. This will either create or append to an existing textfile.
        /// </summary>
        /// <param name="_event"></param>
        private static void LogEvent(string _event)
        {
            string _filePath = Path.Combine(Application.persistentDataPath, m_eventLogFileName);

            // Appends when the file exists and creates it otherwise. WriteLine adds a newline
            // after text that already ends in one, so entries are separated by a blank line.
            if (CoreFileIO.CheckFileExists(_filePath))
            {
                using (StreamWriter _sw = File.AppendText(_filePath))
                {
                    _sw.WriteLine(_event);
                }
            }
            else
            {
                using (StreamWriter _sw = File.CreateText(_filePath))
                {
                    _sw.WriteLine(_event);
                }
            }
        }

        /// <summary>
        /// Builds a timestamped log entry and writes it to the event log
        /// </summary>
        public static void LogEvent(string _eventType, string _event, params string[] _eventData)
        {
            StringBuilder _stringBuilder = new StringBuilder();
            _stringBuilder.Append("Log Event Of Type ");
            _stringBuilder.Append(_eventType);
            _stringBuilder.Append(" at ");
            // DateTime.Now is formatted with the current culture, so the timestamp layout follows
            // the device settings.
            _stringBuilder.Append(DateTime.Now);
            _stringBuilder.Append(": ");
            _stringBuilder.AppendLine(_event);

            foreach (string data in _eventData)
            {
                _stringBuilder.AppendLine(data);
            }

            LogEvent(_stringBuilder.ToString());
        }

        /// <summary>
        /// Clears the entire log
        /// </summary>
        public static void ClearEventLog()
        {
            string _filePath = Path.Combine(Application.persistentDataPath, m_eventLogFileName);

            if (CoreFileIO.CheckFileExists(_filePath))
            {
                // After deletion, the next LogEvent starts a new file through CreateText.
                File.Delete(_filePath);
            }
            else
            {
                Debug.Log("File does not exist yet, try logging something first");
            }
        }


        #region LOG BACKLOG
        /// <summary>
        /// Logs an event within the StringBuilder's backlog, to be written to PDP at a later date.
        /// </summary>
        /// <param name="_eventType"></param>
        /// <param name="_event"></param>
        /// <param name="_eventData"></param>
        public static void LogEventInBacklog(string _eventType, string _event, params string[] _eventData)
        {
            // The leading line break starts each backlog entry on its own line after the previous
            // entry's data.
            m_backlogStringBuild.Append("\r\nLog Event Of Type ");
            m_backlogStringBuild.Append(_eventType);
            m_backlogStringBuild.Append(" at ");
            m_backlogStringBuild.Append(DateTime.Now);
            m_backlogStringBuild.Append(": ");
            m_backlogStringBuild.AppendLine(_event);

            foreach (string _data in _eventData)
            {
                m_backlogStringBuild.AppendLine(_data);
            }
        }

        /// <summary>
        /// Writes the currently backlogged events to file
        /// </summary>
        public static void LogBackloggedEvents()
        {
            // Writes the whole backlog in one append but leaves it in memory.
            LogEvent(m_backlogStringBuild.ToString());
        }

        /// <summary>
        /// Clears the backlog, presumably because we've written it to file
        /// </summary>
        public static void ClearBackloggedEvents()
        {
            m_backlogStringBuild.Remove(0, m_backlogStringBuild.Length);
        }
        #endregion
    }
}
