using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using static H5.Core.dom;

namespace Mosaik.FrontEnd.Helpers.CSV
{
    /// <summary>
    /// Options of a CSV parse. A null or empty delimiter is guessed from the text; with header set,
    /// the first row names the columns.
    /// </summary>
    public class Config
    {
        public string delimiter { get; set; }
        public bool header { get; set; }
        public bool skipEmptyLines { get; set; }
    }

    /// <summary>
    /// The rows of a parsed CSV text. data holds the rows as lists of cells (without the header row
    /// when the config had header set); dataWithHeader maps each of those rows by column name.
    /// </summary>
    public class Result
    {
        public List<string>[] data { get; set; } = Array.Empty<List<string>>();
        public string[] fields { get; set; } = Array.Empty<string>();
        public string delimiter { get; set; }
        public string[] errors { get; set; } = Array.Empty<string>();

        public IEnumerable<Dictionary<string, string>> dataWithHeader
        {
            get
            {
                foreach (var row in data)
                {
                    var dict = new Dictionary<string, string>();
                    for (int i = 0; i < row.Count; i++)
                    {
                        // Cells beyond the header get a positional name, as the JS parser does.
                        var name = i < fields.Length ? fields[i] : "__parsed_extra_" + i;
                        dict[name] = row[i];
                    }
                    yield return dict;
                }
            }
        }
    }

    /// <summary>
    /// A small CSV parser in the manner of PapaParse: quoted cells (with doubled quotes inside),
    /// delimiters inside quotes, CR/LF/CRLF line ends, delimiter detection and an optional header row.
    /// </summary>
    public static class Papa
    {
        static readonly string[] GuessableDelimiters = { ",", "\t", "|", ";" };

        public static Result parse(string text, Config config = null)
        {
            config ??= new Config();
            text ??= "";

            // A byte order mark at the start is not part of the first cell.
            if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);

            var delimiter = string.IsNullOrEmpty(config.delimiter) ? GuessDelimiter(text) : config.delimiter;
            var errors = new List<string>();
            var rows = Split(text, delimiter, errors);

            if (config.skipEmptyLines)
                rows = rows.Where(r => !(r.Count == 1 && r[0].Length == 0)).ToList();

            var result = new Result { delimiter = delimiter, errors = errors.ToArray() };

            if (config.header && rows.Count > 0)
            {
                result.fields = rows[0].ToArray();
                result.data = rows.Skip(1).ToArray();
            }
            else
            {
                result.data = rows.ToArray();
            }

            return result;
        }

        public static async Task<Result> parseFileAsync(File file, Config config = null)
        {
            if (file == null) return parse("", config);
            var text = await file.text();
            return parse(text, config);
        }

        static string GuessDelimiter(string text)
        {
            // The delimiter that splits the first lines into the same number (above one) of cells
            // wins; ties go to the one giving more cells. With no candidate, comma is used.
            var sample = string.Join("\n", text.Split('\n').Take(10));
            string best = ",";
            int bestFields = 1;
            bool bestConsistent = false;

            foreach (var candidate in GuessableDelimiters)
            {
                var rows = Split(sample, candidate, new List<string>())
                    .Where(r => !(r.Count == 1 && r[0].Length == 0))
                    .ToList();
                if (rows.Count == 0) continue;

                var counts = rows.Select(r => r.Count).Distinct().ToArray();
                var fields = rows[0].Count;
                var consistent = counts.Length == 1;

                if (fields <= 1) continue;

                if ((consistent && !bestConsistent) || (consistent == bestConsistent && fields > bestFields))
                {
                    best = candidate;
                    bestFields = fields;
                    bestConsistent = consistent;
                }
            }

            return best;
        }

        static List<List<string>> Split(string text, string delimiter, List<string> errors)
        {
            var rows = new List<List<string>>();
            if (text.Length == 0) return rows;

            var row = new List<string>();
            var cell = new StringBuilder();
            bool inQuotes = false;
            bool cellWasQuoted = false;
            int i = 0;

            while (i < text.Length)
            {
                char c = text[i];

                if (inQuotes)
                {
                    if (c == '"')
                    {
                        if (i + 1 < text.Length && text[i + 1] == '"')
                        {
                            cell.Append('"');
                            i += 2;
                            continue;
                        }
                        inQuotes = false;
                        i++;
                        continue;
                    }
                    cell.Append(c);
                    i++;
                    continue;
                }

                if (c == '"' && cell.Length == 0 && !cellWasQuoted)
                {
                    inQuotes = true;
                    cellWasQuoted = true;
                    i++;
                    continue;
                }

                if (string.CompareOrdinal(text, i, delimiter, 0, delimiter.Length) == 0)
                {
                    row.Add(cell.ToString());
                    cell.Clear();
                    cellWasQuoted = false;
                    i += delimiter.Length;
                    continue;
                }

                if (c == '\r' || c == '\n')
                {
                    row.Add(cell.ToString());
                    rows.Add(row);
                    row = new List<string>();
                    cell.Clear();
                    cellWasQuoted = false;
                    i += (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') ? 2 : 1;
                    continue;
                }

                cell.Append(c);
                i++;
            }

            if (inQuotes)
                errors.Add($"Unterminated quoted field in row {rows.Count + 1}");

            // A text ending with a line break does not add an empty last row.
            if (cell.Length > 0 || row.Count > 0 || cellWasQuoted)
            {
                row.Add(cell.ToString());
                rows.Add(row);
            }

            return rows;
        }
    }
}
