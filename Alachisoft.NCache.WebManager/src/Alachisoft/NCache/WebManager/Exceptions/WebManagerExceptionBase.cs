/*
 * Base for the web manager's exceptions. The base exception gets an empty message, so each derived
 * class must build Message itself, usually through PadSpecialWord.
 */
using System;

namespace Alachisoft.NCache.WebManager.Exceptions
{
    public abstract class WebManagerExceptionBase : Exception
    {
        public override abstract string Message { get; }

        public WebManagerExceptionBase(Exception innerException) : base(string.Empty, innerException) { }
        /// <summary>
        /// Appends each non-blank word, trimmed and single-quoted, and adds an arrow only when the
        /// word right before it is also non-blank. For example, ("x", "a", " ", "b") gives "x 'a'
        /// 'b'". A null base string or null array returns the base unchanged.
        /// </summary>
        protected string PadSpecialWord(string existingString, params string[] specialWords)
        {
            if (existingString == null || specialWords == null) return existingString;
            for (int i = 0; i < specialWords.Length; i++)
            {
                var str = GetStringSafe(specialWords[i]);
                if (str != string.Empty)
                {
                    if (i > 0 && GetStringSafe(specialWords[i - 1]) != string.Empty) existingString += " ->";
                    existingString = existingString + " '" + str + "'";
                }
            }
            return existingString;
        }

        string GetStringSafe(string @string)
        {
            if (!string.IsNullOrEmpty(@string?.Trim())) return @string.Trim();
            else return string.Empty;
        }
    }

}
