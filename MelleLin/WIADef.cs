/*
 * Named numbers used with WIA property lookups and error handling: the DPS ids are
 * document-handling properties, and the IPA and IPS ids are item and scan properties. The
 * WIA_ISSUE values are compared with the number that GetWIAErrorCode extracts.
 */
namespace MelleLin;

/// <summary>
/// WIA property ids and WIA error numbers (the low word of a WIA HRESULT 0x8021xxxx).
/// </summary>
public static class WIADef
{
    public const int DPS_DOCUMENT_HANDLING_CAPABILITIES = 3086;
    public const int DPS_DOCUMENT_HANDLING_STATUS = 3087;
    public const int DPS_DOCUMENT_HANDLING_SELECT = 3088;
    public const int DPS_SCAN_AHEAD_PAGES = 3094;
    public const int DPS_PAGES = 3096;

    public const int WIA_IPA_ITEM_NAME = 4098;
    public const int WIA_IPA_FULL_ITEM_NAME = 4099;
    public const int WIA_IPA_DATATYPE = 4103;
    public const int WIA_IPA_ITEM_CATEGORY = 4125;

    public const int WIA_IPS_CUR_INTENT = 6146;
    public const int WIA_IPS_XRES = 6147;
    public const int WIA_IPS_YRES = 6148;
    public const int WIA_IPS_XPOS = 6149;
    public const int WIA_IPS_YPOS = 6150;

    public const int WIA_ISSUE_PAPER_EMPTY = 3;
    public const int WIA_ISSUE_DEV_BUSY = 6;
    public const int WIA_ISSUE_WARMING_UP = 7;
}

/// <summary>
/// Values for the item property WIA_IPA_DATATYPE.
/// </summary>
public static class WIA_IPA_DATATYPE
{
    public const int BLACKWHITE = 0;
    public const int GRAYSCALE = 2;
    public const int COLOR = 3;
}
