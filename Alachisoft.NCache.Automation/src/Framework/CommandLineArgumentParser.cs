/*
 * Maps command-line arguments onto a tool object's properties. It first builds a case-insensitive
 * table of every switch name from the object's Argument and CLIArgument attributes, and picks one
 * bare-value property. It then walks the arguments, finds each one's property and value, and
 * converts the text to the property's type. A switch takes its value after ':' or '=', or from the
 * next argument; a bool or SwitchParameter given alone reads as true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using Alachisoft.NCache.Automation.NetCore.Util;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Tools.Common
{
    /// <summary>Sets a tool's properties from command-line arguments by their Argument/CLIArgument names.</summary>
    public static class CommandLineArgumentParser
    {
        public static void CommandLineParser(ref object target, string[] args)
        {
            // A later property overwrites an earlier one under the same name, while ??= keeps the
            // first bare-value property found in reflection order.
            var named = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);
            PropertyInfo bare = null;
            foreach (PropertyInfo p in target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (p.GetCustomAttribute<ArgumentAttribute>() is ArgumentAttribute a)
                    foreach (string n in a.Names)
                    {
                        if (string.IsNullOrEmpty(n)) bare ??= p;
                        else named[n] = p;
                    }
                if (p.GetCustomAttribute<CLIArgumentAttribute>() is CLIArgumentAttribute c)
                {
                    if (c.IsMandatory) bare ??= p;
                    if (!string.IsNullOrEmpty(c.ShortNameWithoutPrefix)) named[CLIParameters.ShortPrefix + c.ShortNameWithoutPrefix] = p;
                    if (!string.IsNullOrEmpty(c.LongNameWithoutPrefix)) named[CLIParameters.LongPrefix + c.LongNameWithoutPrefix] = p;
                }
            }

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i], value = null;
                int sep = arg.IndexOfAny(new[] { ':', '=' });
                // An exact match is tried first, so a registered name containing ':' or '=' is
                // never split. Otherwise "/port:9800" looks up "/port" and takes "9800"; sep > 0
                // keeps a leading separator from making an empty name.
                if (!named.TryGetValue(arg, out PropertyInfo prop) && sep > 0 && named.TryGetValue(arg.Substring(0, sep), out prop))
                    value = arg.Substring(sep + 1);
                if (prop == null)
                {
                    // An unmatched argument goes to the bare-value property, unless it starts with
                    // the short prefix, in which case it is rejected as an unknown switch.
                    if (bare == null || arg.StartsWith(CLIParameters.ShortPrefix)) throw new ArgumentException("Invalid argument: " + arg);
                    prop = bare;
                    value = arg;
                }
                Type type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                bool flag = type == typeof(bool) || type == typeof(SwitchParameter);
                // A non-flag switch with no inline value consumes the next argument, so i skips
                // past it; when no argument is left, this throws.
                if (value == null && !flag)
                {
                    if (++i >= args.Length) throw new ArgumentException("Missing value for argument: " + arg);
                    value = args[i];
                }
                // A flag given without a value becomes "true", while "/flag:false" still parses as
                // false.
                prop.SetValue(target, ToType(value ?? "true", type));
            }
        }

        private static object ToType(string value, Type type)
        {
            // Enum names match case-insensitively, and other types convert with the invariant
            // culture, so "1.5" parses the same under every locale.
            if (type == typeof(SwitchParameter)) return new SwitchParameter(bool.Parse(value));
            if (type.IsEnum) return Enum.Parse(type, value, true);
            return Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
