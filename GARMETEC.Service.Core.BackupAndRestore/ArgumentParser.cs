/*
 * Splits one command line into arguments on spaces that lie outside double quotes. It then rejects
 * any argument with an odd number of quote characters and unwraps quoted arguments. The three
 * steps run in that order on one shared array, so StripQuotes only sees arguments whose quotes are
 * balanced. For example, get "my user" pw yields get, my user and pw.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GARMETEC.Service.Core.BackupAndRestore
{
    internal class ArgumentParser
    {
        public static string[] Parse(string input)
        {
            string[] parts = SplitInput(input);
            Validate(parts);
            StripQuotes(parts);
            return parts;
        }

        private static string[] SplitInput(string input)
        {
            input = input.Trim();
            List<string> parts = new List<string>();
            StringBuilder sb = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < input.Length; i++)
            {
                char toAdd = input[i];
                if (toAdd == '"')
                {
                    inQuotes = !inQuotes;
                }
                else if (toAdd == ' ' && !inQuotes)
                {
                    // Leading and trailing spaces are trimmed first. Each inner space outside
                    // quotes still ends a part even when that part is empty, so a  b with two
                    // spaces yields a, an empty string and b.
                    parts.Add(sb.ToString().Trim());
                    sb.Length = 0;
                    continue;
                }

                sb.Append(toAdd);
            }

            // The last part is always added, so the result never has zero elements; an empty input
            // yields one empty string.
            parts.Add(sb.ToString().Trim());
            return parts.ToArray();
        }

        private static void Validate(string[] parts)
        {
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                int quoteCount = 0;
                foreach (char c in part)
                {
                    if (c == '"')
                    {
                        quoteCount++;
                    }
                }

                if ((quoteCount % 2) != 0)
                {
                    throw new FormatException("Missing quote characters.");
                }
            }
        }

        private static void StripQuotes(string[] parts)
        {
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                if (part.Length == 0)
                {
                    continue;
                }

                if (part[0] == '"')
                {
                    // Drops the first and last characters, then turns each doubled quote into one,
                    // so "a""b" becomes a"b.
                    part = part.Substring(1, part.Length - 2);
                }

                parts[i] = part.Replace("\"\"", "\"");
            }
        }
    }
}
