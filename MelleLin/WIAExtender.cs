/*
 * The device and item helpers all pass their Properties collection to one private setter or
 * getter, which looks the id up by a linear scan. A missing property, a COM refusal or a failed
 * conversion becomes false, null or an empty string. GetWIAErrorCode and GetErrorCodeDescription
 * turn a COMException into the WIA issue number and a readable message.
 */
using System;
using System.Runtime.InteropServices;
using WIA;
namespace MelleLin;

/// <summary>
/// Property access on WIA devices and items by property id; a missing or refused property gives
/// null or false instead of an exception.
/// </summary>
public static class WIAExtender
{
    public const string wiaFormatTIFF = "{B96B3CB1-0728-11D3-9D7B-0000F81EF32E}";

    /// <summary>
    /// The high word that every WIA HRESULT carries; the error number sits in the low word.
    /// </summary>
    private const uint WiaErrorFacility = 0x80210000;

    public static bool TrySetDeviceIntProperty(Device device, int propertyId, int value)
    {
        return TrySetIntProperty(device.Properties, propertyId, value);
    }

    public static bool TrySetItemIntProperty(Item item, int propertyId, int value)
    {
        return TrySetIntProperty(item.Properties, propertyId, value);
    }

    public static int? GetDeviceIntProperty(Device device, int propertyId)
    {
        return GetIntProperty(device.Properties, propertyId);
    }

    public static int? GetItemIntProperty(Item item, int propertyId)
    {
        return GetIntProperty(item.Properties, propertyId);
    }

    public static string GetItemStringProperty(Item item, int propertyId)
    {
        try
        {
            Property property = FindProperty(item.Properties, propertyId);
            // A missing property and one whose read throws both give "", the same as an empty
            // value.
            return property == null ? "" : Convert.ToString(property.get_Value());
        }
        catch
        {
            return "";
        }
    }

    public static Property FindProperty(Properties properties, int propertyId)
    {
        // The first property with the id wins; if none has it, the result is null.
        foreach (Property property in properties)
        {
            if (property.PropertyID == propertyId)
                return property;
        }
        return null;
    }

    /// <summary>
    /// The WIA error number of a WIA HRESULT (0x8021xxxx); 0 for any other error.
    /// </summary>
    public static int GetWIAErrorCode(COMException ex)
    {
        // For example, 0x80210003 masks to 0x80210000 and gives 3 (feeder empty), while 0x80070005
        // fails the check and gives 0.
        uint hresult = unchecked((uint)ex.ErrorCode);
        if ((hresult & 0xFFFF0000) != WiaErrorFacility)
            return 0;
        return (int)(hresult & 0xFFFF);
    }

    public static string GetErrorCodeDescription(int wiaError)
    {
        switch (wiaError)
        {
            case 1: return "General scanner error.";
            case 2: return "Paper jam in the scanner's document feeder.";
            case WIADef.WIA_ISSUE_PAPER_EMPTY: return "The scanner's document feeder is empty.";
            case 4: return "A general problem with the paper in the document feeder.";
            case 5: return "The scanner is offline.";
            case WIADef.WIA_ISSUE_DEV_BUSY: return "The scanner is busy.";
            case WIADef.WIA_ISSUE_WARMING_UP: return "The scanner is warming up.";
            case 8: return "The scanner needs user intervention.";
            case 10: return "Cannot communicate with the scanner.";
            case 13: return "The scanner is locked.";
            case 22: return "The scanner's cover is open.";
            case 23: return "The scanner's lamp is off.";
            // Numbers not listed, including 0, come back as text such as "WIA error 9."
            default: return "WIA error " + wiaError + ".";
        }
    }

    private static bool TrySetIntProperty(Properties properties, int propertyId, int value)
    {
        try
        {
            Property property = FindProperty(properties, propertyId);
            if (property == null)
                return false;
            // Boxed first because set_Value takes the value by ref as an object.
            object newValue = value;
            property.set_Value(ref newValue);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static int? GetIntProperty(Properties properties, int propertyId)
    {
        try
        {
            Property property = FindProperty(properties, propertyId);
            if (property == null)
                return null;
            // A null value converts to 0 rather than null; text that is not a number throws and is
            // caught as null.
            return Convert.ToInt32(property.get_Value());
        }
        catch
        {
            return null;
        }
    }
}
