/*
 * Builds CSV text from rows of strings and writes it to disk. Generate puts an optional header
 * line first, left unescaped, and then one line per row, with each cell passed through ClearData
 * and joined with the separator. Save writes the text to a .csv file in a folder it creates if
 * needed, and can then open the file.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Common
{
    public static class CsvExport
    {
        private const string Quote = "\"";
        private const string EscapedQuote = "\"\"";

        public static void Save(string name, string content, bool open = true, string folder = "c:\\kdcdata\\tmp")
        {
            Directory.CreateDirectory(folder);
            string path = folder + "\\" + name + ".csv";
            File.WriteAllText(path, content);
            if (open)
                Process.Start(path);
        }

        public static string Generate(List<List<string>> records, string separator = ",", string[] headers = null)
        {
            // An empty record list yields an empty string, even when headers are given.
            if (!records.Any())
                return string.Empty;

            MemoryStream stream = new MemoryStream();
            StreamWriter writer = new StreamWriter(stream);

            if (headers != null)
                writer.WriteLine(GenerateHeader(headers, separator));

            foreach (List<string> record in records)
                writer.WriteLine(string.Join(separator, record.Select(v => ClearData(v))));

            // Flush pushes the buffered text into the stream, and rewinding lets the reader read
            // it all from the start.
            writer.Flush();
            stream.Position = 0;

            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        private static string GenerateHeader(string[] headers, string separator = ",")
        {
            return string.Join(separator, headers);
        }

        /// <summary>
        /// Doubles embedded quotes, puts a tab in front of the value and wraps it in quotes, so a"b
        /// becomes a quoted tab followed by a""b; null becomes a quoted lone tab.
        /// </summary>
        private static string ClearData(string o)
        {
            return string.Format("{0}\t{1}{0}", Quote, o == null ? "" : o.Replace(Quote, EscapedQuote));
        }
    }
}
