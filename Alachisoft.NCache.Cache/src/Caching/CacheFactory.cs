/*
 * Turns a bridge's nested property string into an XML configuration for one in-process local
 * cache, and builds the cache from that configuration. PropertyReader parses the text in a single
 * forward pass into nested Hashtables, each stored under its name.
 * CreateBridgeCacheFromPropertyString then walks from cache to cache-classes, then to the class
 * named after the cache, then to its internal cache and its storage heap. Along the way it picks
 * up the name, logging flags, cleanup interval and size. Flag turns each logging entry into the
 * "True" or "False" text that the XML carries.
 */
using System;
using System.Collections;
using System.Xml.Linq;

namespace Alachisoft.NCache.Caching
{
    /// <summary>Makes caches from a property string instead of a configuration file.</summary>
    public static class CacheFactory
    {
        /// <summary>
        /// Makes and starts the internal cache a bridge keeps its queue in, from its property string:
        /// <c>cache(name='..';log(..);cache-classes(name=mirror-server(..;internal-cache=local-cache(..storage(heap(max-size='MB'))))))</c>.
        /// This engine has no cluster layer, so the cache is a local cache of that size on this node,
        /// which is then its cluster's only member; the credentials a cluster join would carry are
        /// not used.
        /// </summary>
        public static Cache CreateBridgeCacheFromPropertyString(string propertyString, string userId, string password, bool startCache)
        {
            Hashtable cache = (Hashtable)new PropertyReader(propertyString).Read()["cache"];
            string name = (string)cache["name"];
            Hashtable log = cache["log"] as Hashtable ?? new Hashtable();
            // The class entry is looked up under the cache's own name. Because it was written as
            // key=type(..), its table also holds "type" (for example "mirror-server").
            Hashtable cacheClass = (Hashtable)((Hashtable)cache["cache-classes"])[name];
            // When there is no internal-cache entry, storage is read from the class table itself.
            Hashtable internalCache = cacheClass["internal-cache"] as Hashtable ?? cacheClass;
            // Both storage and heap must be present, or the casts and lookups fail here.
            Hashtable heap = (Hashtable)((Hashtable)internalCache["storage"])["heap"];

            // auto-start is False because starting is left to the startCache argument below. The
            // cleanup interval falls back to "15" when clean-interval is absent. max-size has no
            // fallback, and XAttribute rejects a null value.
            XElement config = new XElement("configuration",
                new XElement("cache-config", new XAttribute("cache-name", name),
                    new XElement("cache-settings", new XAttribute("inproc", "True"), new XAttribute("auto-start", "False"),
                        new XElement("logging",
                            new XAttribute("enabled", Flag(log, "enabled")), new XAttribute("trace-errors", Flag(log, "trace-errors")),
                            new XAttribute("trace-warnings", Flag(log, "trace-warnings")), new XAttribute("trace-notices", Flag(log, "trace-notices")),
                            new XAttribute("trace-debug", Flag(log, "trace-debug")), new XAttribute("log-path", "")),
                        new XElement("cleanup", new XAttribute("interval", internalCache["clean-interval"] ?? "15")),
                        new XElement("storage", new XAttribute("type", "heap"), new XAttribute("cache-size", heap["max-size"])),
                        new XElement("cache-topology", new XAttribute("topology", "local-cache")))));

            Cache result = Cache.CreateFromConfigString(config.ToString(), name);
            // When startCache is false, the caller gets a built but unstarted cache and must start
            // it.
            if (startCache) result.Start();
            return result;
        }

        /// <summary>
        /// Returns "True" only when the entry is a string that bool.TryParse reads as true. For
        /// example, enabled='true' gives "True", while enabled='yes', a missing entry or a nested
        /// table all give "False".
        /// </summary>
        private static string Flag(Hashtable table, string name)
        {
            bool value;
            return bool.TryParse(table[name] as string, out value) && value ? "True" : "False";
        }

        /// <summary>
        /// Reads a property string: <c>key='value'</c>, <c>name(..)</c> and <c>key=type(..)</c>
        /// entries separated by ';'. A <c>name(..)</c> becomes a table under name; a
        /// <c>key=type(..)</c> a table under key holding "type".
        /// </summary>
        private class PropertyReader
        {
            private readonly string _text;
            /// <summary>
            /// Cursor shared by every reader method; it only ever moves forward through _text.
            /// </summary>
            private int _position;

            public PropertyReader(string text)
            {
                _text = text;
            }

            /// <summary>
            /// ReadList stops either at the end of the text or at a ')'. At the top level a ')' has
            /// no matching '(', so stopping before the end means the string is malformed.
            /// </summary>
            public Hashtable Read()
            {
                Hashtable table = ReadList();
                if (_position < _text.Length) throw new FormatException("Unexpected ')' at " + _position + " of the property string.");
                return table;
            }

            /// <summary>
            /// A ')' is left unconsumed so that ReadNested can check for it and step past it.
            /// Repeated ';' separators yield no entries, and a repeated key keeps its last value.
            /// </summary>
            private Hashtable ReadList()
            {
                Hashtable table = new Hashtable();
                while (true)
                {
                    SkipSpaces();
                    if (_position >= _text.Length || _text[_position] == ')') return table;
                    if (_text[_position] == ';') { _position++; continue; }

                    string key = ReadName();
                    SkipSpaces();
                    // A name at the very end of the text is treated like one followed by ';'. Both
                    // fall through to the error, so a bare name is rejected.
                    char next = _position < _text.Length ? _text[_position] : ';';
                    if (next == '(')
                    {
                        table[key] = ReadNested();
                    }
                    else if (next == '=')
                    {
                        _position++;
                        SkipSpaces();
                        if (_position < _text.Length && _text[_position] == '\'')
                        {
                            table[key] = ReadQuoted();
                        }
                        else
                        {
                            // An unquoted value is either a plain word or a typed table. For
                            // example, internal-cache=local-cache(clean-interval='15') gives a
                            // table holding clean-interval "15" and type "local-cache", while
                            // x=abc gives the string "abc".
                            string type = ReadName();
                            SkipSpaces();
                            if (_position < _text.Length && _text[_position] == '(')
                            {
                                Hashtable nested = ReadNested();
                                nested["type"] = type;
                                table[key] = nested;
                            }
                            else table[key] = type;
                        }
                    }
                    else throw new FormatException("Expected '(' or '=' after '" + key + "' at " + _position + " of the property string.");
                }
            }

            /// <summary>
            /// Must be called with the cursor on '('. If ReadList ran to the end of the text, the
            /// closing ')' was never found.
            /// </summary>
            private Hashtable ReadNested()
            {
                _position++;
                Hashtable nested = ReadList();
                if (_position >= _text.Length) throw new FormatException("Missing ')' in the property string.");
                _position++;
                return nested;
            }

            /// <summary>
            /// Reads up to the next delimiter among ( ) = ; and the quote character, and trims the
            /// surrounding spaces.
            /// </summary>
            private string ReadName()
            {
                int start = _position;
                while (_position < _text.Length && "()=;'".IndexOf(_text[_position]) < 0) _position++;
                return _text.Substring(start, _position - start).Trim();
            }

            /// <summary>
            /// Must be called with the cursor on the opening quote. The value runs to the next
            /// quote, with no escaping, so a value cannot contain a quote. For name='abc' the
            /// result is abc, and the cursor ends just past the closing quote.
            /// </summary>
            private string ReadQuoted()
            {
                int end = _text.IndexOf('\'', _position + 1);
                if (end < 0) throw new FormatException("Unterminated quote in the property string.");
                string value = _text.Substring(_position + 1, end - _position - 1);
                _position = end + 1;
                return value;
            }

            private void SkipSpaces()
            {
                while (_position < _text.Length && char.IsWhiteSpace(_text[_position])) _position++;
            }
        }
    }
}
