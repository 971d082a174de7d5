/*
 * Loads an XML signature file into an Fciv object. When CutOffPrefix is set, it strips that prefix
 * from entry names that start with it. Any failure is logged and reported as false rather than
 * thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using KKMWatcher.IXVATOUpdater.FcivFormat.Models;

namespace KKMWatcher.IXVATOUpdater.FcivFormat
{
    public class FcivDeserializer
    {
        public string CutOffPrefix { get; set; }
        
        public bool TryDeserialize(out Fciv fciv, string path)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Fciv));

            fciv = null;
            
            try {            
                string xml = File.ReadAllText(path, Encoding.UTF8);
                xml = xml.Replace(Environment.NewLine, "");
            
                // A document containing a DTD throws here and ends up in the catch, and with no
                // resolver no external entity is fetched.
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (TextReader textReader = new StringReader(xml))
                using (XmlReader reader = XmlReader.Create(textReader, settings))            
                {
                    fciv = serializer.Deserialize(reader) as Fciv;        
                }
                
                if (!string.IsNullOrEmpty(CutOffPrefix) && fciv != null)
                {
                    Log.Debug(this, "Using cut off prefix " + CutOffPrefix);
                    foreach (var entry in fciv.FileEntries)
                    {
                        // StartsWith uses the current culture's comparison. With prefix "bin\",
                        // the name "bin\a.dll" becomes "a.dll", and names without the prefix stay
                        // unchanged.
                        if (entry.Name.StartsWith(CutOffPrefix))
                            entry.Name = entry.Name.Substring(CutOffPrefix.Length);
                    }
                }                
            }
            catch(Exception ex)
            {
                Log.Debug(this, "Can't deserialize file " + path + " because of " + ex.Message);
                return false;
            }
            
            // A document that deserializes to null also counts as failure.
            return fciv != null;
        }       
    }
}
