/*
 * Holds the CSV layout: text qualifier, column and row delimiters, whether the first row is a
 * header, and a report count. These settings move through compact serialization. The static
 * helpers map a Delimeter to the text it stands for and parse a short identifier back to a
 * Delimeter. Serialize and Deserialize write and read the five values in one fixed order that both
 * ends must share.
 */
using Alachisoft.NCache.Common.Enum;
using System;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.DataPersistence
{
    [Serializable]
    public class CSVConfig : ICompactSerializable
    {
        public int ReportCount { get; set; }
        private String textQualifier;
        Delimeter columnDelimeter;
        private Delimeter rowDelimeter;
        private bool isFirstHeader;

        /// <summary>
        /// There is no setter. The value is true from the constructor and changes only through
        /// Deserialize.
        /// </summary>
        public bool IsFirstHeader { get { return isFirstHeader; } }
        public Delimeter RowDelimeter
        {
            get { return rowDelimeter; }
            set { rowDelimeter = value; }
        }

        public String TextQualifier
        {
            get { return textQualifier; }
            set { textQualifier = value; }
        }

        public Delimeter ColumnDelimeter
        {
            get { return columnDelimeter; }
            set { columnDelimeter = value; }
        }
        /// <summary>
        /// Defaults are no text qualifier, comma-separated columns and a header first row.
        /// rowDelimeter keeps the enum's zero value and ReportCount is zero.
        /// </summary>
        public CSVConfig()
        {
            textQualifier = string.Empty;
            columnDelimeter = Delimeter.Comma;
            isFirstHeader = true;
        }

        
        /// <summary>
        /// Values not listed fall back to a comma. CRLF maps to Environment.NewLine, which is
        /// "\r\n" on Windows and "\n" on other platforms.
        /// </summary>
        public static string GetDelimeterValue(Delimeter delimeter)
        {
            string delimeterString = ",";
            switch (delimeter)
            {
                case Enum.Delimeter.CR:
                    delimeterString = "\r";
                    break;
                case Enum.Delimeter.CRLF:
                    delimeterString = Environment.NewLine;
                    break;
                case Enum.Delimeter.LF:
                    delimeterString = "\n";
                    break;
                case Enum.Delimeter.Semicolon:
                    delimeterString = ";";
                    break;
                case Enum.Delimeter.Colon:
                    delimeterString = ":";
                    break;
                case Enum.Delimeter.Comma:
                    delimeterString = ",";
                    break;
                case Enum.Delimeter.Tab:
                    delimeterString = "\t";
                    break;
                case Enum.Delimeter.VerticalBar:
                    delimeterString = "|";
                    break;
            }
            return delimeterString;
        }

        /// <summary>
        /// The word identifiers cr, crlf, lf and tab match ignoring case, while symbols must match
        /// exactly. For example, "TAB" gives Tab, but " ;" with a leading space throws. Null, empty
        /// or any other text throws ArgumentException. Comma and vertical bar have no word form,
        /// only their symbols.
        /// </summary>
        public static Delimeter ParseDelemiter(string identifier)
        {
            if (!String.IsNullOrEmpty(identifier))
            {
                if(identifier.Equals("cr", StringComparison.OrdinalIgnoreCase))
                { return Delimeter.CR; }
                else if (identifier.Equals("crlf", StringComparison.OrdinalIgnoreCase))
                { return Delimeter.CRLF; }
                else if (identifier.Equals("lf", StringComparison.OrdinalIgnoreCase))
                { return Delimeter.LF; }
                else if (identifier.Equals("tab", StringComparison.OrdinalIgnoreCase))
                { return Delimeter.Tab; }
                else if (identifier.Equals(";"))
                { return Delimeter.Semicolon; }
                else if (identifier.Equals(":"))
                { return Delimeter.Colon; }
                else if (identifier.Equals(","))
                { return Delimeter.Comma; }
                else if (identifier.Equals("|"))
                { return Delimeter.VerticalBar; }
            }
            throw new ArgumentException("The specified identifier does not match any of the allowed delimiters. ");
        }

        /// <summary>
        /// Reads in exactly the order Serialize writes. The two delimiters travel as boxed objects
        /// through ReadObject and WriteObject, while the other fields use typed reads and writes.
        /// </summary>
        public void Deserialize(CompactReader reader)
        {
            textQualifier = reader.ReadString();
            columnDelimeter = (Delimeter)reader.ReadObject();
            rowDelimeter = (Delimeter)reader.ReadObject();
            this.isFirstHeader = reader.ReadBoolean();
            this.ReportCount = reader.ReadInt32();
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(textQualifier);
            writer.WriteObject(columnDelimeter);
            writer.WriteObject(rowDelimeter);
            writer.Write(isFirstHeader);
            writer.Write(this.ReportCount);
        }
    }
}
