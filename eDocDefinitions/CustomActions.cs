using System.Collections.Generic;

namespace eDocDefinitions
{
    public enum CustomActionResType
    {
        Success,
        Error
    }

    public class CustomActionResult
    {
        public CustomActionResType Result;
        public string ErrorMessage;
    }

    /// <summary>
    /// Where a property goes: MetaData is a field of the destination library; Undefined means no
    /// destination was given, and is handled like MetaData.
    /// </summary>
    public enum PropertyDestination
    {
        Undefined,
        MetaData
    }

    public enum PropertyType
    {
        Text,
        Boolean,
        Hyperlink,
        Lookup
    }

    /// <summary>
    /// A document property handed over by the host; InnerName is the field's internal name.
    /// </summary>
    public class ExternalProperty
    {
        public string Name;
        public string Value;
        public string InnerName;
        public string URLDescription;
        public PropertyDestination Destination;
        public PropertyType PropType;
    }

    public class ExternalPropertiesCollection
    {
        public List<ExternalProperty> Properties = new List<ExternalProperty>();
    }
}
