/*
 * Parses ini text once into a dictionary of sections, each one a dictionary of keys to values, and
 * answers lookups with a default supplied by the caller. Section and key names are stored trimmed
 * and upper-cased, while values are only trimmed. Lookups are case-sensitive, so callers must ask
 * with upper-case names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace KKMWatcher
{
    public class IniFile
    {
        private Dictionary<string, Dictionary<string, string>>  _dict;
        
        public static IniFile FromFile(string file) {            
            return FromString(File.ReadAllText(file));
        }

        public static IniFile FromString(string iniString) { 
            return new IniFile(iniString);
        }

        private IniFile(string iniString) {            
            _dict = ParseIni(iniString);
        }

        public string GetValueOrDefault(string section, string key, string defaultValue) {
            // Returns the default when the section or the key is absent; a value that is present
            // but empty is returned as is.
            if (_dict != null && _dict.ContainsKey(section) && _dict[section].ContainsKey(key)) return _dict[section][key];            
            return defaultValue;
        }


        private Dictionary<string, Dictionary<string, string>> ParseIni(string ini)
        {
            const string pattern = @"
^                           # Beginning of the line
((?:\[)                     # Section Start
     (?<Section>[^\]]*)     # Actual Section text into Section Group
 (?:\])                     # Section End then EOL/EOB
 (?:[\r\n]{0,}|\Z))         # Match but don't capture the CRLF or EOB
 (                          # Begin capture groups (Key Value Pairs)
  (?!\[)                    # Stop capture groups if a [ is found; new section
  (?<Key>[^=]*?)            # Any text before the =, matched few as possible
  (?:=)                     # Get the = now
  (?<Value>[^\r\n]*)        # Get everything that is not an Line Changes
  (?:[\r\n]*)           # MBDC \r\n unlimeted empty strings after last value in scetion
  )*                        # End Capture groups";

            //Remove comments
            ini = Regex.Replace(ini, "(^|[\r\n]);.*", "");
            // Each match is one "[section]" header plus the key=value lines up to the next "[";
            // text before the first header matches nothing and is dropped. A key takes the text up
            // to the first "=" and the value takes the rest of the line, so "a=b=c" gives key "A"
            // and value "b=c".
            var m = Regex.Matches(ini, pattern, RegexOptions.Multiline | RegexOptions.IgnorePatternWhitespace).Cast<Match>();
            // Key and value captures are paired by their position within the match, and
            // ToDictionary throws on a key repeated within one section.
            var kvpWithSections = m.Select(m1 => new {
                Section = m1.Groups["Section"].Value,
                kvps = m1.Groups["Key"].Captures.Cast<Capture>().Select((a, i) => new CpKey(a.Value, i)).Join(
		                   m1.Groups["Value"].Captures.Cast<Capture>().Select((b, i) => new CpValue(b.Value, i)), cpKey => cpKey.Index, cpValue => cpValue.Index,
                           (cpKey, cpValue) => new KeyValuePair<string ,string>(cpKey.Value, cpValue.Value)).ToDictionary(kvp => kvp.Key.ToUpper().Trim(), kvp => kvp.Value.Trim())
                });
            // A section name repeated in the text makes this ToDictionary throw too.
            return kvpWithSections.ToDictionary(itm => itm.Section.ToUpper().Trim(), itm => itm.kvps);
        }
      
        /// <summary>
        /// Carries a captured key with its index so that the join can pair it with the value that
        /// has the same index.
        /// </summary>
        private struct CpKey
        {
            public readonly string Value;
            public readonly int    Index;

            public CpKey(string value, int index)
            {
                Value = value;
                Index = index;
            }
        }

        private struct CpValue { 
            public readonly string Value;
            public readonly int   Index;

            public CpValue(string value, int index)
            {
                Value = value;
                Index = index;
            }
        }
    }
}
