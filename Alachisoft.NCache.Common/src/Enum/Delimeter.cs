namespace Alachisoft.NCache.Common.Enum
{
    /// <summary>Row and column separators of CSV import and export.</summary>
    public enum Delimeter
    {
        Comma,
        Semicolon,
        Colon,
        Tab,
        VerticalBar,
        CR,
        LF,
        CRLF,
        NewLine,
        LineBreakUnix,
        TwoLineBreaks
    }
}
