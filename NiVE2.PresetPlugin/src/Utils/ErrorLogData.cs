using System;
using System.IO;
using System.Xml;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Appends caught exceptions to an XML log file.
    /// </summary>
    internal static class ErrorLogData
    {
        private static readonly object sync = new object();

        /// <summary>
        /// Adds one Error element (time, exception type, message and the full text of the
        /// exception with its stack trace and inner exceptions) under the ErrorLog root of the
        /// file at path, creating the file when it does not exist yet.
        /// </summary>
        public static void Log(Exception ex, string path)
        {
            lock (sync)
            {
                XmlDocument doc = new XmlDocument();
                if (File.Exists(path))
                    doc.Load(path);
                else
                    doc.AppendChild(doc.CreateElement("ErrorLog"));

                XmlElement error = doc.CreateElement("Error");
                error.SetAttribute("Time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                error.SetAttribute("Type", ex.GetType().FullName);
                XmlElement message = doc.CreateElement("Message");
                message.InnerText = ex.Message;
                error.AppendChild(message);
                XmlElement detail = doc.CreateElement("Detail");
                detail.InnerText = ex.ToString();
                error.AppendChild(detail);
                doc.DocumentElement.AppendChild(error);
                doc.Save(path);
            }
        }
    }
}
