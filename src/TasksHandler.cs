/*
 * Lets the application configuration file hold a "tasks" section and turns it into a
 * TasksConfiguration object through XmlSerializer.
 */
using System.Configuration;
using System.Xml.Serialization;
using System.Xml;
using System.IO;

namespace GenericHotFolder
{
    public class TasksHandler : IConfigurationSectionHandler
    {
        #region IConfigurationSectionHandler Membres

        public object Create(object parent, object configContext, XmlNode section)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(TasksConfiguration));
            // The section's outer XML is deserialized, so its root element must be named "tasks"
            // or Deserialize throws.
            return serializer.Deserialize(new StringReader(section.OuterXml)) as TasksConfiguration;
        }

        #endregion
    }
}
