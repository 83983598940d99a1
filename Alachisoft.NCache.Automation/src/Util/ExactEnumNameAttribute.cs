/*
 * Turns a PowerShell argument into a value of the enum type given at construction, matching member
 * names case-insensitively after trimming and throwing when no name matches.
 */
using System;
using System.Linq;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.Util
{
    /// <summary>
    /// Parameter attribute that converts input to the enum value with the same name, ignoring case.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ExactEnumNameAttribute : ArgumentTransformationAttribute
    {
        private readonly Type _enumType;
        public ExactEnumNameAttribute(Type enumType)
        {
            _enumType = enumType;
        }

        public override object Transform(EngineIntrinsics engineIntrinsics, object inputData)
        {
            string? input = ResolveTlsCertPathAttribute.UnwrapString(inputData);
            // When no string can be unwrapped, the original input is returned untouched.
            if (input is null) return inputData;

            // Trimming lets " Debug " match a member named Debug; numeric text such as "2" matches
            // no name and is rejected.
            string? match = Enum.GetNames(_enumType)
                .FirstOrDefault(n => string.Equals(n, input.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match is null)
            {
                throw new ArgumentTransformationMetadataException(
                    $"Cannot convert value \"{input}\" to type \"{_enumType.Name}\". " +
                    $"Specify one of the following values and try again: {string.Join(", ", Enum.GetNames(_enumType))}.");
            }
            // Parsing the matched name, not the raw input, sidesteps whitespace and casing
            // differences.
            return Enum.Parse(_enumType, match);
        }
    }
}
