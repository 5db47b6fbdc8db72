/*
 * Scans the document feeder into temporary files under a timestamped base name, gathers the files
 * named with that base plus "_" in ordinal name order, and uploads them to a SharePoint list
 * through SPSHelper. The scanner and the uploader each report failure through an error string,
 * which is rethrown as ApplicationException, so a failed scan uploads nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using CRMSPSHelper;
using eDocDefinitions;
using MelleLin;

namespace BraraTra
{
    /// <summary>
    /// ActiveX class that scans from the feeder and uploads the pages to SharePoint; safe for
    /// untrusted callers and data.
    /// </summary>
    [ComVisible(true)]
    [Guid("C6EC9595-62E6-4BCD-A49A-8E4A2017D345")]
    [ProgId("BraraTra.ScanCom")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ScanCom : IObjectSafety
    {
        private const IObjectSafetyOpts SafeOptions = IObjectSafetyOpts.INTERFACESAFE_FOR_UNTRUSTED_CALLER | IObjectSafetyOpts.INTERFACESAFE_FOR_UNTRUSTED_DATA;

        /// <summary>
        /// A scan or upload failure is thrown, with the scanner's or SharePoint's message.
        /// </summary>
        public void ScanToSharePoint(string serverURL, string siteURL, string folderURL, string listID)
        {
            // The stamp has 17 digits down to milliseconds, so calls made in different
            // milliseconds get different base names; no extension is added.
            string name = Path.Combine(Path.GetTempPath(), "scan" + DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            SolmeLio scanner = new SolmeLio();
            scanner.Scan(new DriverSettings { PaperSource = ScanSource.Feeder }, name);
            if (!string.IsNullOrEmpty(scanner.ScanError))
                throw new ApplicationException(scanner.ScanError);

            // Only names that start with this call's base name are picked up, and ordinal ordering
            // keeps the result independent of the current culture.
            List<ResultDocument> documents = Directory.GetFiles(Path.GetDirectoryName(name), Path.GetFileName(name) + "_*")
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => new ResultDocument { FilePath = f })
                .ToList();
            SPSResult result = new SPSResult { ListID = listID };
            new SPSHelper().UploadToSharePoint(documents, result, serverURL, siteURL, folderURL, false);
            if (!string.IsNullOrEmpty(result.ErrorMessage))
                throw new ApplicationException(result.ErrorMessage);
        }

        /// <summary>
        /// Reports both untrusted flags as supported and enabled, whatever interface id is asked
        /// about.
        /// </summary>
        public IObjectSafetyRetVals GetInterfaceSafetyOptions(ref Guid riid, out IObjectSafetyOpts supportedOpts, out IObjectSafetyOpts enabledOpts)
        {
            supportedOpts = SafeOptions;
            enabledOpts = SafeOptions;
            return IObjectSafetyRetVals.S_OK;
        }

        /// <summary>
        /// Accepts any requested options with S_OK without storing them, so
        /// GetInterfaceSafetyOptions keeps reporting the same flags.
        /// </summary>
        public IObjectSafetyRetVals SetInterfaceSafetyOptions(ref Guid riid, IObjectSafetyOpts optsMask, IObjectSafetyOpts enabledOpts)
        {
            return IObjectSafetyRetVals.S_OK;
        }
    }
}
