/*
 * Describes the XML shape of the tasks configuration for XmlSerializer. The root "tasks" element
 * holds a shared assembly list and repeated "task" elements. Each task carries watch options as
 * attributes, plus child elements for its path, filter, optional identity, its own assemblies,
 * scripts and a raw parameters block.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;

namespace GenericHotFolder
{
    [XmlRoot(ElementName = "tasks", IsNullable = false)]
    public class TasksConfiguration
    {
        /// <summary>
        /// The assembly names are read from an "assemblies" wrapper that contains "assembly" items.
        /// </summary>
        [XmlArray("assemblies")]
        [XmlArrayItem(ElementName = "assembly")]
        public List<String> Assemblies { get; set; }

        [XmlElement(ElementName = "task")]
        public List<TaskConfiguration> Tasks { get; set; }
    }

    [XmlRoot(ElementName = "task", IsNullable = false)]
    public class TaskConfiguration
    {
        [XmlAttribute(AttributeName = "id")]
        public String Id { get; set; }

        [XmlAttribute(AttributeName = "recursive")]
        public bool Recursive { get; set; }

        [XmlAttribute(AttributeName = "notifyUpdates")]
        public bool NotifyUpdates { get; set; }

        [XmlAttribute(AttributeName = "notifyRename")]
        public bool NotifyRename { get; set; }
        
        [XmlAttribute(AttributeName = "scanOnStart")]
        public bool ScanOnStart { get; set; }

        [XmlAttribute(AttributeName = "preserveOrder")]
        public bool PreserveOrder { get; set; }

        /// <summary>
        /// If the attribute is missing, this stays 0, and the boolean attributes above stay false.
        /// </summary>
        [XmlAttribute(AttributeName = "timeSleep")]
        public int TimeSleep { get; set; }

        [XmlElement(ElementName = "path")]
        public String Path { get; set; }

        [XmlElement(ElementName = "filter")]
        public String Filter { get; set; }

        /// <summary>
        /// If the "identity" element is absent, this stays null.
        /// </summary>
        [XmlElement(ElementName = "identity")]
        public IdentityConfiguration Identity { get; set; }

        [XmlArray("assemblies")]
        [XmlArrayItem(ElementName = "assembly")]
        public List<String> Assemblies { get; set; }

        /// <summary>
        /// The "parameters" element is kept as an unparsed node, so each plugin can read its own
        /// settings without this class knowing their shape.
        /// </summary>
        [XmlAnyElement(name: "parameters")]
        public XmlNode SpecificParameters { get; set; }

        [XmlElement("scripts")]
        public ScriptsConfiguration Scripts { get; set; }
    }

    [XmlRoot(ElementName = "identity", IsNullable = true)]
    public class IdentityConfiguration
    {
        [XmlElement(ElementName = "username")]
        public String Username { get; set; }

        [XmlElement(ElementName = "password")]
        public String Password { get; set; }

        [XmlElement(ElementName = "domain")]
        public String Domain { get; set; }

    }
}
