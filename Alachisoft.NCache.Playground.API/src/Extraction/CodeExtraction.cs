/*
 * Reads C# source files and, when a region name is set, returns only the body of the first
 * matching #region block, reformatted by Roslyn. Extract runs read, region cut and format in that
 * order. An empty region name or an empty file returns the text unchanged and unformatted.
 * UpdateCode and WriteCodeToFile write code back, overwriting the target file.
 */
using System;
using System.IO;
using Alachisoft.NCache.Playground.API.ResourceMessages;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Formatting;
using System.Text.RegularExpressions;

namespace Alachisoft.NCache.Playground.API.Extraction
{
    public class CodeExtraction
    {
        private readonly string _region;

        public CodeExtraction(string regionName)
        {
            _region = regionName;
        }

        public string Extract(string filePath)
        {
            string code = GetCompleteCode(filePath);
            if (!string.IsNullOrEmpty(code) && !string.IsNullOrEmpty(_region))
            {
                // Throws when the file has no matching region, so Extract never falls back to the
                // whole file once a region name is set.
                code = GetCodeRegion(code);
                code = FormatCode(code);
            }
            return code;
        }

        public string GetCompleteCode(string filePath)
        {
            using (StreamReader streamReader = new StreamReader(filePath))
            {
                return streamReader.ReadToEnd();
            }
        }

        public void WriteCodeToFile(string filePath, string code)
        {
            using (StreamWriter streamWriter = new StreamWriter(filePath))
            {
                streamWriter.Write(code);
            }

        }

        private string GetCodeRegion(string code)
        {
            // Exactly one space must follow #region, and a line break must follow the name. The
            // lazy (.*?) with Singleline stops at the first #endregion, so "#region
            // Demo\r\nA();\n#endregion" yields "A();\n", and a nested region cuts the match short.
            string pattern = @"#region " + _region + @"\r?\n" + @"(.*?)#endregion";
            Regex regex = new Regex(@pattern, RegexOptions.Singleline);
            Match match = regex.Match(code);
            if (match.Success)
            {
                return match.Groups[1].Value;
            }
            throw new Exception(String.Format(Messages.NO_REGION_FOUND, _region));
        }

        /// <summary>
        /// A null or empty string writes nothing and returns false; otherwise the whole file is
        /// replaced.
        /// </summary>
        public bool UpdateCode(string filePath, string updatedCode)
        {
            if (!string.IsNullOrEmpty(updatedCode))
            {
                WriteCodeToFile(filePath, updatedCode);
                return true;
            }
            return false;
        }

        private string FormatCode(string code)
        {
            // The region body is usually a fragment rather than a full compilation unit; it is
            // still parsed, and Formatter only rewrites whitespace and other trivia, not tokens.
            SyntaxTree tree = CSharpSyntaxTree.ParseText(code);
            var root = tree.GetRoot();
            var formattedCode = Formatter.Format(root, new AdhocWorkspace());
            StringWriter writer = new StringWriter();
            formattedCode.WriteTo(writer);

            return writer.ToString();
        }
    }
}
