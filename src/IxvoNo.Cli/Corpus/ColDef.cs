/*
 * Describes one column of a generated table by its name, declared type and primary-key flag, and
 * turns raw text into the value stored in that column. Columns come from the three factory
 * methods, which set the type to Text or Integer. For Integer columns, ToObject turns the text
 * into null, a 0/1 flag or the narrowest fitting integer; any other column gets the text back
 * unchanged.
 */
using System;
using IxvoNo.Internal;
using static IxvoNo.Internal.CommandLine.ConEx;

namespace IxvoNo.Cli.Corpus
{
    public class ColDef
    {
        /// <summary>
        /// Private, so TextCol, IntCol and BoolCol are the only ways to create a column.
        /// </summary>
        private ColDef (string name, string type, bool isPrimaryKey = false)
        {
            Name = Check.NotEmpty(name, nameof(name));
            Type = Check.NotEmpty(type, nameof(type));
            IsPrimaryKey = isPrimaryKey;
        }

        public string Name { get; }
        public string Type { get; }
        public bool IsPrimaryKey { get; }

        public object? ToObject (string value)
        {
            if (Type.Equals("Integer", StringComparison.InvariantCultureIgnoreCase))
            {
                // Lowercases the text, strips surrounding whitespace and quotes, and drops
                // thousands separators, so "'1,200'" becomes "1200".
                var text = value.ToLowerInvariant().Trim([' ', '\t', '\r', '\n', '\'', '"']).Replace(",", string.Empty);
                if (text is "null") return null;
                if (string.IsNullOrEmpty(text)) return 0;

                var yes_values = new string[] { "yes", "y", "true", "t" };
                var no_values = new string[] { "no", "n", "false", "f" };
                if (yes_values.Contains(text)) return 1;
                if (no_values.Contains(text)) return 0;

                try
                {
                    // Picks the smallest type that holds the value: 200 gives a byte, -5 or 1200 a
                    // short, 70000 an int. Only FormatException is logged here; an
                    // OverflowException from Int64 passes straight through.
                    var number = Convert.ToInt64(text);
                    if (number >= 0 && number <= Byte.MaxValue) return (byte) number;
                    if (number >= Int16.MinValue && number <= Int16.MaxValue) return (short) number;
                    if (number >= Int32.MinValue && number <= Int32.MaxValue) return (int) number;
                    return number;
                }
                catch (FormatException ex)
                {
                    Warn($"Convert {value}({text}) to integer failed. {ex.Message}");
                    throw;
                }
            }
            else return value;
        }

        public static ColDef TextCol (string name, bool isPrimaryKey = false)
            => new(name, "Text", isPrimaryKey);

        public static ColDef IntCol (string name, bool isPrimaryKey = false)
            => new(name, "Integer", isPrimaryKey);

        public static ColDef BoolCol (string name)
            => new(name, "Integer", false);
    }
}
