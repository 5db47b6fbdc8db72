/*
 * Scans pages from a WIA scanner and saves each page as a numbered image file, either from the
 * flatbed or from the document feeder. Scan picks or confirms a device, then for the feeder tries
 * the NAPS2.Wia library first and falls back to WIA Automation. On that path it tries a batch TIFF
 * transfer, then a loop that takes one page per transfer with retries. Progress codes pass through
 * every stage by ref, so the exception Scan throws reports the last stage reached. ScanError and
 * the trace log file name are instance state that each Scan call resets before use.
 */
using System;
using System.Drawing.Imaging;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using WIA;
namespace MelleLin;

public partial class SolmeLio
{
    /// <summary>
    /// Upper bound on the page number in the single-page feeder loop, which also bounds how many
    /// file names it builds.
    /// </summary>
    private const int MaxFeederPages = 1000;
    /// <summary>
    /// With the 250 ms delay below, a feeder that is not ready is polled for about 2.5 seconds
    /// between pages before the scan ends.
    /// </summary>
    private const int FeederReadyPollCount = 10;
    private const int FeederReadyPollDelayMs = 250;
    /// <summary>
    /// Total attempts for one page, not extra retries: 8 attempts with 500 ms pauses wait at most
    /// 3.5 seconds in sleeps.
    /// </summary>
    private const int TransferRetryCount = 8;
    private const int TransferRetryDelayMs = 500;
    
    #region EDoc add
    /// <summary>
    /// Set by Scan from the output base name; left empty when logging is off, which makes Trace
    /// write nothing.
    /// </summary>
    private string traceFileName;

    /// <summary>
    /// Cleared at the start of each Scan. It is set only when the feeder loop stops on a WIA issue
    /// code, so an empty value after Scan does not prove pages were saved.
    /// </summary>
    public string ScanError { get; set; }
    /// <summary>
    /// Must be set before Scan, because Scan fixes the log file name from it at the start.
    /// </summary>
    public bool LogEnabled { get; set; }

    /// <summary>
    /// Walks the installed GDI+ encoders and returns the first whose MIME type matches exactly, or
    /// null when none does.
    /// </summary>
    private ImageCodecInfo GetEncoderInfo(string mimeType)
    { 
        ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders(); 
        for (int j = 0; j < encoders.Length; ++j) 
        { 
            if (encoders[j].MimeType == mimeType) 
            { 
                return encoders[j]; 
            } 
        }
        return null; 
    } 

    /// <summary>
    /// Returns the id of the device used, or an empty string when the user cancels device selection
    /// or the id no longer connects. Output files are named from fileNameWithoutExtension plus a
    /// three-digit page suffix.
    /// </summary>
    public string Scan(eDocDefinitions.DriverSettings scanSettings, string fileNameWithoutExtension)
    {
        // Stage code copied into any exception message: 1 resolving the device, 2 connecting,
        // 100/110 flatbed, 200/205/210 feeder strategies, and 300 plus the page number in the page
        // loop.
        int iError = 0;

        eDocDefinitions.ScanColor scanColor = scanSettings.ColorScheme;
        int iDots = scanSettings.Resolution;

        // An empty id makes ResolveDeviceId show the device picker, so asking for the dialog means
        // not passing the stored id.
        var deviceId = "";

        if (!scanSettings.SelectScannnerDialog)
            deviceId = scanSettings.DeviceId;

        bool bFeeder = scanSettings.PaperSource == eDocDefinitions.ScanSource.Feeder;

        try
        {
            ScanError = "";
            // Example: base "C:\\out\\doc" logs to "C:\\out\\doc.wia.log". This must run before
            // the first Trace call or earlier messages go nowhere.
            traceFileName = LogEnabled ? fileNameWithoutExtension + ".wia.log" : "";
            Trace("WIA scan started. feeder=" + bFeeder + ", dpi=" + iDots + ", color=" + (int)scanColor);

            iError = 1;
            deviceId = ResolveDeviceId(deviceId);
            if (string.IsNullOrEmpty(deviceId))
                return "";

            Trace("Using device id: " + deviceId);

            // The NAPS2.Wia attempt needs only the id, so it runs before an Automation device is
            // opened; it succeeds only when at least one page was saved.
            if (bFeeder && TryScanFeederWithNaps2Wia(deviceId, scanColor, iDots, fileNameWithoutExtension, ref iError))
                return deviceId;

            iError = 2;

            // Returns null when the id is not in the current device list, and Scan then returns an
            // empty string without throwing.
            Device wiaDevice = ConnectDevice(deviceId);
            if (wiaDevice == null)
                return "";

            TraceDeviceProperties(wiaDevice, "after connect");

            try
            {
                // A feeder request quietly becomes a flatbed scan when the device reports no
                // feeder; the caller is told only through the trace log.
                if (bFeeder && !DeviceSupportsFeeder(wiaDevice))
                {
                    Trace("Requested feeder is not supported by this scanner. Falling back to flatbed.");
                    bFeeder = false;
                }

                if (bFeeder)
                    ScanFeeder(wiaDevice, scanColor, iDots, fileNameWithoutExtension, ref iError);
                else
                    ScanFlatbed(wiaDevice, scanColor, iDots, fileNameWithoutExtension, ref iError);
            }
            finally
            {
                // Releases the device after either scan path, even when it throws, before Scan
                // returns or rethrows.
                ReleaseComObject(wiaDevice);
            }

            return deviceId;
        }
        catch (Exception Excp)
        {
            Trace("Fatal exception: " + Excp.ToString());
            // Every failure comes out as ApplicationException with the stage code appended, for
            // example "...; Code: 110" when the flatbed transfer fails.
            throw new ApplicationException(Excp.Message + "; Code: " + iError);
        }
    }

    /// <summary>
    /// Keeps the given id only if it is non-empty and still listed by the device manager; otherwise
    /// shows the WIA scanner picker.
    /// </summary>
    private string ResolveDeviceId(string deviceId)
    {
        if (!string.IsNullOrEmpty(deviceId) && DeviceExists(deviceId))
            return deviceId;

        CommonDialogClass dialog = new CommonDialogClass();
        // Passing true for the second argument makes the picker return null on cancel rather than
        // throw, and that null ends the scan early.
        Device selected = dialog.ShowSelectDevice(WiaDeviceType.ScannerDeviceType, true);
        if (selected == null)
            return "";

        // Only the id is kept; the selected device object is released here and connected again
        // later by ConnectDevice.
        string selectedId = selected.DeviceID;
        ReleaseComObject(selected);
        return selectedId;
    }

    private bool DeviceExists(string deviceId)
    {
        // A fresh device manager is created for each lookup and always released in finally,
        // including when a match returns early.
        DeviceManager deviceManager = new DeviceManagerClass();
        try
        {
            foreach (DeviceInfo info in deviceManager.DeviceInfos)
            {
                if (info.DeviceID == deviceId)
                    return true;
            }
        }
        finally
        {
            ReleaseComObject(deviceManager);
        }

        return false;
    }

    /// <summary>
    /// Connects to the first listed device whose id matches exactly, or returns null. The caller
    /// owns the returned device and must release it.
    /// </summary>
    private Device ConnectDevice(string deviceId)
    {
        DeviceManager deviceManager = new DeviceManagerClass();
        try
        {
            foreach (DeviceInfo info in deviceManager.DeviceInfos)
            {
                if (info.DeviceID == deviceId)
                    return info.Connect();
            }
        }
        finally
        {
            ReleaseComObject(deviceManager);
        }

        return null;
    }

    private void ScanFlatbed(Device device, eDocDefinitions.ScanColor color, int dpi, string fileNameWithoutExtension, ref int iError)
    {
        iError = 100;
            
        // Selects flatbed handling on the device before the item is chosen; the call's result is
        // ignored, so devices without this property still scan.
        WIAExtender.TrySetDeviceIntProperty(device, WIADef.DPS_DOCUMENT_HANDLING_SELECT, (int)WIA_DPS_DOCUMENT_HANDLING_SELECT.FLATBED);

        Item item = null;
        ImageFile wiaImage = null;
        try
        {
            // Asks for the flatbed item; if none has "FLAT" in its name, the first item is used.
            item = GetScannerItem(device, color, dpi, false);

            iError = 110;
            wiaImage = TransferPage(item);

            // A null transfer result saves nothing and is not reported as an error.
            if (wiaImage == null)
                return;

            SaveImageFile(wiaImage, fileNameWithoutExtension, 1);
        }
        finally
        {
            ReleaseComObject(wiaImage);
            ReleaseComObject(item);
        }
    }

    /// <summary>
    /// Tries three strategies in order and stops at the first that takes over: NAPS2.Wia, a batch
    /// TIFF transfer, then a single-page loop.
    /// </summary>
    private void ScanFeeder(Device device, eDocDefinitions.ScanColor color, int dpi, string fileNameWithoutExtension, ref int iError)
    {
        iError = 200;
        // Repeats the NAPS2.Wia attempt, this time on the connected device's own id.
        if (TryScanFeederWithNaps2Wia(device, color, dpi, fileNameWithoutExtension, ref iError))
            return;

        // Filled by the batch attempt with how many pages it saved, so the single-page loop can go
        // on numbering after them.
        int batchPages = 0;
        if (TryScanFeederBatch(device, color, dpi, fileNameWithoutExtension, ref iError, ref batchPages))
            return;

        ConfigureFeederSinglePage(device);
        TraceDeviceProperties(device, "after ConfigureFeederSinglePage");

        bool canDetectPaper = CanDetectFeederPaper(device);
        Trace("CanDetectFeederPaper=" + canDetectPaper + ", IsFeederReady=" + IsFeederReady(device));
        // When the device can sense paper and reports none, the scan ends here with no file and no
        // ScanError.
        if (canDetectPaper && !IsFeederReady(device))
            return;

        Item item = null;
        try
        {
            item = GetScannerItem(device, color, dpi, true);
            ConfigureFeederItem(item);
            TraceItemProperties(item, "after GetScannerItem");

            // Example: if the batch transfer saved one page, this loop starts at page 2, so files
            // _001 and _002 do not clash.
            for (int pageNumber = batchPages + 1; pageNumber <= MaxFeederPages; ++pageNumber)
            {
                iError = 300 + pageNumber;

                Trace("Transfer page " + pageNumber + " started.");

                ImageFile wiaImage = null;
                try
                {
                    wiaImage = TransferPageWithRetry(item, pageNumber);
                    // SaveImageFile returns 0 for a null image, so the check below also covers a
                    // failed transfer without a separate null test.
                    int savedCount = SaveImageFile(wiaImage, fileNameWithoutExtension, pageNumber);
                    if (wiaImage == null || savedCount == 0)
                    {
                        Trace("Transfer page " + pageNumber + " returned no image data.");
                        return;
                    }

                    Trace("Transfer page " + pageNumber + " saved " + savedCount + " image file(s).");
                    // A single transfer can hold several frames. Example: page 3 holding 2 frames
                    // writes _003 and _004; this adds 1 and the loop's ++ moves on to 5.
                    pageNumber += savedCount - 1;
                }
                catch (COMException exp)
                {
                    Trace("COMException on page " + pageNumber + ": HResult=" + exp.ErrorCode.ToString("X8") + ", WIA=" + WIAExtender.GetWIAErrorCode(exp) + ", " + exp.Message);

                    // Paper-empty after the first page is the normal end of a stack. On page 1 it
                    // is not, so it falls through and is reported through ScanError.
                    if (IsEndOfFeeder(exp, pageNumber))
                        return;

                    int wiaError = WIAExtender.GetWIAErrorCode(exp);
                    // A positive WIA issue code ends the scan quietly with its description in
                    // ScanError. Any other COM error is rethrown to Scan with the current stage
                    // code.
                    if (wiaError > 0)
                    {
                        ScanError = WIAExtender.GetErrorCodeDescription(wiaError);
                        return;
                    }

                    throw;
                }
                finally
                {
                    ReleaseComObject(wiaImage);
                }

                // Without paper sensing there is no wait, and the next transfer's paper-empty
                // error ends the loop instead.
                if (canDetectPaper && !WaitForFeederReady(device))
                {
                    Trace("Feeder is no longer ready after page " + pageNumber + ".");
                    return;
                }
            }
        }
        finally
        {
            ReleaseComObject(item);
        }
    }

    private bool TryScanFeederWithNaps2Wia(Device automationDevice, eDocDefinitions.ScanColor color, int dpi, string fileNameWithoutExtension, ref int iError)
    {
        return TryScanFeederWithNaps2Wia(automationDevice.DeviceID, color, dpi, fileNameWithoutExtension, ref iError);
    }

    /// <summary>
    /// Returns true only if the PageScanned handler saved at least one page. Failures before or
    /// during transfer are logged and return false, so the caller can try the next strategy.
    /// </summary>
    private bool TryScanFeederWithNaps2Wia(string deviceId, eDocDefinitions.ScanColor color, int dpi, string fileNameWithoutExtension, ref int iError)
    {
        iError = 205;
        Trace("NAPS2.Wia feeder transfer started.");

        NAPS2.Wia.WiaDeviceManager manager = null;
        NAPS2.Wia.WiaDevice device = null;
        NAPS2.Wia.WiaItem item = null;
        NAPS2.Wia.WiaTransfer transfer = null;
        int pageNumber = 1;
        bool pageScanned = false;

        try
        {
            // Uses the WIA 2.0 interface through NAPS2.Wia; a missing device gives false rather
            // than an exception.
            manager = new NAPS2.Wia.WiaDeviceManager(NAPS2.Wia.WiaVersion.Wia20);
            device = manager.FindDevice(deviceId);
            if (device == null)
            {
                Trace("NAPS2.Wia did not find device by id.");
                return false;
            }

            Trace("NAPS2.Wia device found: " + device.Id() + " / " + device.Name());

            bool feederItem = false;
            // Looks up sub-items by name in the order Feeder, ADF, Scan. Only the first two count
            // as feeder items for the property setup below.
            item = device.FindSubItem("Feeder");
            feederItem = item != null;
            if (item == null)
            {
                item = device.FindSubItem("ADF");
                feederItem = item != null;
            }
            if (item == null)
                item = device.FindSubItem("Scan");
            if (item == null)
                Trace("NAPS2.Wia feeder/scan sub-item not found.");
            else
                Trace("NAPS2.Wia selected item: " + item.FullName());

            if (item == null)
            {
                Trace("NAPS2.Wia item is null.");
                return false;
            }

            ConfigureNaps2WiaFeeder(item, color, dpi, feederItem);

            transfer = item.StartTransfer();
            // Each page's stream is decoded and saved as soon as it arrives. The lambda captures
            // pageNumber, so numbering continues across pages and the count after Download
            // reflects it.
            transfer.PageScanned += (sender, args) =>
            {
                using (args.Stream)
                {
                    SaveNaps2WiaPage(args.Stream, fileNameWithoutExtension, pageNumber);
                }
                Trace("NAPS2.Wia saved page " + pageNumber + ".");
                pageScanned = true;
                pageNumber++;
            };

            // Pages already written by the handler stay on disk whatever Download returns.
            bool downloaded = transfer.Download();
            Trace("NAPS2.Wia all-pages transfer completed. downloaded=" + downloaded + ", pages=" + (pageNumber - 1));

            Trace("NAPS2.Wia transfer completed. pages=" + (pageNumber - 1));
            // Success means at least one page was saved, whatever Download reports or throws, so
            // an empty feeder lets the caller try the next strategy and saved pages are kept.
            return pageScanned;
        }
        catch (NAPS2.Wia.WiaException exp)
        {
            Trace("NAPS2.Wia exception: " + exp.ErrorCode.ToString("X8") + ", " + exp.Message);
            return pageScanned;
        }
        catch (Exception exp)
        {
            Trace("NAPS2.Wia exception: " + exp.Message);
            return pageScanned;
        }
        finally
        {
            if (transfer != null)
                transfer.Dispose();
            // Skips the item when it is the same object as the device, so that object is disposed
            // only once.
            if (item != null && (object)item != device)
                item.Dispose();
            if (device != null)
                device.Dispose();
            if (manager != null)
                manager.Dispose();
        }
    }

    /// <summary>
    /// Page count and document handling are set only on a named feeder item. The generic Scan item
    /// gets only resolution, origin and data type. Each setter logs and swallows its own failure,
    /// so none of these can stop the transfer.
    /// </summary>
    private void ConfigureNaps2WiaFeeder(NAPS2.Wia.WiaItem item, eDocDefinitions.ScanColor color, int dpi, bool feederItem)
    {
        if (feederItem)
        {
            TrySetNaps2WiaProperty(item, WIADef.DPS_PAGES, 0);
            TrySetNaps2WiaProperty(item, WIADef.DPS_PAGES, 0);
            TrySetNaps2WiaProperty(item, WIADef.DPS_DOCUMENT_HANDLING_SELECT, (int)WIA_DPS_DOCUMENT_HANDLING_SELECT.FEEDER);
            TrySetNaps2WiaProperty(item, WIADef.DPS_DOCUMENT_HANDLING_SELECT, (int)WIA_DPS_DOCUMENT_HANDLING_SELECT.FEEDER);
        }
        else
        {
            Trace("NAPS2.Wia feeder sub-item was not found. Using generic scan item without feeder-only properties.");
        }

        // The closest-value setter may store a different resolution than asked, and that value is
        // only logged.
        TrySetNaps2WiaPropertyClosest(item, WIADef.WIA_IPS_XRES, dpi);
        TrySetNaps2WiaPropertyClosest(item, WIADef.WIA_IPS_YRES, dpi);
        TrySetNaps2WiaProperty(item, WIADef.WIA_IPS_XPOS, 0);
        TrySetNaps2WiaProperty(item, WIADef.WIA_IPS_YPOS, 0);
        TrySetNaps2WiaPropertyClosest(item, WIADef.WIA_IPA_DATATYPE, ConvertScanColorToWiaDataType(color));
    }

    /// <summary>
    /// Sets an exact value. A rejected value is logged as False and otherwise ignored.
    /// </summary>
    private void TrySetNaps2WiaProperty(NAPS2.Wia.WiaItem item, int propertyId, int value)
    {
        try
        {
            item.SetProperty(propertyId, value);
            Trace("NAPS2.Wia set property " + propertyId + "=" + value + ": True");
        }
        catch (Exception exp)
        {
            Trace("NAPS2.Wia set property " + propertyId + "=" + value + ": False (" + exp.Message + ")");
        }
    }

    /// <summary>
    /// The library may adjust the value it stores; the requested and actual values are both logged
    /// for comparison.
    /// </summary>
    private void TrySetNaps2WiaPropertyClosest(NAPS2.Wia.WiaItem item, int propertyId, int value)
    {
        try
        {
            int actual = value;
            item.SetPropertyClosest(propertyId, ref actual);
            Trace("NAPS2.Wia set closest property " + propertyId + "=" + value + " actual=" + actual + ": True");
        }
        catch (Exception exp)
        {
            Trace("NAPS2.Wia set closest property " + propertyId + "=" + value + ": False (" + exp.Message + ")");
        }
    }

    /// <summary>
    /// Black and Grayscale map to their WIA data types; every other color setting, including any
    /// added later, scans in color.
    /// </summary>
    private int ConvertScanColorToWiaDataType(eDocDefinitions.ScanColor color)
    {
        switch (color)
        {
            case eDocDefinitions.ScanColor.Black: return WIA_IPA_DATATYPE.BLACKWHITE;
            case eDocDefinitions.ScanColor.Grayscale: return WIA_IPA_DATATYPE.GRAYSCALE;
            default: return WIA_IPA_DATATYPE.COLOR;
        }
    }

    /// <summary>
    /// Decodes the stream with GDI+ and saves its active frame through the same pixel-format rules
    /// as the Automation path.
    /// </summary>
    private void SaveNaps2WiaPage(Stream stream, string fileNameWithoutExtension, int pageNumber)
    {
        using (Image img = Image.FromStream(stream))
        {
            string outputFileNameWithoutExtension = BuildFileName(fileNameWithoutExtension, pageNumber);
            SaveImageFrame(img, outputFileNameWithoutExtension);
        }
    }

    /// <summary>
    /// Returns true when the batch strategy has handled the scan: the feeder reported no paper, or
    /// more than one page was saved. False lets ScanFeeder run its single-page loop.
    /// </summary>
    private bool TryScanFeederBatch(Device device, eDocDefinitions.ScanColor color, int dpi, string fileNameWithoutExtension, ref int iError, ref int pagesSaved)
    {
        iError = 210;
        Trace("Batch feeder transfer started.");

        // Try to force feeder item/device properties before transfer.
        ConfigureFeederAllPages(device);
        TraceDeviceProperties(device, "after ConfigureFeederAllPages");

        // A true return here ends the whole feeder scan without a page. The single-page path is
        // not tried, because it would check the same status.
        if (CanDetectFeederPaper(device) && !IsFeederReady(device))
        {
            Trace("Batch feeder transfer skipped because feeder is not ready.");
            return true;
        }

        Item item = null;
        ImageFile wiaImage = null;
        try
        {
            item = GetScannerItem(device, color, dpi, true);
            ConfigureFeederAllPagesItem(item);
            TraceItemProperties(item, "after batch GetScannerItem");

            // Asks for the WIAExtender TIFF format so a driver can return several pages as frames
            // of one multi-page file, which SaveImageFile then splits.
            wiaImage = TransferPage(item, WIAExtender.wiaFormatTIFF);
            int savedCount = SaveImageFile(wiaImage, fileNameWithoutExtension, 1);
            // Set only after saving succeeds, so when an exception occurs the caller's count stays
            // 0.
            pagesSaved = savedCount;
            Trace("Batch feeder transfer saved " + savedCount + " image file(s).");
            // A batch transfer that decodes to one frame or none counts as failure, so the
            // single-page loop gets a try after the saved page: a driver that hands over one page
            // per transfer goes on with the next sheet.
            return savedCount > 1;
        }
        catch (COMException exp)
        {
            Trace("Batch feeder COMException: HResult=" + exp.ErrorCode.ToString("X8") + ", WIA=" + WIAExtender.GetWIAErrorCode(exp) + ", " + exp.Message);
            return false;
        }
        catch (Exception exp)
        {
            Trace("Batch feeder exception: " + exp.Message);
            return false;
        }
        finally
        {
            ReleaseComObject(wiaImage);
            ReleaseComObject(item);
        }
    }

    /// <summary>
    /// Pages=0 is the WIA setting for all pages in the feeder. Each result is logged and none is
    /// enforced.
    /// </summary>
    private void ConfigureFeederAllPages(Device device)
    {
        Trace("Set device Pages=0: " + WIAExtender.TrySetDeviceIntProperty(device, WIADef.DPS_PAGES, 0));
        Trace("Set device ScanAheadPages=0: " + WIAExtender.TrySetDeviceIntProperty(device, WIADef.DPS_SCAN_AHEAD_PAGES, 0));
        Trace("Set device DocumentHandlingSelect=FEEDER: " + WIAExtender.TrySetDeviceIntProperty(device, WIADef.DPS_DOCUMENT_HANDLING_SELECT, (int)WIA_DPS_DOCUMENT_HANDLING_SELECT.FEEDER));
    }

    private void ConfigureFeederAllPagesItem(Item item)
    {
        Trace("Set item Pages=0: " + WIAExtender.TrySetItemIntProperty(item, WIADef.DPS_PAGES, 0));
        Trace("Set item ScanAheadPages=0: " + WIAExtender.TrySetItemIntProperty(item, WIADef.DPS_SCAN_AHEAD_PAGES, 0));
    }

    /// <summary>
    /// Same device setup as the all-pages variant, but with Pages=1, so each Transfer call returns
    /// one sheet.
    /// </summary>
    private void ConfigureFeederSinglePage(Device device)
    {
        Trace("Set device Pages=1: " + WIAExtender.TrySetDeviceIntProperty(device, WIADef.DPS_PAGES, 1));
        Trace("Set device ScanAheadPages=0: " + WIAExtender.TrySetDeviceIntProperty(device, WIADef.DPS_SCAN_AHEAD_PAGES, 0));
        Trace("Set device DocumentHandlingSelect=FEEDER: " + WIAExtender.TrySetDeviceIntProperty(device, WIADef.DPS_DOCUMENT_HANDLING_SELECT, (int)WIA_DPS_DOCUMENT_HANDLING_SELECT.FEEDER));
    }

    private void ConfigureFeederItem(Item item)
    {
        Trace("Set item Pages=1: " + WIAExtender.TrySetItemIntProperty(item, WIADef.DPS_PAGES, 1));
        Trace("Set item ScanAheadPages=0: " + WIAExtender.TrySetItemIntProperty(item, WIADef.DPS_SCAN_AHEAD_PAGES, 0));
    }

    /// <summary>
    /// Throws when the device has no items at all. Property failures are left to
    /// SetItemPropertyClosest.
    /// </summary>
    private Item GetScannerItem(Device device, eDocDefinitions.ScanColor color, int dpi, bool feeder)
    {
        TraceScannerItems(device);

        Item item = SelectScannerItem(device, feeder);
        if (item == null)
            throw new ApplicationException("WIA scanner item was not found.");

        // The ScanColor value is passed as the intent number directly, unlike the NAPS2.Wia path,
        // which converts it to a WIA data type.
        SetItemPropertyClosest(item, WIADef.WIA_IPS_CUR_INTENT, (int)color);
        SetItemPropertyClosest(item, WIADef.WIA_IPS_XRES, dpi);
        SetItemPropertyClosest(item, WIADef.WIA_IPS_YRES, dpi);

        return item;
    }

    /// <summary>
    /// Returns the first item whose uppercase name or full name contains "FEED" or "ADF" for the
    /// feeder, or "FLAT" for the flatbed. Otherwise it returns the first non-null item, or null
    /// when there is none.
    /// </summary>
    private Item SelectScannerItem(Device device, bool feeder)
    {
        Item fallback = null;

        // WIA Automation collections are indexed from 1, so the loop runs from 1 up to Count.
        for (int i = 1; i <= device.Items.Count; ++i)
        {
            Item item = device.Items[i];

            if (item == null)
                continue;

            if (fallback == null)
                fallback = item;

            string itemName = (WIAExtender.GetItemStringProperty(item, WIADef.WIA_IPA_ITEM_NAME) + " " + WIAExtender.GetItemStringProperty(item, WIADef.WIA_IPA_FULL_ITEM_NAME)).ToUpperInvariant();

            if (feeder && (itemName.Contains("FEED") || itemName.Contains("ADF")))
            {
                Trace("Selected feeder WIA item #" + i + ": " + itemName);
                return item;
            }

            if (!feeder && itemName.Contains("FLAT"))
            {
                Trace("Selected flatbed WIA item #" + i + ": " + itemName);
                return item;
            }
        }

        Trace("Selected fallback WIA item.");
        return fallback;
    }

    /// <summary>
    /// Prefers the property's list of allowed values and picks the one nearest the request, keeping
    /// the first on a tie. Without a usable list it falls back to the min/max/step range. Any
    /// exception in the list path is ignored and the range path is tried.
    /// </summary>
    private bool TryGetClosestSupportedValue(Property property, int requestedValue, out int closestValue)
    {
        closestValue = requestedValue;

        try
        {
            object objects = property.SubTypeValues;
            if (objects is System.Collections.IEnumerable enumerable)
            {
                bool found = false;
                foreach (object obj in enumerable)
                {
                    int value = Convert.ToInt32(obj);
                    if (!found || Math.Abs(value - requestedValue) < Math.Abs(closestValue - requestedValue))
                    {
                        closestValue = value;
                        found = true;
                    }
                }

                if (found)
                    return true;
            }
        }
        catch
        {
        }

        try
        {
            int min = Convert.ToInt32(property.SubTypeMin);
            int max = Convert.ToInt32(property.SubTypeMax);
            int step = Convert.ToInt32(property.SubTypeStep);

            // A zero or negative step is treated as 1, which also avoids dividing by zero below.
            if (step <= 0)
                step = 1;

            if (requestedValue <= min)
            {
                closestValue = min;
                return true;
            }

            if (requestedValue >= max)
            {
                closestValue = max;
                return true;
            }

            // Example: min 75, max 1200, step 25, request 310 gives (310-75)/25 = 9.4, rounded to
            // 9, so 75+9*25 = 300. Math.Round sends exact halves to the even step count.
            int steps = (int)Math.Round((double)(requestedValue - min) / step);
            closestValue = min + steps * step;

            if (closestValue < min)
                closestValue = min;
            if (closestValue > max)
                closestValue = max;

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A device counts as having a feeder when its capabilities carry the FEED bit or any item is
    /// named like a feeder. When the capability property cannot be read, it is assumed to have one.
    /// </summary>
    private bool DeviceSupportsFeeder(Device device)
    {
        int? capabilities = WIAExtender.GetDeviceIntProperty(device, WIADef.DPS_DOCUMENT_HANDLING_CAPABILITIES);

        if (capabilities.HasValue && (capabilities.Value & WIA_DPS_DOCUMENT_HANDLING_CAPABILITIES.FEED) != 0)
            return true;

        for (int i = 1; i <= device.Items.Count; ++i)
        {
            Item item = device.Items[i];

            if (item == null)
                continue;

            string itemInfo = (WIAExtender.GetItemStringProperty(item, WIADef.WIA_IPA_ITEM_NAME) + " " + WIAExtender.GetItemStringProperty(item, WIADef.WIA_IPA_FULL_ITEM_NAME) + " " + WIAExtender.GetItemStringProperty(item, WIADef.WIA_IPA_ITEM_CATEGORY)).ToUpperInvariant();

            if (itemInfo.Contains("FEED") || itemInfo.Contains("ADF"))
                return true;
        }

        // Reached only when neither the capability bit nor any item name showed a feeder; true
        // here means the capability was unreadable, not known to lack a feeder.
        return !capabilities.HasValue;
    }

    private ImageFile TransferPage(Item item)
    {
        // Single-page transfers use this fixed format identifier; the batch path passes a TIFF
        // format instead.
        return TransferPage(item, "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}");
    }

    private ImageFile TransferPage(Item item, string formatId)
    {
        // The "as" cast gives null when the transfer returns something other than an ImageFile,
        // and callers then save nothing.
        return item.Transfer(formatId) as ImageFile;
    }

    /// <summary>
    /// Only transient errors are retried. Paper-empty after page 1 and other errors are rethrown at
    /// once, and the last attempt's error is rethrown unchanged.
    /// </summary>
    private ImageFile TransferPageWithRetry(Item item, int pageNumber)
    {
        for (int attempt = 1; attempt <= TransferRetryCount; ++attempt)
        {
            try
            {
                if (attempt > 1)
                    Trace("Retry transfer page " + pageNumber + ", attempt " + attempt + ".");

                return TransferPage(item);
            }
            catch (COMException exp)
            {
                bool retry = !IsEndOfFeeder(exp, pageNumber) && IsTransientTransferError(exp);
                if (!retry || attempt == TransferRetryCount)
                    throw;

                Thread.Sleep(TransferRetryDelayMs);
            }
        }

        return null;
    }

    /// <summary>
    /// Device busy and warming up count as transient, as does one generic COM failure HRESULT
    /// compared raw.
    /// </summary>
    private bool IsTransientTransferError(COMException ex)
    {
        int wiaError = WIAExtender.GetWIAErrorCode(ex);
        if (wiaError == WIADef.WIA_ISSUE_DEV_BUSY || wiaError == WIADef.WIA_ISSUE_WARMING_UP)
            return true;

        return ex.ErrorCode == unchecked((int)0x80004005);
    }

    private bool IsEndOfFeeder(COMException ex, int pageNumber)
    {
        return pageNumber > 1 && WIAExtender.GetWIAErrorCode(ex) == WIADef.WIA_ISSUE_PAPER_EMPTY;
    }

    /// <summary>
    /// When this is false, ScanFeeder skips every paper-ready check and relies on transfer errors
    /// to stop.
    /// </summary>
    private bool CanDetectFeederPaper(Device device)
    {
        int? capabilities = WIAExtender.GetDeviceIntProperty(device, WIADef.DPS_DOCUMENT_HANDLING_CAPABILITIES);
        return capabilities.HasValue && (capabilities.Value & WIA_DPS_DOCUMENT_HANDLING_CAPABILITIES.DETECT_FEED) != 0;
    }

    /// <summary>
    /// An unreadable status counts as not ready.
    /// </summary>
    private bool IsFeederReady(Device device)
    {
        int? status = WIAExtender.GetDeviceIntProperty(device, WIADef.DPS_DOCUMENT_HANDLING_STATUS);
        return status.HasValue && (status.Value & WIA_DPS_DOCUMENT_HANDLING_STATUS.FEED_READY) != 0;
    }

    private bool WaitForFeederReady(Device device)
    {
        for (int attempt = 0; attempt < FeederReadyPollCount; ++attempt)
        {
            if (IsFeederReady(device))
                return true;

            Thread.Sleep(FeederReadyPollDelayMs);
        }

        return false;
    }

    /// <summary>
    /// Example: "doc" and page 7 give "doc_007". Pages above 999 simply grow longer, such as
    /// "doc_1000".
    /// </summary>
    private string BuildFileName(string fileNameWithoutExtension, int pageNumber)
    {
        return fileNameWithoutExtension + "_" + pageNumber.ToString("000");
    }

    /// <summary>
    /// Returns the number of files written: 0 for a null image or empty data, otherwise one per
    /// decoded frame, numbered on from pageNumber.
    /// </summary>
    private int SaveImageFile(ImageFile wiaImage, string fileNameWithoutExtension, int pageNumber)
    {
        if (wiaImage == null)
            return 0;

        byte[] bytes = (byte[])wiaImage.FileData.BinaryData;
        if (bytes == null || bytes.Length == 0)
            return 0;

        Trace("WIA image FormatID=" + wiaImage.FormatID + ", buffer=" + bytes.Length);

        using (MemoryStream ms = new MemoryStream(bytes))
        using (Image img = Image.FromStream(ms))
        {
            int frames = GetFrameCount(img);
            Trace("Decoded WIA image. pixelFormat=" + img.PixelFormat + ", frames=" + frames);

            for (int frameIndex = 0; frameIndex < frames; ++frameIndex)
            {
                // Frame selection is done only for multi-frame images; single-frame images are
                // saved as decoded.
                if (frames > 1)
                    img.SelectActiveFrame(FrameDimension.Page, frameIndex);

                string outputFileNameWithoutExtension = BuildFileName(fileNameWithoutExtension, pageNumber + frameIndex);
                SaveImageFrame(img, outputFileNameWithoutExtension);
            }

            return frames;
        }
    }

    /// <summary>
    /// Formats that have no page dimension throw here and are counted as one frame.
    /// </summary>
    private int GetFrameCount(Image img)
    {
        try
        {
            return img.GetFrameCount(FrameDimension.Page);
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// Chooses format by pixel format: 1-bit images become CCITT Group 4 TIFF, 4- or 8-bit indexed
    /// become LZW TIFF, and all others become JPEG. The extension is added here.
    /// </summary>
    private void SaveImageFrame(Image img, string fileNameWithoutExtension)
    {
        if (img.PixelFormat == PixelFormat.Format1bppIndexed)
        {
            SaveTiff(img, fileNameWithoutExtension + ".tif", EncoderValue.CompressionCCITT4);
            return;
        }

        if (img.PixelFormat == PixelFormat.Format4bppIndexed || img.PixelFormat == PixelFormat.Format8bppIndexed)
        {
            SaveTiff(img, fileNameWithoutExtension + ".tif", EncoderValue.CompressionLZW);
            return;
        }

        img.Save(fileNameWithoutExtension + ".jpg", ImageFormat.Jpeg);
    }

    private void SaveTiff(Image img, string fileName, EncoderValue compression)
    {
        ImageCodecInfo tiffCodec = GetEncoderInfo("image/tiff");
        EncoderParameters ep = new EncoderParameters(1);
        ep.Param[0] = new EncoderParameter(Encoder.Compression, (long)compression);
        img.Save(fileName, tiffCodec, ep);
    }

    /// <summary>
    /// Drops every runtime-callable-wrapper reference, so the object must not be used afterwards by
    /// anyone. Null, non-COM objects and release failures are ignored.
    /// </summary>
    private void ReleaseComObject(object comObject)
    {
        if (comObject == null)
            return;

        try
        {
            if (Marshal.IsComObject(comObject))
                Marshal.FinalReleaseComObject(comObject);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Logs the five document-handling properties of the device, with "n/a" for any that cannot be
    /// read.
    /// </summary>
    private void TraceDeviceProperties(Device device, string context)
    {
        Trace(context + ": capabilities=" + FormatNullable(WIAExtender.GetDeviceIntProperty(device, WIADef.DPS_DOCUMENT_HANDLING_CAPABILITIES)) + ", status=" + FormatNullable(WIAExtender.GetDeviceIntProperty(device, WIADef.DPS_DOCUMENT_HANDLING_STATUS)) + ", select=" + FormatNullable(WIAExtender.GetDeviceIntProperty(device, WIADef.DPS_DOCUMENT_HANDLING_SELECT)) + ", pages=" + FormatNullable(WIAExtender.GetDeviceIntProperty(device, WIADef.DPS_PAGES)) + ", scanAhead=" + FormatNullable(WIAExtender.GetDeviceIntProperty(device, WIADef.DPS_SCAN_AHEAD_PAGES)));
    }

    /// <summary>
    /// Logging only: any failure while listing items is written to the log and never reaches the
    /// scan.
    /// </summary>
    private void TraceScannerItems(Device device)
    {
        try
        {
            Trace("WIA items count=" + device.Items.Count);

            for (int i = 1; i <= device.Items.Count; ++i)
            {
                Item item = device.Items[i];
                if (item == null)
                {
                    Trace("Item #" + i + ": null");
                    continue;
                }

                Trace("Item #" + i + ": name=" + WIAExtender.GetItemStringProperty(item, WIADef.WIA_IPA_ITEM_NAME) + ", full=" + WIAExtender.GetItemStringProperty(item, WIADef.WIA_IPA_FULL_ITEM_NAME) + ", category=" + WIAExtender.GetItemStringProperty(item, WIADef.WIA_IPA_ITEM_CATEGORY) + ", pages=" + FormatNullable(WIAExtender.GetItemIntProperty(item, WIADef.DPS_PAGES)));
            }
        }
        catch (Exception exp)
        {
            Trace("TraceScannerItems failed: " + exp.Message);
        }
    }

    private void TraceItemProperties(Item item, string context)
    {
        Trace(context + ": item pages=" + FormatNullable(WIAExtender.GetItemIntProperty(item, WIADef.DPS_PAGES)) + ", item scanAhead=" + FormatNullable(WIAExtender.GetItemIntProperty(item, WIADef.DPS_SCAN_AHEAD_PAGES)) + ", item intent=" + FormatNullable(WIAExtender.GetItemIntProperty(item, WIADef.WIA_IPS_CUR_INTENT)) + ", item xres=" + FormatNullable(WIAExtender.GetItemIntProperty(item, WIADef.WIA_IPS_XRES)) + ", item yres=" + FormatNullable(WIAExtender.GetItemIntProperty(item, WIADef.WIA_IPS_YRES)));
    }

    private string FormatNullable(int? value)
    {
        return value.HasValue ? value.Value.ToString() : "n/a";
    }

    /// <summary>
    /// Each call opens, appends to and closes the log file with a millisecond timestamp. Write
    /// errors are swallowed so logging cannot break a scan.
    /// </summary>
    private void Trace(string message)
    {
        if (!LogEnabled || string.IsNullOrEmpty(traceFileName))
            return;

        try
        {
            File.AppendAllText(traceFileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Bit flags read from the device's document-handling capabilities property and tested with a
    /// bitwise AND.
    /// </summary>
    private class WIA_DPS_DOCUMENT_HANDLING_CAPABILITIES
    {
        public const uint FEED = 0x00000001;
        public const uint FLAT = 0x00000002;
        public const uint DUP = 0x00000004;
        public const uint DETECT_FLAT = 0x00000008;
        public const uint DETECT_SCAN = 0x00000010;
        public const uint DETECT_FEED = 0x00000020;
    }

    /// <summary>
    /// Values written to the document-handling select property to choose feeder or flatbed.
    /// </summary>
    private class WIA_DPS_DOCUMENT_HANDLING_SELECT
    {
        public const uint FEEDER = 0x00000001;
        public const uint FLATBED = 0x00000002;
    }

    /// <summary>
    /// Bit tested in the document-handling status property to see whether paper is loaded in the
    /// feeder.
    /// </summary>
    private class WIA_DPS_DOCUMENT_HANDLING_STATUS
    {
        public const uint FEED_READY = 0x00000001;
    }

    #endregion
}
