/*
 * Deserializes the cluster config XML into string fields and arrays of attribute-bearing elements.
 * Load opens the file, runs XmlSerializer for the ClusterConfig type, and closes the stream. Every
 * value stays a string, so parsing numbers or flags is left to the code that reads this object.
 */
using System.IO;
using System.Xml.Serialization;

namespace CoreUtil.XML.ClusterConfig
{
    /// <summary>
    /// The cluster config file, read with XmlSerializer. Settings are elements of the root;
    /// repeated entries are attributes of their own elements, with the element text as Value.
    /// </summary>
    [XmlRoot("ClusterConfig")]
    public class ClusterConfig
    {
        public string ClusterId;
        public string ServerIndex;
        public string LogPath;
        public string BackupFrequency;
        public string EditMode;

        /// <summary>
        /// XmlElement on an array maps each repeated StartingTemplate child of the root to one
        /// entry, with no wrapper element around them.
        /// </summary>
        [XmlElement("StartingTemplate")]
        public ClusterConfigStartingTemplate[] StartingTemplate;

        [XmlElement("ClientFloodProtection")]
        public ClusterConfigClientFloodProtection[] ClientFloodProtection;

        [XmlElement("Mod")]
        public ClusterConfigMod[] Mod;

        [XmlElement("CharacterTransfer")]
        public ClusterConfigCharacterTransfer[] CharacterTransfer;

        /// <summary>
        /// A missing file or malformed XML throws out of Load. The using block closes the stream in
        /// either case.
        /// </summary>
        public static ClusterConfig Load(string _fileName)
        {
            using (var stream = File.OpenRead(_fileName))
            {
                return (ClusterConfig)new XmlSerializer(typeof(ClusterConfig)).Deserialize(stream);
            }
        }
    }

    public class ClusterConfigStartingTemplate
    {
        [XmlAttribute]
        public string DisplayName;
        [XmlAttribute]
        public string AccessLevel;
        /// <summary>
        /// XmlText takes the element's text content. Example: &lt;StartingTemplate
        /// DisplayName="A"&gt;x&lt;/StartingTemplate&gt; gives a Value of "x".
        /// </summary>
        [XmlText]
        public string Value;
    }

    public class ClusterConfigClientFloodProtection
    {
        [XmlAttribute]
        public string MessageMax;
        [XmlAttribute]
        public string WindowSizeMS;
    }

    public class ClusterConfigMod
    {
        [XmlAttribute]
        public string Name;
        /// <summary>
        /// ClientBundle elements nest inside their Mod element, and each one becomes an entry of
        /// this array.
        /// </summary>
        [XmlElement("ClientBundle")]
        public ClusterConfigModClientBundle[] ClientBundle;
    }

    public class ClusterConfigModClientBundle
    {
        [XmlAttribute]
        public string Type;
        [XmlAttribute]
        public string Name;
        [XmlText]
        public string Value;
    }

    public class ClusterConfigCharacterTransfer
    {
        [XmlAttribute]
        public string Enabled;
        [XmlAttribute]
        public string PostgresConnectionString;
        [XmlAttribute]
        public string SSL;
    }
}
