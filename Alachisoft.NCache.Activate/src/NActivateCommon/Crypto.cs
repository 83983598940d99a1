/*
 * Reads an installation key as base64 and undoes a per-byte transform to recover plain text;
 * separately, pulls the text between an opening and closing tag out of a string. Decode keeps only
 * base64 characters, turns each four-character group into up to three bytes through Decodeb, and
 * passes each byte with its output position to Decryptb.
 */
namespace Alachisoft.NCache.NActivateCommon
{
    internal static class Crypto
    {
        /// <summary>
        /// Returns null when the key is empty or holds no base64 characters; any other characters
        /// are dropped before decoding.
        /// </summary>
        internal static string Decode(string installationKey)
        {
            string data = installationKey;
            int length = data.Length;
            string result = null;
            string input = null;
            byte enc1 = default(byte), enc2 = default(byte), enc3 = default(byte), enc4 = default(byte);
            int ch1=default(int), ch2=default(int), ch3 = default(int), ch4 = default(int);
            if (length > 0)
            {
                for (int i = 0; i < length; i++)
                {
                    if (Is_base64(data[i]))
                    {
                        input += data[i];
                    }
                }

                if (input != null && input.Length > 0)
                {
                    int m = input.Length;
                    // Each pass reads four characters and emits up to three output bytes, while j
                    // counts output positions so Decryptb gets each byte's index. Missing trailing
                    // characters are taken as 'A', which decodes to 0 and still yields output.
                    for (int i = 0, j = 0; i < m; i += 4, j += 3)
                    {
                        enc1 = System.Convert.ToByte(input[i]);
                        enc2 = System.Convert.ToByte('A');
                        enc3 = System.Convert.ToByte('A');
                        enc4 = System.Convert.ToByte('A');
                        if (i + 1 < m)
                            enc2 = (byte)input[i + 1];
                        if (i + 2 < m)
                            enc3 = (byte)input[i + 2];
                        if (i + 3 < m)
                            enc4 = (byte)input[i + 3];

                        ch1 = Decodeb(enc1);
                        ch2 = Decodeb(enc2);

                        ch3 = Decodeb(enc3);
                        ch4 = Decodeb(enc4);
                        // For the group "QQ==", each 'Q' decodes to 16, so the first byte is (16
                        // << 2) | (16 >> 4) = 65; the '=' (61) padding suppresses the other two
                        // bytes.
                        result += (char)Decryptb((ch1 << 2) | (ch2 >> 4),j);
                        if (enc3 != 61)
                        {
                            result += (char)Decryptb(((ch2 & 15) << 4) | (ch3 >> 2),j+1);
                        }

                        if (enc4 != 61)
                        {
                            result += (char)Decryptb(((ch3 & 3) << 6) | ch4,j+2);
                        }
                    }
                }
            }

            return result;
        }

        private static bool Is_base64(char c)
        {
            bool isbase64 = false;

            if (c >= 'A' && c <= 'Z')
                isbase64 = true;

            if (c >= 'a' && c <= 'z')
                isbase64 = true;

            if (c >= '0' && c <= '9')
                isbase64 = true;

            if (c == '+')
                isbase64 = true;

            if (c == '/')
                isbase64 = true;

            if (c == '=')
                isbase64 = true;

            return isbase64;
        }

        /// <summary>
        /// Maps a standard base64 character code to its six-bit value; '/' and any other code,
        /// including '=', fall through to 63.
        /// </summary>
        private static int Decodeb(byte c)
        {
            int ch = 0;

            if (c >= 65 && c <= 90)
                ch = c - 65;
            else if (c >= 97 && c <= 122)
                ch = c - 97 + 26;
            else if (c >= 48 && c <= 57)
                ch = c - 48 + 52;
            else if (c == 43)
                ch = 62;
            else
                ch = 63;

            return ch;
        }

        /// <summary>
        /// Swaps the two four-bit halves of b, then XORs the result with a value that depends on
        /// the position: b = 74 (0x4A) at position 0 becomes 164 (0xA4), and 164 XOR (51 % 254 + 1)
        /// = 164 XOR 52 gives 144.
        /// </summary>
        static int Decryptb(int b, int ncount)
        {
            int b1;
            int b2, temp;

            b1 = b >> 4 & 15;
            b2 = b & 15;
            b = (b2 << 4) | b1;
            temp = b ^ ((51 + ncount) % 254 + 1);
            return temp;
        }
    }

    public class XmlUtil
    {
        /// <summary>
        ///  Extracts the section specified in 'szTag' from 
        /// 'szSource' and stores the result in 'szDestination'
        /// </summary>
        /// <param name="szTag">Name of the tag in which you want the conent enclosed</param>
        /// <param name="szSource">Xml Source string</param>
        /// <param name="szDestination">Extracted data</param>
        /// <returns>true if successful</returns>
        public static bool ExtaractFromXML(string szTag, string szSource, System.Text.StringBuilder szDestination)
        {
            if (szSource == null || szDestination == null)
                return false;

            bool bRetVal = false;
            string szTemp = szTag;
            // Inserting '/' after the first character turns an opening tag such as "<a>" into its
            // closing tag "</a>"; szTag must be at least one character long.
            szTemp = szTemp.Insert(1, "/");

            int nTagStart = szSource.IndexOf(szTag) + szTag.Length;
            bool nLastIndex = nTagStart == -1;
            if (nLastIndex)
                return false;
            // Both tags are matched at their first occurrence, so for "<a>xy</a>" the content
            // starts at 3 and the closing tag at 5, and "xy" is copied.
            int nEnd = szSource.IndexOf(szTemp);
            if (nEnd == -1)
                return false;

            // The destination is cleared first, so earlier contents are replaced rather than
            // appended to.
            szDestination.Clear();
            szDestination.Append(szSource.Substring(nTagStart, nEnd - nTagStart));
            bRetVal = true;

            return bRetVal;
        }
    }
}
