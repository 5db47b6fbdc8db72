/*
 * Uploads a byte array into a SharePoint document library through Microsoft Graph, then writes
 * metadata columns on the new list item. UploadDocument resolves, in order, the site id, the
 * library's drive id, and the list and drive root web URLs. It then derives the drive-relative
 * target path, PUTs the content, looks up the list item and fills resInfo. Only after that does it
 * PATCH the fields. Every HTTP call goes through CreateRequest and GetResponse, so any failed call
 * surfaces as an ApplicationException carrying the method, URL, status and response body.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using eDocDefinitions;
using Newtonsoft.Json.Linq;

namespace CRMSPSHelper
{
    internal static class SpoGraphHelper
    {
        private const string GraphRoot = "https://graph.microsoft.com/v1.0";

        /// <summary>
        /// Each Graph call depends on an id from the one before, so the order of steps cannot
        /// change. resInfo is filled before the properties are patched. If the PATCH throws, the
        /// file is already uploaded and resInfo already holds its ids.
        /// </summary>
        public static void UploadDocument(string accessToken, string siteUrl, string folderUrl, string listId, string fileName, byte[] data, ExternalPropertiesCollection props, SPSResult resInfo)
        {
            if (string.IsNullOrEmpty(listId))
                throw new ApplicationException("SharePoint Online modern upload requires List ID. Select the destination library again.");

            // This is a process-wide setting. It stops requests from sending an Expect:
            // 100-continue header and waiting for the server's interim reply before the body.
            ServicePointManager.Expect100Continue = false;

            JObject site = GetJson(accessToken, BuildSiteUrl(siteUrl));
            string siteId = site.Value<string>("id");
            JObject drive = GetJson(accessToken, GraphRoot + "/sites/" + Uri.EscapeDataString(siteId) + "/lists/" + listId + "/drive");
            string driveId = drive.Value<string>("id");
            JObject list = GetJson(accessToken, GraphRoot + "/sites/" + Uri.EscapeDataString(siteId) + "/lists/" + listId + "?$select=webUrl");
            string listWebUrl = list.Value<string>("webUrl");
            JObject driveRoot = GetJson(accessToken, GraphRoot + "/drives/" + Uri.EscapeDataString(driveId) + "/root?$select=webUrl");
            string graphFolderPath = GetDriveRelativeFolderPath(siteUrl, folderUrl, driveRoot.Value<string>("webUrl"));
            string graphItemPath = CombineGraphPath(graphFolderPath, fileName);

            // The whole file goes in a single PUT to the drive path, with each path segment
            // escaped separately.
            JObject uploaded = PutBytes(accessToken, GraphRoot + "/drives/" + Uri.EscapeDataString(driveId) + "/root:/" + EscapeGraphPath(graphItemPath) + ":/content", data);
            string driveItemId = uploaded.Value<string>("id");
            JObject listItem = GetJson(accessToken, GraphRoot + "/drives/" + Uri.EscapeDataString(driveId) + "/items/" + Uri.EscapeDataString(driveItemId) + "/listItem");
            string listItemId = listItem.Value<string>("id");

            resInfo.ItemID = listItemId;
            resInfo.ListID = listId;
            resInfo.ServerRelatedDocURL = new Uri(uploaded.Value<string>("webUrl")).AbsolutePath;
            resInfo.DefaultEditURL = BuildClassicEditFormUrl(listWebUrl, listItemId);

            PatchProperties(accessToken, siteId, listId, listItemId, props);
        }

        private static string BuildClassicEditFormUrl(string listWebUrl, string listItemId)
        {
            return listWebUrl.TrimEnd('/') + "/Forms/EditForm.aspx?ID=" + Uri.EscapeDataString(listItemId);
        }

        private static string BuildSiteUrl(string siteUrl)
        {
            Uri uri = new Uri(siteUrl);
            if (string.IsNullOrEmpty(uri.AbsolutePath) || uri.AbsolutePath == "/")
                return GraphRoot + "/sites/" + uri.Host;
            return GraphRoot + "/sites/" + uri.Host + ":" + uri.AbsolutePath + ":";
        }

        private static string GetDriveRelativeFolderPath(string siteUrl, string folderUrl, string driveRootWebUrl)
        {
            string absoluteFolderUrl = CombineUrl(siteUrl, folderUrl);
            Uri folderUri = new Uri(absoluteFolderUrl);
            Uri driveUri = new Uri(driveRootWebUrl);
            string folderPath = Uri.UnescapeDataString(folderUri.AbsolutePath).TrimEnd('/');
            string drivePath = Uri.UnescapeDataString(driveUri.AbsolutePath).TrimEnd('/');

            // A folder path no longer than the drive root means the library root itself, which is
            // an empty relative path.
            if (folderPath.Length <= drivePath.Length)
                return "";

            if (folderPath.StartsWith(drivePath, StringComparison.OrdinalIgnoreCase))
                return folderPath.Substring(drivePath.Length).Trim('/');

            // When the folder does not lie under the drive root, folderUrl itself is used as the
            // drive-relative path.
            return folderUrl.Trim('/');
        }

        private static string CombineUrl(string siteUrl, string folderUrl)
        {
            if (string.IsNullOrEmpty(folderUrl))
                return siteUrl;
            if (!siteUrl.EndsWith("/") && !folderUrl.StartsWith("/"))
                return siteUrl + "/" + folderUrl;
            if (siteUrl.EndsWith("/") && folderUrl.StartsWith("/"))
                return siteUrl + folderUrl.Substring(1);
            return siteUrl + folderUrl;
        }

        private static string CombineGraphPath(string folderPath, string fileName)
        {
            if (string.IsNullOrEmpty(folderPath))
                return fileName;
            return folderPath.Trim('/') + "/" + fileName;
        }

        /// <summary>
        /// Segments are escaped one by one so the slashes stay path separators. For example, A
        /// B/c#d.pdf becomes A%20B/c%23d.pdf.
        /// </summary>
        private static string EscapeGraphPath(string path)
        {
            string[] parts = path.Split('/');
            for (int i = 0; i < parts.Length; i++)
                parts[i] = Uri.EscapeDataString(parts[i]);
            return string.Join("/", parts);
        }

        /// <summary>
        /// A property is sent only when its destination is MetaData or Undefined, its name is set
        /// and is not displayproperror, and its value is not null. The column name is InnerName
        /// when set, otherwise Name, and both the name and the value are URL-unescaped. No request
        /// is made when nothing qualifies.
        /// </summary>
        private static void PatchProperties(string accessToken, string siteId, string listId, string listItemId, ExternalPropertiesCollection props)
        {
            if (props == null || props.Properties.Count == 0)
                return;

            JObject body = new JObject();
            foreach (ExternalProperty prop in props.Properties)
            {
                if (prop.Destination != PropertyDestination.MetaData && prop.Destination != PropertyDestination.Undefined)
                    continue;

                if (string.IsNullOrEmpty(prop.Name) || prop.Name == "displayproperror" || prop.Value == null)
                    continue;

                string fieldName = Uri.UnescapeDataString(string.IsNullOrEmpty(prop.InnerName) ? prop.Name : prop.InnerName);
                string value = Uri.UnescapeDataString(prop.Value);
                // Boolean columns get JSON true for "1" or any casing of "true", and false for
                // every other value. All other types are sent as strings.
                if (prop.PropType == PropertyType.Boolean)
                    body[fieldName] = value == "1" || string.Compare(value, "true", true) == 0;
                else
                    body[fieldName] = value;
            }

            if (!body.HasValues)
                return;

            PatchJson(accessToken, GraphRoot + "/sites/" + Uri.EscapeDataString(siteId) + "/lists/" + listId + "/items/" + listItemId + "/fields", body);
        }

        private static JObject GetJson(string accessToken, string url)
        {
            HttpWebRequest request = CreateRequest(accessToken, url, "GET");
            using (HttpWebResponse response = GetResponse(request, url))
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream))
                return JObject.Parse(reader.ReadToEnd());
        }

        /// <summary>
        /// With write buffering off, ContentLength must be set before the request stream is opened,
        /// so the bytes are streamed straight out instead of being copied into a buffer first.
        /// </summary>
        private static JObject PutBytes(string accessToken, string url, byte[] data)
        {
            HttpWebRequest request = CreateRequest(accessToken, url, "PUT");
            request.ContentType = "application/octet-stream";
            request.ContentLength = data.Length;
            request.AllowWriteStreamBuffering = false;

            using (Stream stream = request.GetRequestStream())
                stream.Write(data, 0, data.Length);

            using (HttpWebResponse response = GetResponse(request, url))
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream))
                return JObject.Parse(reader.ReadToEnd());
        }

        private static void PatchJson(string accessToken, string url, JObject body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString());
            HttpWebRequest request = CreateRequest(accessToken, url, "PATCH");
            request.ContentType = "application/json";
            request.ContentLength = bytes.Length;
            request.AllowWriteStreamBuffering = false;

            using (Stream stream = request.GetRequestStream())
                stream.Write(bytes, 0, bytes.Length);

            // The response is disposed unread just to release the connection. A failing status has
            // already thrown inside GetResponse.
            using (GetResponse(request, url))
            {
            }
        }

        /// <summary>
        /// HttpWebRequest throws WebException for non-success statuses as well as network errors.
        /// Both become an ApplicationException with the original exception kept as InnerException.
        /// </summary>
        private static HttpWebResponse GetResponse(HttpWebRequest request, string url)
        {
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException exc)
            {
                throw new ApplicationException(BuildGraphErrorMessage(request.Method, url, exc), exc);
            }
        }

        /// <summary>
        /// Without an HTTP response, such as on a timeout, only exc.Message is added. Otherwise the
        /// result looks like: Microsoft Graph request failed. GET url. HTTP 404 Not Found.
        /// Response: followed by the body.
        /// </summary>
        private static string BuildGraphErrorMessage(string method, string url, WebException exc)
        {
            HttpWebResponse response = exc.Response as HttpWebResponse;
            if (response == null)
                return "Microsoft Graph request failed. " + method + " " + url + ". " + exc.Message;

            string body = ReadResponseBody(response);
            string message = "Microsoft Graph request failed. " + method + " " + url + ". HTTP " + ((int)response.StatusCode).ToString() + " " + response.StatusDescription + ".";
            if (!string.IsNullOrEmpty(body))
                message += " Response: " + body;
            return message;
        }

        /// <summary>
        /// Returns an empty string when there is no stream or reading fails, so building the error
        /// message never replaces the original failure with a new one.
        /// </summary>
        private static string ReadResponseBody(HttpWebResponse response)
        {
            try
            {
                using (Stream stream = response.GetResponseStream())
                {
                    if (stream == null)
                        return "";
                    using (StreamReader reader = new StreamReader(stream))
                        return reader.ReadToEnd();
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Every Graph call sends the bearer token, asks for JSON, times out after 30 seconds for
        /// both the response and stream reads, and closes its connection afterwards.
        /// </summary>
        private static HttpWebRequest CreateRequest(string accessToken, string url, string method)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Headers.Add("Authorization", "Bearer " + accessToken);
            request.Accept = "application/json";
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.KeepAlive = false;
            return request;
        }
    }
}
