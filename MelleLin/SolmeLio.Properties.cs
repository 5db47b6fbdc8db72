using WIA;
namespace MelleLin;

public partial class SolmeLio
{
    /// <summary>
    /// Sets the supported value closest to the requested one, or the requested one when the
    /// property states no range or list; a property the item lacks is only traced.
    /// </summary>
    private void SetItemPropertyClosest(Item item, int propertyId, int value)
    {
        Property property = WIAExtender.FindProperty(item.Properties, propertyId);
        if (property == null)
        {
            Trace("Item property " + propertyId + " not found.");
            return;
        }

        TryGetClosestSupportedValue(property, value, out int closest);
        Trace("Set item property " + propertyId + "=" + value + " actual=" + closest + ": " + WIAExtender.TrySetItemIntProperty(item, propertyId, closest));
    }
}
