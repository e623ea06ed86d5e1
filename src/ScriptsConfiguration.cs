/*
 * Maps a "scripts" element: its language attribute and each repeated "script" child, kept as
 * strings in document order.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GenericHotFolder
{
    [XmlRoot(ElementName = "scripts", IsNullable = false)]
    public class ScriptsConfiguration
    {
        [XmlAttribute(AttributeName = "language")]
        public String Language { get; set; }

        [XmlElement(ElementName = "script")]
        public List<String> Script { get; set; }

    }
}
