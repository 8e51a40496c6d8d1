// Plain stand-in for the game's I2 localization, written for this build; not I2's real code.
// Terms come from CSV files (header line, then one term per line: Key,English) that the loader hands to LoadCsv.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace I2.Loc
{
    public static class LocalizationManager
    {
        private static readonly Dictionary<string, string> terms = new Dictionary<string, string>();

        public static string GetTranslation(string term, params object[] args)
        {
            if (term == null || !terms.TryGetValue(term, out var text))
            {
                return term;
            }
            if (args == null || args.Length == 0)
            {
                return text;
            }
            try
            {
                return string.Format(text, args);
            }
            catch (FormatException)
            {
                return text;
            }
        }

        public static string GetTermTranslation(string term)
        {
            return GetTranslation(term);
        }

        // Reads the "English" column (the second one when the header names none); later files override earlier terms.
        public static int LoadCsv(string path)
        {
            var rows = ParseCsv(File.ReadAllText(path, Encoding.UTF8));
            if (rows.Count == 0)
            {
                return 0;
            }
            int col = rows[0].FindIndex(h => h.Trim().Equals("English", StringComparison.OrdinalIgnoreCase));
            if (col < 1)
            {
                col = 1;
            }
            int count = 0;
            for (int i = 1; i < rows.Count; i++)
            {
                var row = rows[i];
                if (row.Count <= col || string.IsNullOrWhiteSpace(row[0]))
                {
                    continue;
                }
                terms[row[0].Trim()] = row[col];
                count++;
            }
            return count;
        }

        // RFC 4180 style: fields may be quoted, "" is a quote inside a quoted field, quoted fields may span lines.
        private static List<List<string>> ParseCsv(string text)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var field = new StringBuilder();
            bool quoted = false, any = false;
            int i = 0;
            if (text.Length > 0 && text[0] == '\uFEFF')
            {
                i = 1;
            }
            for (; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else if (c == '"') { quoted = false; }
                    else { field.Append(c); }
                }
                else if (c == '"') { quoted = true; any = true; }
                else if (c == ',') { row.Add(field.ToString()); field.Clear(); any = true; }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') { i++; }
                    if (any || field.Length > 0) { row.Add(field.ToString()); rows.Add(row); }
                    row = new List<string>();
                    field.Clear();
                    any = false;
                }
                else { field.Append(c); any = true; }
            }
            if (any || field.Length > 0)
            {
                row.Add(field.ToString());
                rows.Add(row);
            }
            return rows;
        }
    }

    // Marks a part module field with the term of its display name.
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class LocalizedFieldAttribute : Attribute
    {
        public LocalizedFieldAttribute(string term) { }
    }
}
