using System;
using IxvoNo.Internal;
using static IxvoNo.Internal.CommandLine.ConEx;

namespace IxvoNo.Cli.Corpus
{
    public class ColDef
    {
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
                var span = value.ToLowerInvariant().Trim([' ', '\t', '\r', '\n', '\'', '"']).Replace(",", string.Empty);
                if (span is "null") return null;
                if (string.IsNullOrEmpty(span)) return 0;

                var yes_values = new string[] { "yes", "y", "true", "t" };
                var no_values = new string[] { "no", "n", "false", "f" };
                if (yes_values.Contains(span)) return 1;
                if (no_values.Contains(span)) return 0;

                try
                {
                    var num = Convert.ToInt64(span);
                    if (num >= 0 && num <= Byte.MaxValue) return (byte) num;
                    if (num >= Int16.MinValue && num <= Int16.MaxValue) return (short) num;
                    if (num >= Int32.MinValue && num <= Int32.MaxValue) return (int) num;
                    return num;
                }
                catch (FormatException ex)
                {
                    Warn($"Convert {value}({span}) to integer failed. {ex.Message}");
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
