/*
 * Implements a licensing scheme: license data is hidden in the blue channel of pixels in an image
 * file, and request and order codes travel as dash-grouped text shifted over the 36-character
 * alphabet sEtalon. Most LorlevoUtilities methods need SetCode to accept the caller's code first,
 * and until then they return defaults. GetInfo reads a locator string from one image with
 * ReadLogo, builds a file path from it, sometimes through SharePointConfig's registry lookup, and
 * passes that image to Read, which fills a ProductInfo. Write is the encoder for Read, GenerateKey
 * for ReadKey, and SetOrder for GetOrder.
 */
using System;
using System.Text;
using System.Drawing;
using Microsoft.Win32;

namespace ZendeVia
{
    /// <summary>
    /// Reads install information from the local machine registry once, in the constructor; the
    /// properties only return what GetSharePointConfig stored.
    /// </summary>
    public class SharePointConfig
    {
        /// <summary>
        /// Key and value names for the first lookup; its TemplatePath value is used as is.
        /// </summary>
        const string SPS_REGISTRY_PATH = @"SOFTWARE\Microsoft\Office Server\14.0";
        const string SPS_BUILD_VERSION = "BuildVersion";
        const string SPS_TEMPLATE_PATH = "TemplatePath";

        /// <summary>
        /// Fallback key, tried only when the first lookup yields no template path; its Location
        /// value gets template appended.
        /// </summary>
        const string WSS_REGISTRY_PATH = @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\14.0";
        const string WSS_BUILD_VERSION = "BuildVersion";
        const string WSS_TEMPLATE_PATH = "Location";

        private bool _isSPSinstalled = false;
        private bool _iswssinstalled = false;
        private string _buildversion;
        private string _templatepath;
        
        
        public SharePointConfig()
        {
            GetSharePointConfig();
        }

		
        public bool IsSPSInstalled
        {
            get { return _isSPSinstalled; }
        }

        public bool IsWSSInstalled
        {
            get { return _iswssinstalled; }
        }

        public string BuildVersion
        {
            get { return _buildversion; }
        }

        public string TemplatePath
        {
            get { return _templatepath; }
        }


        /// <summary>
        /// Tries the first key. A missing value there makes GetValue return null and ToString
        /// throw, which the inner catch swallows, leaving _templatepath empty so the fallback runs.
        /// From the fallback, a Location of C:\Ext gives C:\Ext\template and sets _iswssinstalled.
        /// Errors outside the inner try propagate to the caller, including the constructor.
        /// </summary>
        public void GetSharePointConfig()
        {
            try
            {
                _templatepath = "";

                RegistryKey rk = Registry.LocalMachine.OpenSubKey(SPS_REGISTRY_PATH);
                if (rk != null)
                {
                    try
                    {
                        _templatepath = rk.GetValue(SPS_TEMPLATE_PATH).ToString();
                        _buildversion = rk.GetValue(SPS_BUILD_VERSION).ToString();
                        _isSPSinstalled = SPSOrWSSIsFound();
                    }
                    catch{}
                }
                

                if (_templatepath == "")
                {
                    rk = Registry.LocalMachine.OpenSubKey(WSS_REGISTRY_PATH);
                    if (rk != null)
                    {
                        _templatepath = rk.GetValue(WSS_TEMPLATE_PATH).ToString();
                        if (!_templatepath.EndsWith(@"\")) _templatepath += @"\";
                        _templatepath += "template";
                        _iswssinstalled = true;
                    }
                }

				// Only the key held last in rk is closed here.
				if (rk != null) rk.Close();
            }
            catch (System.Exception err)
            {
                throw err;
            }
        }

        /// <summary>
        /// True only when both values were read and the build version's major part is 12, as in
        /// 12.0.1.0. A malformed version string makes the Version constructor throw, and inside
        /// GetSharePointConfig that lands in the inner catch.
        /// </summary>
        private bool SPSOrWSSIsFound()
        {
            bool b = false;
            try
            {
                if (!string.IsNullOrEmpty(_buildversion) && !string.IsNullOrEmpty(_templatepath))
                {
					if(new Version(_buildversion).Major == 12)
						b = true;
                }
            }
            catch (System.Exception err)
            {
                throw err;
            }
            return b;
        }
    }


    public enum LicState
    {
        Licensed,
        Trial,
        TrialExpired,
        Invalid
    }

    /// <summary>
    /// Result kind set by Read and GetInfo: NotFound until a license image is found, Trial when the
    /// marker pixels are absent, Invalid when the host or product ID does not match.
    /// </summary>
    public enum LorlevoLicType
    {
        NotFound,
        Invalid,
        Trial,
        Domain,
        Server
    }

    /// <summary>
    /// Set by ReadKey from the request type: SS maps to Server and SD to Domain, and every other
    /// type leaves Unknown.
    /// </summary>
    public enum CurrentLicType
    {
        Unknown,
        Server,
        Domain
    }

    /// <summary>
    /// Support level decoded from license field A (Advanced) or S (Standard).
    /// </summary>
    public enum LorlevoSupportType
    {
        None,
        Standard,
        Advanced
    }

    /// <summary>
    /// Carries license data between Write, Read and GetInfo. An empty ProductID lets Read accept
    /// any product ID, while a non-empty one must match the license.
    /// </summary>
    public class ProductInfo
    {
        public string ProductID = "";
        public string VersionID;
        public LorlevoLicType LicenseType = LorlevoLicType.NotFound;
        public DateTime TrialExpirationDate;
        public bool TrialExpired = false;
        public LorlevoSupportType SupportAgreement = LorlevoSupportType.None;
        public DateTime SupportExpirationDate = new DateTime();

        /// <summary>
        /// Domain or machine name stored in the license. Write strips characters other than
        /// letters, digits, space and bar, and Read compares it with the current host when
        /// verifying.
        /// </summary>
        public string Unverified = "";
        /// <summary>
        /// Free text stored after the AI prefix in the last license field.
        /// </summary>
        public string AdditionalInfo = "";
        /// <summary>
        /// GetInfo stores the resolved license image path here.
        /// </summary>
        public string Info = "";
    }

    /// <summary>
    /// Fields decoded from a request key by ReadKey; Valid is false when the code was not accepted
    /// or parsing threw.
    /// </summary>
    public class KeyInfo
    {
        public string ProductID;
        public string Version;
        public string Domain;
        public string Computer;
        public string RequestType;
        public bool Valid;
        public CurrentLicType CurrentLicenseType = CurrentLicType.Unknown;
    }

    public class LorlevoUtilities
    {
        /// <summary>
        /// Reference bytes that SetCode compares the decrypted code against.
        /// </summary>
        byte[] ba;
        /// <summary>
        /// Alphabet for every shift cipher here: digits, then capitals, so a character's position 0
        /// to 35 is its value.
        /// </summary>
        const string sEtalon = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        /// <summary>
        /// Gate set by SetCode and checked by most methods.
        /// </summary>
        bool mCodeValid = false;

        byte[] _salt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");

        /// <summary>
        /// Fills ba with fixed byte values, which are only read as ASCII text in SetCode.
        /// </summary>
        public LorlevoUtilities()
        {
            ba = new byte[28];
            ba[0] = (byte)67;
            ba[1] = (byte)111;
            ba[2] = (byte)110;
            ba[3] = (byte)116;
            ba[4] = (byte)111;
            ba[5] = (byte)115;
            ba[6] = (byte)111;
            ba[7] = (byte)32;
            ba[8] = (byte)83;
            ba[9] = (byte)111;
            ba[10] = (byte)102;
            ba[11] = (byte)116;
            ba[12] = (byte)119;
            ba[13] = (byte)97;
            ba[14] = (byte)114;
            ba[15] = (byte)101;
            ba[16] = (byte)32;
            ba[17] = (byte)67;
            ba[18] = (byte)111;
            ba[19] = (byte)109;
            ba[20] = (byte)112;
            ba[21] = (byte)97;
            ba[22] = (byte)110;
            ba[23] = (byte)121;
            ba[24] = (byte)32;
            ba[25] = (byte)76;
            ba[26] = (byte)116;
            ba[27] = (byte)100;
        }

        /// <summary>
        /// Decrypts the code with a default Crypto instance, so it must be in that class's
        /// digit-triple format, and enables this class only if the result equals the text in ba. If
        /// decryption throws, the raw input is compared instead.
        /// </summary>
        public void SetCode(string sCode)
        {
            Lorlevo.Helper.Crypto crp = new Lorlevo.Helper.Crypto();
            try
            {
                sCode = crp.DecryptedString(sCode);
            }
            catch { }
            mCodeValid = sCode == Encoding.ASCII.GetString(ba);
            return;
        }

        /// <summary>
        /// The returned ProductInfo stays NotFound unless the code was accepted, sPath holds a
        /// locator string and the file it points to exists. The locator is bar-separated: field 0
        /// picks how the path is built, field 1 is the product ID with L standing for a dash, and
        /// the remaining fields depend on the kind. Any exception, such as a missing field or
        /// registry value, is swallowed and yields the NotFound result.
        /// </summary>
        public ProductInfo GetInfo(string sPath)
        {
            ProductInfo prod = new ProductInfo();
            prod.LicenseType = LorlevoLicType.NotFound;
            if (!mCodeValid)
            {
                return prod;
            }
            try
            {
                string sLogo = ReadLogo(sPath);
                if (sLogo == "") return prod;
                string sPath1 = "";
                string[] sDataLogo = sLogo.Split('|');                
                switch (sDataLogo[0])
                {
                    // SPS: a file name under the images folder of SharePointConfig.TemplatePath; a
                    // template path C:\T and the name logo.png give C:\T\images\logo.png.
                    case "SPS":
                        SharePointConfig SPConfig = new SharePointConfig();
                        sPath1 = SPConfig.TemplatePath;
                        if (!sPath1.EndsWith(@"\") && !sDataLogo[2].StartsWith(@"\")) sPath1 = sPath1 + @"\images\" + sDataLogo[2]; else sPath1 = sPath1 + @"images\" + sDataLogo[2];
                        break;
                    // REG: field 2 is a key under HKEY_LOCAL_MACHINE, field 3 a value naming a
                    // folder, and field 4 an optional relative file; a backslash is added between
                    // them only when neither side has one.
                    case "REG":
                        RegistryKey rk = Registry.LocalMachine.OpenSubKey(sDataLogo[2]);
                        sPath1 = rk.GetValue(sDataLogo[3]).ToString();
                        if (sDataLogo[4].Trim() != "")
                        {
                            if (!sPath1.EndsWith(@"\") && !sDataLogo[4].StartsWith(@"\")) sPath1 = sPath1 + @"\" + sDataLogo[4]; else sPath1 = sPath1 + sDataLogo[4];
                        }
                        break;
                    // SPF: field 2 names one of the five special folders listed, any other name
                    // starts from an empty folder, and field 3 is appended in the same way.
                    case "SPF":
                        switch (sDataLogo[2])
                        {
                            case ("ApplicationData"):
                                sPath1 = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                                break;
                            case ("CommonApplicationData"):
                                sPath1 = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                                break;
                            case ("CommonProgramFiles"):
                                sPath1 = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                                break;
                            case ("ProgramFiles"):
                                sPath1 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                                break;
                            case ("System"):
                                sPath1 = Environment.GetFolderPath(Environment.SpecialFolder.System);
                                break;
                        }

                        if (sDataLogo[3].Trim() != "")
                        {
                            if (!sPath1.EndsWith(@"\") && !sDataLogo[3].StartsWith(@"\")) sPath1 = sPath1 + @"\" + sDataLogo[3]; else sPath1 = sPath1 + sDataLogo[3];
                        }
                        break;
                    case "LCM":
                        string sDir = System.Reflection.Assembly.GetCallingAssembly().CodeBase;
                        sDir = sDir.Substring(8).Replace("/", @"\");
                        sDir = sDir.Substring(0, sDir.LastIndexOf(@"\")) + @"\";
                        sPath1 = sDir;
                        if (!sDataLogo[2].StartsWith(@"\")) sPath1 += sDataLogo[2]; else sPath1 += sDataLogo[2].Substring(1);
                        break;
                }
                // An unknown kind leaves sPath1 empty and returns NotFound, just like a missing
                // file.
                if (sPath1 == "" || !System.IO.File.Exists(sPath1)) return prod;

                prod.ProductID = sDataLogo[1].Replace("L", @"-");
                prod.Info = sPath1;
                // With bVerify true, Read checks the license against this host and against the
                // ProductID just set.
                this.Read(sPath1, prod, true);
            }
            catch
            {
            }
            return prod;
        }

        /// <summary>
        /// Undoes GetOrder's counterpart GenerateKey. After the dashes are removed, the first two
        /// characters are the shift in plain decimal, and every later character is shifted back by
        /// it modulo 36. The next two decoded characters give how many characters to decode, which
        /// leaves out the padding. Within that text, two digits give the length of the bar-position
        /// list, then comes the list, then the payload.
        /// </summary>
        public KeyInfo ReadKey(string sInfo)
        {
            KeyInfo key = new KeyInfo();
            sInfo = sInfo.Replace("-", "");
            try
            {
                if (!mCodeValid)
                {
                    key.Valid = false;
                    return key;
                }
                int iProdCode = int.Parse(sInfo.Substring(0, 2));
                sInfo = sInfo.Substring(2);
                string s = "";
                for (int i = 0; i < 2; i++)
                {
                    char c1 = sInfo[i];

                    // With shift 5, Q (26) decodes to L (21), and 3 (3) gives -2, which wraps to
                    // 34, Y.
                    int i1 = sEtalon.IndexOf(c1) - iProdCode;
                    if (i1 < 0) i1 = sEtalon.Length + i1;
                    char c2 = sEtalon[i1];

                    s += c2.ToString();
                }
                int iLength1 = int.Parse(s);
                sInfo = sInfo.Substring(2);
                s = "";
                for (int i = 0; i < iLength1; i++)
                {
                    char c1 = sInfo[i];

                    int i1 = sEtalon.IndexOf(c1) - iProdCode;
                    if (i1 < 0) i1 = sEtalon.Length + i1;
                    char c2 = sEtalon[i1];

                    s += c2.ToString();
                }
                int iOrderLen = System.Convert.ToInt32(s.Substring(0, 2));
                string sOrders = s.Substring(2, iOrderLen);
                s = s.Substring(2 + iOrderLen);
                int j = 0;
                int append = 0;
                // Each list entry is one digit, or D followed by two digits, and holds the gap
                // GenerateKey measured to the previous bar. Inserting at the previous position
                // plus the gap restores the bars, because each bar inserted earlier takes the
                // place of the bar that gap counted: gaps 2 and 3 turn ABCDE into AB|CD|E.
                while (j < iOrderLen)
                {
                    string sNumber = sOrders.Substring(j, 1);
                    j++;
                    if (sNumber == "D")
                    {
                        sNumber = sOrders.Substring(j, 2);
                        j += 2;
                    }

                    int i = int.Parse(sNumber) + append;
                    s = s.Insert(i, "|");
                    append = i;
                }

                // Expected fields are product ID, version (L stands for dash and for dot), request
                // type, domain and computer. A missing field throws, so Valid ends false, and an
                // unknown request type leaves RequestType unset.
                string[] sData = s.Split('|');
                key.ProductID = sData[0].Replace("L", @"-");
                key.Version = sData[1].Replace("L", @".");
                switch (sData[2])
                {
                    case ("L"):
                        key.RequestType = "License";
                        break;
                    case ("SS"):
                        key.RequestType = "Support Server";
                        key.CurrentLicenseType = CurrentLicType.Server;
                        break;
                    case ("SD"):
                        key.RequestType = "Support Domain";
                        key.CurrentLicenseType = CurrentLicType.Domain;
                        break;
                    case ("T"):
                        key.RequestType = "Trial";
                        break;
                    case ("R"):
                        key.RequestType = "License Removed";
                        break;
                }
                key.Domain = sData[3];
                key.Computer = sData[4];
                key.Valid = true;
            }
            catch
            {
                key.Valid = false;
            }
            return key;
        }

        /// <summary>
        /// Builds a key from bar-separated fields, or returns a fixed dummy string when the code
        /// was not accepted. The shift is the current millisecond modulo 36 and is written in plain
        /// digits as the first two characters.
        /// </summary>
        public string GenerateKey(string sInfo)
        {
            if (!mCodeValid) return "XYZ-DFG-ABC-KUKU";

            int iProdCode = System.DateTime.Now.Millisecond;
            // For millisecond 745, integer division gives 745 / 36 = 20, and 745 - 720 = 25 is the
            // shift, written as 25.
            int i1 = iProdCode - Convert.ToInt32(iProdCode / (sEtalon.Length)) * (sEtalon.Length);
            string s = "";
            string sProdCode = i1.ToString();
            if (sProdCode.Length < 2) sProdCode = "0" + sProdCode;
            s = sProdCode;
            
            System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex("[^a-zA-Z0-9 |]");
            sInfo = r.Replace(sInfo, "");

            string sOrder = "";
            int i = sInfo.IndexOf("|");
            int iPrev = 0;
            // Records the gap to each bar, with a D prefix on gaps of ten or more; for AB|CD|E the
            // bars at 2 and 5 give 23. A bar at position 0 is not recorded, since the loop needs i
            // > 0.
            while (i > 0)
            {
                string sTemp = Convert.ToString(i - iPrev);
                if (sTemp.Length > 1) sTemp = "D" + sTemp;
                sOrder += sTemp;
                iPrev = i;
                i = sInfo.IndexOf("|", i + 1);
            }
            string sOrderLen = sOrder.Length.ToString();
            if (sOrderLen.Length < 2) sOrderLen = "0" + sOrderLen;
            // For AB|CD|E the text becomes 0223ABCDE once the bars are removed, and its length 09
            // is then prepended, giving 090223ABCDE.
            sInfo = sOrderLen + sOrder + sInfo;
            sInfo = sInfo.Replace("|", "");
            sProdCode = sInfo.Length.ToString();
            if (sProdCode.Length < 2) sProdCode = "0" + sProdCode;
            sInfo = sProdCode + sInfo;

            // Target length, past the next multiple of six; Convert.ToInt32 rounds the decimal to
            // the nearest integer, so 11 characters give (2 + 1) * 6 = 18. The padding stops two
            // short because the two shift digits are already in s.
            int iNorBytes = (Convert.ToInt32(sInfo.Length / 6.0m) + 1) * 6;

            Guid g = Guid.NewGuid();
            string s1 = g.ToString();
            s1 = s1.Replace("-", "");
            int j = 0;
            // Padding is hex from a fresh Guid; ReadKey ignores it because the length prefix says
            // where the data ends.
            while (sInfo.Length < iNorBytes - 2)
            {
                sInfo += s1[j];
                j++;
            }

            sInfo = sInfo.ToUpper();
            for (int i2 = 0; i2 < sInfo.Length; i2++)
            {
                char c1 = sInfo[i2];

                int i3 = sEtalon.IndexOf(c1);
                i3 += i1;
                if (i3 >= sEtalon.Length) i3 = i3 - sEtalon.Length;
                char c2 = sEtalon[i3];

                s += c2.ToString();
            }

            // Inserts dashes from the right end back toward the start, so an 18-character key
            // reads as three groups of six.
            j = iNorBytes - 6;
            while (j > 0)
            {
                s = s.Insert(j, "-");
                j -= 6;
            }

            return s;
        }

        /// <summary>
        /// Stores a license in the image at sPath and saves over the file. Returns true without
        /// writing when the code was not accepted or the type is not Trial, Domain or Server, and
        /// false if any step throws.
        /// </summary>
        public bool Write(string sPath, ProductInfo prod)
        {
            if (!mCodeValid) return true;
            try
            {                

                int x = 1;
                int y = 1;

                Color c;
                // Trial: copies the colour of pixel (0,0) onto the two marker pixels so Read finds
                // no marker and treats the image as a trial, then sets the file's creation time to
                // TrialExpirationDate; Read adds 30 days to that creation time.
                if (prod.LicenseType == LorlevoLicType.Trial)
                {
                    Image imgTrial = Image.FromFile(sPath);
                    using (Bitmap img = new Bitmap(imgTrial))
                    {
                        // The source image is disposed once copied, releasing its hold on the file
                        // before saving to the same path.
                        imgTrial.Dispose();
                        c = img.GetPixel(0, 0);
                        img.SetPixel(x, y, c);
                        img.SetPixel(x + 1, y, c);

                        

                        

                        if (System.IO.Path.GetExtension(sPath).ToUpper() == ".PNG")
                            img.Save(sPath, System.Drawing.Imaging.ImageFormat.Png);
                        else
                            img.Save(sPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                    }
                    System.IO.File.SetCreationTime(sPath, prod.TrialExpirationDate);
                    return true;
                }


                string sLicenseString = "";                

                switch (prod.LicenseType)
                {
                    case LorlevoLicType.Domain:
                        sLicenseString = "D";
                        break;
                    case LorlevoLicType.Server:
                        sLicenseString = "S";
                        break;
                    default:
                        return true;
                }

                System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex("[^a-zA-Z0-9 |]");
                // Layout is type, host name, product ID with dashes as L and version with dots as
                // L, joined by bars, then optionally |A| or |S| with a yyyyMMdd date and |AI with
                // free text. A Domain license for CORP, product 12-3, version 1.0 reads
                // D|CORP|12L3|1L0.
                sLicenseString = sLicenseString + "|" + r.Replace(prod.Unverified, "") + "|" + prod.ProductID.Replace("-", "L") + "|" + prod.VersionID.Replace(".", "L");

                switch (prod.SupportAgreement)
                {
                    case LorlevoSupportType.Advanced:
                        sLicenseString = sLicenseString + "|A|" + prod.SupportExpirationDate.ToString("yyyyMMdd");
                        break;
                    case LorlevoSupportType.Standard:
                        sLicenseString = sLicenseString + "|S|" + prod.SupportExpirationDate.ToString("yyyyMMdd");
                        break;
                }
                if (prod.AdditionalInfo != "") sLicenseString = sLicenseString + "|AI" + prod.AdditionalInfo;

                Image img1 = Image.FromFile(sPath);
                using (Bitmap img = new Bitmap(img1))
                {
                    img1.Dispose();
                    int iXmax = img.Width - 1;
                    int iYmax = img.Height - 1;

                    // Pixels (1,1) and (2,1) get blue 250 and 249 as the marker, and (3,1) gets
                    // the string length, all with red and green at 255. The length and every
                    // character code must be at most 255, or FromArgb or Convert.ToByte throws and
                    // Write returns false.
                    int iStep = 2;
                    
                    //First byte
                    c = Color.FromArgb(255, 255, 250);
                    img.SetPixel(x, y, c);
                    //Second byte
                    c = Color.FromArgb(255, 255, 249);
                    img.SetPixel(x + 1, y, c);
                    x += iStep;

                    int iLength = sLicenseString.Length;
                    c = Color.FromArgb(255, 255, iLength);
                    img.SetPixel(x, y, c);

                    int lst_x = iStep, lst_y = 0;
                    int blnXmax = 0, blnHit = 0;
                    // Walks every second pixel, starting at (5,1): right along row 1, down the
                    // column within two pixels of the right edge, left along the row near the
                    // bottom, then up near the left edge. Read and ReadLogo repeat this walk
                    // exactly, so a change here must be made in all three.
                    for (int i = 0; i < iLength; i++)
                    {
                        if (x >= iXmax - iStep && y == 1)
                        {
                            lst_y = 2;
                            lst_x = 0;
                            blnXmax = x;
                        }
                        else if (y >= iYmax - iStep && blnXmax == x)
                        {
                            lst_x = -2;
                            lst_y = 0;
                            blnHit = y;
                        }
                        else if (x - 2 <= 0 && blnHit == y)
                        {
                            lst_x = 0;
                            lst_y = -2;
                        }

                        x += lst_x;
                        y += lst_y;

                        byte b = Convert.ToByte(sLicenseString[i]);
                        c = Color.FromArgb(255, 255, b);
                        img.SetPixel(x, y, c);
                    }
                    img.Save(sPath);
                }
            }
            catch
            {
                return false;
            }            
            return true;
        }

        /// <summary>
        /// Fills prod from the license in the image after resetting its support fields; when the
        /// code was not accepted, prod is left untouched. Without the 250/249 marker the image
        /// counts as a trial that expires 30 days after the file's creation time. Errors while
        /// reading pixels are swallowed, and an empty string returns with only the support fields
        /// reset.
        /// </summary>
        public void Read(string sPath, ProductInfo prod, bool bVerify)
        {
            if (!mCodeValid) return;
            string sLicenseString = "";
            prod.SupportAgreement = LorlevoSupportType.None;
            prod.SupportExpirationDate = DateTime.MinValue;
            try
            {
                DateTime dt = System.IO.File.GetCreationTime(sPath); 
                using (Bitmap img = new Bitmap(sPath))
                {
                    int x1 = 1;
                    int y1 = 1;
                    int iStep = 2;

                    Color c1 = img.GetPixel(x1, y1);
                    Color c2 = img.GetPixel(x1 + 1, y1);

                    int iByte1 = c1.B;
                    int iByte2 = c2.B;

                    if (iByte1 != 250 || iByte2 != 249)
                    {
                        prod.LicenseType = LorlevoLicType.Trial;
                        prod.TrialExpirationDate = dt.AddDays(30);
                        prod.TrialExpired = prod.TrialExpirationDate < System.DateTime.Now;
                        return;
                    }

                    x1 += iStep;
                    c1 = img.GetPixel(x1, y1);
                    int iLength = c1.B;


                    int iXmax = img.Width - 1;
                    int iYmax = img.Height - 1;

                    int lst_x = iStep, lst_y = 0;
                    int blnXmax = 0, blnHit = 0;
                    for (int i = 0; i < iLength; i++)
                    {
                        if (x1 >= iXmax - iStep && y1 == 1)
                        {
                            lst_y = 2;
                            lst_x = 0;
                            blnXmax = x1;
                        }
                        else if (y1 >= iYmax - iStep && blnXmax == x1)
                        {
                            lst_x = -2;
                            lst_y = 0;
                            blnHit = y1;
                        }
                        else if (x1 - 2 <= 0 && blnHit == y1)
                        {
                            lst_x = 0;
                            lst_y = -2;
                        }
                        x1 += lst_x;
                        y1 += lst_y;

                        c1 = img.GetPixel(x1, y1);
                        char c = Convert.ToChar(c1.B);
                        sLicenseString += c.ToString();
                    }
                }
            }
            catch { }
            if (sLicenseString == "") return;

            string[] sData = sLicenseString.Split('|');
            System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex("[^a-zA-Z0-9 |]");
            if (sData[sData.Length - 1].StartsWith("AI")) prod.AdditionalInfo = sData[sData.Length - 1].Substring(2);
            // With bVerify, a Domain license needs this host's domain name, uppercased and
            // filtered like the stored name, to contain the stored name, and a Server license
            // needs the machine name to equal it. A mismatch gives Invalid, and any other type
            // keeps the LicenseType prod arrived with.
            switch (sData[0])
            {
                case "D":
                    if (!bVerify)
                    {
                        prod.LicenseType = LorlevoLicType.Domain;
                    }
                    else
                    {
                        string domain = r.Replace(System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName.ToUpper(), "");
                        if (!(domain.Contains(sData[1].ToUpper())))
                            prod.LicenseType = LorlevoLicType.Invalid;
                        else
                            prod.LicenseType = LorlevoLicType.Domain;
                    }                    
                    prod.Unverified = sData[1];
                    break;
                case "S":
                    if (!bVerify)
                        prod.LicenseType = LorlevoLicType.Server;
                    else
                        if (r.Replace(Environment.MachineName.ToUpper(), "") != sData[1].ToUpper())
                            prod.LicenseType = LorlevoLicType.Invalid;
                        else
                            prod.LicenseType = LorlevoLicType.Server;
                    prod.Unverified = sData[1];
                    break;
            }
            string sProdID = sData[2].Replace("L", @"-");
            // A non-empty ProductID on entry, as GetInfo sets it, must match the license;
            // otherwise the result is Invalid and version and support are not read.
            if (prod.ProductID != "" && prod.ProductID != sProdID)
            {
                prod.LicenseType = LorlevoLicType.Invalid;
                return;
            }
            prod.ProductID = sProdID;
            prod.VersionID = sData[3].Replace("L", @".");
            // Support fields are read only for Domain or Server results and only when field 4 is
            // not the AI text. Field 5 must start with yyyyMMdd digits, and a bad date throws to
            // the caller, since this part lies outside the try.
            if (prod.LicenseType == LorlevoLicType.Domain || prod.LicenseType == LorlevoLicType.Server)
                if (sData.Length > 4)
                    if (sData[4] != "" && !sData[4].StartsWith("AI"))
                    {
                        switch (sData[4])
                        {
                            case ("A"):
                                prod.SupportAgreement = LorlevoSupportType.Advanced;
                                break;
                            case ("S"):
                                prod.SupportAgreement = LorlevoSupportType.Standard;
                                break;
                            default:
                                prod.SupportAgreement = LorlevoSupportType.None;
                                break;
                        }
                        if (sData.Length > 5)
                            if (sData[5] != "" && !sData[5].StartsWith("AI"))
                            {
                                string sExpDate1 = sData[5].Substring(0, 4);
                                string sExpDate2 = sData[5].Substring(4, 2);
                                string sExpDate3 = sData[5].Substring(6, 2);

                                prod.SupportExpirationDate = new DateTime(int.Parse(sExpDate1), int.Parse(sExpDate2), int.Parse(sExpDate3));
                            }
                    }

            return;
        }

        /// <summary>
        /// Returns the raw string stored with Write's layout, checking only the first marker value
        /// 250. It returns empty when the code was not accepted, the marker is absent or the image
        /// cannot be read; GetInfo uses it to get the locator string.
        /// </summary>
        public string ReadLogo(string sPath)
        {
            string sLicenseString = "";
            if (!mCodeValid) return "";
            try
            {
                using (Bitmap img = new Bitmap(sPath))
                {
                    int x1 = 1;
                    int y1 = 1;
                    int iStep = 2;

                    Color c1 = img.GetPixel(x1, y1);
                                        
                    int iByte1 = c1.B;

                    if (iByte1 != 250)
                        return "";

                    x1 += iStep;
                    c1 = img.GetPixel(x1, y1);
                    int iLength = c1.B;


                    int iXmax = img.Width - 1;
                    int iYmax = img.Height - 1;

                    int lst_x = iStep, lst_y = 0;
                    int blnXmax = 0, blnHit = 0;
                    for (int i = 0; i < iLength; i++)
                    {
                        if (x1 >= iXmax - iStep && y1 == 1)
                        {
                            lst_y = 2;
                            lst_x = 0;
                            blnXmax = x1;
                        }
                        else if (y1 >= iYmax - iStep && blnXmax == x1)
                        {
                            lst_x = -2;
                            lst_y = 0;
                            blnHit = y1;
                        }
                        else if (x1 - 2 <= 0 && blnHit == y1)
                        {
                            lst_x = 0;
                            lst_y = -2;
                        }
                        x1 += lst_x;
                        y1 += lst_y;

                        c1 = img.GetPixel(x1, y1);
                        char c = Convert.ToChar(c1.B);
                        sLicenseString += c.ToString();
                    }
                }
            }
            catch { }
            return sLicenseString;
        }

        /// <summary>
        /// Encodes bar-separated input the way GenerateKey does, but shifts each character by the
        /// matching character of k, cycling through k, and puts sType unencoded in front. GetOrder
        /// undoes it with the same k.
        /// </summary>
        public string SetOrder(string input, char sType, string k)
        {
            if (!mCodeValid) return input;
            int id = 0;
            k = k.ToUpper();
            input = input.ToUpper();
            string s = "";
            s += sType.ToString();
            string sOrder = "";
            int i = input.IndexOf("|");
            int iPrev = 0;
            while (i > 0)
            {
                string sTemp = Convert.ToString(i - iPrev);
                if (sTemp.Length > 1) sTemp = "D" + sTemp;
                sOrder += sTemp;
                iPrev = i;
                i = input.IndexOf("|", i + 1);
            }
            string sOrderLen = sOrder.Length.ToString();
            if (sOrderLen.Length < 2) sOrderLen = "0" + sOrderLen;
            input = sOrderLen + sOrder + input;
            input = input.Replace("|", "");
            sOrder = input.Length.ToString();
            if (sOrder.Length < 2) sOrder = "0" + sOrder;
            input = sOrder + input;
            // Shifts add positions modulo 36: input B (11) with key 2 (2) gives D (13), and Z (35)
            // with key C (12) gives 47 - 36 = 11, B. The length prefix is enciphered too, starting
            // at key position 0.
            for (int i1 = 0; i1 < input.Length; i1++)
            {
                int iKey = sEtalon.IndexOf(k[id]);
                int i2 = sEtalon.IndexOf(input[i1]);
                i2 += iKey;
                if (i2 >= sEtalon.Length)
                    i2 = i2 - sEtalon.Length;

                s += sEtalon[i2].ToString();
                ++id;
                if (id >= k.Length) id = 0;
            }
            // Pads with uppercase Guid hex to the next multiple of six computed as in GenerateKey,
            // counting the type character, then groups by six with dashes.
            int iNorBytes = (Convert.ToInt32(s.Length / 6.0m) + 1) * 6;
            Guid g = Guid.NewGuid();
            string s1 = g.ToString();
            s1 = s1.Replace("-", "").ToUpper();
            id = 0;
            while (s.Length < iNorBytes)
            {
                s += s1[id];
                id++;
            }

            id = iNorBytes - 6;
            while (id > 0)
            {
                s = s.Insert(id, "-");
                id -= 6;
            }
            return s;
        }

        /// <summary>
        /// Chooses the key from the first character, which SetOrder wrote as sType: D uses this
        /// host's domain name, and anything else the machine name.
        /// </summary>
        public string GetOrder(string input)
        {
            if (input.Substring(0, 1).ToUpper() == "D")
                return GetOrder(input, System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName);
            else
                return GetOrder(input, Environment.MachineName);
        }

        /// <summary>
        /// Drops the type character, then uppercases and filters input and key down to letters,
        /// digits, space and bar, which also removes the dashes. The first two characters decode to
        /// the payload length, and the key index runs on from there, as it did when SetOrder
        /// enciphered them. The bar list is then restored as in ReadKey, and padding beyond the
        /// length is ignored.
        /// </summary>
        public string GetOrder(string input, string k)
        {
            if (!mCodeValid) return input;

            int id = 0;
            k = k.ToUpper();
            input = input.ToUpper().Substring(1);
            System.Text.RegularExpressions.Regex f = new System.Text.RegularExpressions.Regex("[^a-zA-Z0-9 |]");
            k = f.Replace(k, "");
            input = f.Replace(input, "");
            string s = "";
            string sIndex = input.Substring(0, 2);
            for (int i = 0; i < 2; i++)
            {
                int i1 = sEtalon.IndexOf(k[id]);

                // Subtracting the key position and wrapping below zero undoes SetOrder: D (13)
                // minus key 2 gives B (11).
                int i2 = sEtalon.IndexOf(input[i]) - i1;
                if (i2 < 0) i2 = sEtalon.Length + i2;
                s += sEtalon[i2].ToString();
                id++;
                if (id >= k.Length) id = 0;
            }
            int iOrder = System.Convert.ToInt32(s);
            s = "";
            input = input.Substring(2);
            for (int i = 0; i < iOrder; i++)
            {
                int i1 = sEtalon.IndexOf(k[id]);
                int i2 = sEtalon.IndexOf(input[i]) - i1;
                if (i2 < 0) i2 = sEtalon.Length + i2;
                s += sEtalon[i2].ToString();
                id++;
                if (id >= k.Length) id = 0;
            }

            int iLength = System.Convert.ToInt32(s.Substring(0, 2));
            string sOrders = s.Substring(2, iLength);
            s = s.Substring(2 + iLength);
            int j = 0;
            int append = 0;
            while (j < iLength)
            {
                string sNumber = sOrders.Substring(j, 1);
                j++;
                if (sNumber == "D")
                {
                    sNumber = sOrders.Substring(j, 2);
                    j += 2;
                }
                int i = int.Parse(sNumber) + append;
                s = s.Insert(i, "|");
                append = i;
            }
            return s;
        }

    }
}
