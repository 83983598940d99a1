/*
 * Describes one command-line parameter for help output: a long name, an optional short name, a
 * value-type label and a description. It is built either from plain strings or from a
 * CLIArgumentAttribute and the property it decorates; in the second case the property type is
 * mapped to "flag", "int" or "string". ToString renders an entry with CLIParameters' dash
 * prefixes.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Reflection;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.NetCore.Util
{
    public class CommandParameter
    {
        /// <summary>
        /// WrapAround's word limit per line, where a word is any piece of text between single
        /// spaces.
        /// </summary>
        private const int MAX_WORDS_PER_LINE = 10;
        private string LongName { get; set; }
        private string ShortName { get; set; }

        public string LinuxLongName
        {
            get
            {
                return "--" + LongName;
            }
        }

        public string LinuxShortName
        {
            get
            {
                return "-" + ShortName;
            }
        }

        public string WindowsLongName
        {
            get
            {
                return "/" + LongName;
            }
        }

        public string WindowsShortName
        {
            get
            {
                return "/" + ShortName;
            }
        }

        protected string Prefix
        {
            get
            {
                // Chooses "/" only when CLIParameters.OS is Win32NT; any other platform gets "-".
                if (CLIParameters.OS == PlatformID.Win32NT)
                    return "/";
                else
                    return "-";
            }
        }

        public string ValueType { get; set; }
        public string ParameterDescription { get; set; }

        public CommandParameter(string longName, string shortName, string type, string description)
        {
            LongName = longName;
            ShortName = shortName;
            ValueType = type;
            ParameterDescription = description;
        }

        public CommandParameter(CLIArgumentAttribute attr, PropertyInfo property)
        {
            // Null attribute names become empty strings. An empty short name later makes ToString
            // print the long form alone.
            LongName = attr.LongNameWithoutPrefix ?? "";
            ShortName = attr.ShortNameWithoutPrefix ?? "";

            System.Type propType = property.PropertyType;
            if (propType.IsGenericType && propType.GetGenericTypeDefinition() == typeof(Nullable<>))
                propType = Nullable.GetUnderlyingType(propType);

            // Nullable<T> is unwrapped first, so an int? property counts as int. Then bool or
            // SwitchParameter gives "flag", any IsNumeric type (floating-point and decimal
            // included) gives "int", and everything else gives "string". An enum property also
            // gives "int", because Type.GetTypeCode returns the code of its underlying integer
            // type.
            if (propType == typeof(bool) || propType == typeof(SwitchParameter))
                ValueType = "flag";
            else if (CommandParameter.IsNumeric(propType))
                ValueType = "int";
            else
                ValueType = "string";

            ParameterDescription = attr.Description ?? "";
        }

        public static bool IsNumeric(System.Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.Decimal:
                case TypeCode.Double:
                case TypeCode.Single:
                    return true;
                default:
                    return false;
            }
        }

        public override string ToString()
        {
            string result = "";

            // Example: short name "cn", long name "cache-name", type "string" and description D
            // give "-cn | --cache-name <string>", then a newline, a tab and D.
            if (!string.IsNullOrEmpty(ShortName))
            {
                // add first short name
                result = CLIParameters.ShortPrefix + ShortName + " | ";
            }

            // add first long name
            result += CLIParameters.LongPrefix + LongName;

            result += " <" + ValueType + ">" + "\n";
            result += "\t" + ParameterDescription;

            return result;
        }

        private string WrapAround(string str)
        {
            List<string> lines = new List<string>(str.Split('\n'));

            for (int i = 0; i < lines.Count; i++)
            {
                List<string> words = new List<string>(lines[i].Split(' '));

                int max_lines = (int)Math.Floor(words.Count / (double)MAX_WORDS_PER_LINE);

                for (int line = 1; line <= max_lines; line++)
                {
                    int insert_index = line * CommandParameter.MAX_WORDS_PER_LINE;
                    // Each insert shifts later indices by one, so 25 words (floor(25/10) = 2
                    // breaks) come out as runs of 10, 9 and 6 words. With exactly 10 words, this
                    // guard skips the only insert, leaving no trailing break.
                    if (insert_index < words.Count)
                        words.Insert(line * CommandParameter.MAX_WORDS_PER_LINE, "\n\t");
                }
                // Joining with spaces leaves a space after each tab marker, and the Replace
                // removes that space.
                lines[i] = string.Join(" ", words).Replace("\n\t ", "\n\t");
            }

            str += '\t' + string.Join("\n", lines);

            return str;
        }

    }
}
