/*
 * XML shape of an FCIV checksum list: a root FCIV element holding repeated FILE_ENTRY elements,
 * each with a name path and a Base64 MD5 string.
 */
using System.Xml.Serialization;

namespace KKMWatcher.IXVATOUpdater.FcivFormat.Models
{
    [XmlRoot("FCIV", Namespace = "", IsNullable = false)]
    public class Fciv
    {
        [XmlElement("FILE_ENTRY", IsNullable = false)]
        public FileEntry[] FileEntries;
    }

    public class FileEntry
    {
        [XmlElement("name", IsNullable = false)]
        public string Name;
        [XmlElement("MD5", IsNullable = false)] 
        public string MD5;
    }
}
