/*
 * Holds a property's display name, internal name and list of choice values, and converts it to and
 * from XML. LoadFromXML reads EDSP_NAME, EDSP_INTERNAL_NAME and CHOICE/VALUE children, and
 * SaveToXML writes the same shape under an element name the caller chooses.
 */
using System.Xml;
using System.Collections.Generic;

namespace eDocDefinitions
{
    public class EDSPProperty
    {
        public List<string> ChoiceValues = new List<string>();

        public EDSPProperty()
        {
            Name = "";
            InternalName = "";
        }

        public string Name
        {
            get;
            set;
        }

        public string InternalName
        {
            get;
            set;
        }

        public override string ToString()
        {
            return Name;
        }

        public void Copy(EDSPProperty srcProperty)
        {
            Name = srcProperty.Name;
            InternalName = srcProperty.InternalName;
            // The list is cleared first, so the result matches the source instead of merging with
            // it.
            ChoiceValues.Clear();
            foreach (string c in srcProperty.ChoiceValues)
                ChoiceValues.Add(c);
        }

        public void LoadFromXML(XmlNode parentNode)
        {
            Name = parentNode.SelectSingleNode("EDSP_NAME").InnerText;
            InternalName = parentNode.SelectSingleNode("EDSP_INTERNAL_NAME").InnerText;
            // Values are added to any already in the list, which is not cleared first.
            foreach (XmlNode n in parentNode.SelectNodes("CHOICE/VALUE"))
            {
                ChoiceValues.Add(n.InnerText);
            }
        }

        public void SaveToXML(XmlTextWriter tw, string topNodeName)
        {
            // A null or empty internal name makes this write nothing at all.
            if (string.IsNullOrEmpty(InternalName))
                return;

            tw.WriteStartElement(topNodeName);
            tw.WriteElementString("EDSP_NAME", Name);
            tw.WriteElementString("EDSP_INTERNAL_NAME", InternalName);
            // CHOICE is always written, as an empty element when there are no values.
            tw.WriteStartElement("CHOICE");
            foreach (string c in ChoiceValues)
            {
                tw.WriteElementString("VALUE", c);
            }
            tw.WriteEndElement();
            tw.WriteEndElement();
        }
    }
}
