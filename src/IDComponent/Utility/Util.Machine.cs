using System.Xml;

namespace IDComponent.Utility
{
    public partial class Util
    {
        /// <summary>Sets an attribute of the root element of the machine backup's state.xml.</summary>
        public void AddAttributeToStateXml(string value, string attributeName, string stateFile)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(stateFile);
            doc.DocumentElement.SetAttribute(attributeName, value);
            doc.Save(stateFile);
        }
    }
}
