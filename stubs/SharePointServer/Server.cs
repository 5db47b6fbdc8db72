// STAND-IN SharePoint server: a small HTTP server on 127.0.0.1 that keeps sites, document
// libraries, fields and item values in <data>/state.json and the folders and files under
// <data>/files. It answers a plain GET of a site, folder or file, a PUT of a file into an existing
// folder, and the JSON batches of the client library replacement (stubs/SharePointClient) at
// <site>/_vti_bin/client.svc/ProcessQuery. Given user:password it demands Basic authentication.
//   mono SharePointServer.exe <port> <data folder> [user:password]
// A data folder without state.json gets a demo site: the root web with the library "Documents".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SharePointServer
{
    public class WebData
    {
        public string Url = "/";
        public string Title = "";
        public Guid Id = Guid.NewGuid();
        public List<ListData> Lists = new List<ListData>();
    }

    public class ListData
    {
        public Guid Id = Guid.NewGuid();
        public string Title = "";
        public string Url = "";
        public int BaseTemplate = 101;
        public bool Hidden;
        public bool IsApplicationList;
        public List<FieldData> Fields = new List<FieldData>();
        public List<ItemData> Items = new List<ItemData>();
        public int NextId = 1;
    }

    public class FieldData
    {
        public string InternalName = "";
        public string Title = "";
        public string Type = "Text";
        public bool Hidden;
    }

    public class ItemData
    {
        public int Id;
        public Guid UniqueId = Guid.NewGuid();
        public string FileRef = "";
        public bool CheckedOut;
        public JObject Values = new JObject();
    }

    public class State
    {
        public List<WebData> Webs = new List<WebData>();
    }

    public class Server
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string dataFolder;
        private readonly string account;
        private readonly object sync = new object();
        private State state;
        private string address;

        public Server(int port, string dataFolder, string account)
        {
            this.dataFolder = dataFolder;
            this.account = account;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            Server server = new Server(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : null);
            server.Start();
            Console.WriteLine("Stand-in SharePoint server on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            Directory.CreateDirectory(FilesFolder);
            string statePath = Path.Combine(dataFolder, "state.json");
            if (System.IO.File.Exists(statePath))
                state = JsonConvert.DeserializeObject<State>(System.IO.File.ReadAllText(statePath));
            else
            {
                state = new State();
                WebData demo = new WebData { Title = "Demo site" };
                demo.Lists.Add(NewList("Documents", "/Documents"));
                state.Webs.Add(demo);
                Save();
            }
            foreach (ListData list in state.Webs.SelectMany(w => w.Lists))
                Directory.CreateDirectory(LocalPath(list.Url));
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private string FilesFolder
        {
            get { return Path.Combine(dataFolder, "files"); }
        }

        private string LocalPath(string serverRelativeUrl)
        {
            return Path.Combine(FilesFolder, serverRelativeUrl.Trim('/'));
        }

        private static ListData NewList(string title, string url)
        {
            ListData list = new ListData { Title = title, Url = url };
            list.Fields.Add(new FieldData { InternalName = "Title", Title = "Title" });
            list.Fields.Add(new FieldData { InternalName = "Created", Title = "Created", Type = "DateTime" });
            list.Fields.Add(new FieldData { InternalName = "Modified", Title = "Modified", Type = "DateTime" });
            list.Fields.Add(new FieldData { InternalName = "FileLeafRef", Title = "Name", Type = "File" });
            return list;
        }

        private void Save()
        {
            System.IO.File.WriteAllText(Path.Combine(dataFolder, "state.json"), JsonConvert.SerializeObject(state, Newtonsoft.Json.Formatting.Indented));
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch
                {
                    return;
                }
                try
                {
                    lock (sync)
                        Handle(context);
                }
                catch (Exception ex)
                {
                    Answer(context, 500, ex.Message);
                }
            }
        }

        private bool Authorized(HttpListenerRequest request)
        {
            if (account == null)
                return true;
            string header = request.Headers["Authorization"] ?? "";
            if (!header.StartsWith("Basic "))
                return false;
            string given = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6)));
            int slash = given.IndexOf('\\');
            return given.Substring(slash + 1) == account;
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            address = request.Url.GetLeftPart(UriPartial.Authority);
            if (!Authorized(request))
            {
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"SharePoint\"");
                Answer(context, 401, "Unauthorized");
                return;
            }
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            int api = path.IndexOf("/_vti_bin/client.svc/ProcessQuery", StringComparison.OrdinalIgnoreCase);
            if (api >= 0 && request.HttpMethod == "POST")
            {
                string body = new StreamReader(request.InputStream).ReadToEnd();
                Answer(context, 200, ProcessQuery(path.Substring(0, api), JObject.Parse(body)).ToString());
            }
            else if (request.HttpMethod == "PUT")
                Put(context, path);
            else if (System.IO.File.Exists(LocalPath(path)))
                Answer(context, 200, System.IO.File.ReadAllBytes(LocalPath(path)));
            else if (Directory.Exists(LocalPath(path)) || state.Webs.Any(w => w.Url.TrimEnd('/') == path.TrimEnd('/')))
                Answer(context, 200, "<html><body>" + WebUtility.HtmlEncode(path) + "</body></html>");
            else
                Answer(context, 404, "Not found");
        }

        private void Put(HttpListenerContext context, string path)
        {
            string local = LocalPath(path);
            if (!Directory.Exists(Path.GetDirectoryName(local)) || ListOf(path) == null)
            {
                Answer(context, 409, "The folder does not exist.");
                return;
            }
            if (System.IO.File.Exists(local) && context.Request.Headers["Overwrite"] == "F")
            {
                Answer(context, 412, "The file exists.");
                return;
            }
            using (FileStream file = System.IO.File.Create(local))
                context.Request.InputStream.CopyTo(file);
            // The new item gets no Created, Modified, Author or Editor value; SharePoint stamps
            // these on every upload.
            ItemOf(path);
            Save();
            Answer(context, 201, "Created");
        }

        private static void Answer(HttpListenerContext context, int status, string text)
        {
            Answer(context, status, Encoding.UTF8.GetBytes(text));
        }

        private static void Answer(HttpListenerContext context, int status, byte[] data)
        {
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        private JObject ProcessQuery(string webUrl, JObject batch)
        {
            WebData web = state.Webs.Where(w => (webUrl.TrimEnd('/') + "/").StartsWith(w.Url.TrimEnd('/') + "/")).OrderByDescending(w => w.Url.Length).FirstOrDefault();
            JArray results = new JArray();
            try
            {
                if (web == null)
                    throw new ApplicationException("No site at " + webUrl + ".");
                foreach (JObject op in batch["ops"])
                    results.Add(Execute(web, op));
            }
            catch (Exception ex)
            {
                return new JObject { ["error"] = ex.Message };
            }
            finally
            {
                Save();
            }
            return new JObject { ["results"] = results };
        }

        private JToken Execute(WebData web, JObject op)
        {
            object target = Resolve(web, (JObject)op["path"]);
            switch ((string)op["op"])
            {
                case "load":
                    return Describe(target);
                case "content":
                    return Convert.ToBase64String(System.IO.File.ReadAllBytes(LocalPath(((ItemData)target).FileRef)));
                case "update":
                    Update((ItemData)target, (JObject)op["values"]);
                    return null;
                case "delete":
                    ItemData deleted = (ItemData)target;
                    ListOf(deleted.FileRef).Items.Remove(deleted);
                    System.IO.File.Delete(LocalPath(deleted.FileRef));
                    return null;
                // Only the flag is cleared and the comment is dropped, whereas SharePoint stores
                // it as the check-in comment of the file.
                case "checkin":
                    ((ItemData)target).CheckedOut = false;
                    return null;
                case "addlist":
                    WebData owner = ((Collection)target).Web;
                    string title = (string)op["title"];
                    if (owner.Lists.Any(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase)))
                        throw new ApplicationException("A list, survey, discussion board, or document library with the specified title already exists in this Web site.");
                    // The URL is the web URL plus the title as given, whatever the template;
                    // SharePoint places a generic list (template 100) under Lists/ in the web.
                    ListData list = NewList(title, owner.Url.TrimEnd('/') + "/" + title);
                    list.BaseTemplate = (int)op["template"];
                    owner.Lists.Add(list);
                    Directory.CreateDirectory(LocalPath(list.Url));
                    return null;
                case "addfield":
                    XmlDocument schema = new XmlDocument();
                    schema.LoadXml((string)op["xml"]);
                    XmlElement field = schema.DocumentElement;
                    string displayName = field.GetAttribute("DisplayName");
                    // Only spaces are encoded here, so "Due Date" gives Due_x0020_Date; SharePoint
                    // encodes the other characters that are not allowed in an internal name in the
                    // same way and cuts the name to 32 characters.
                    string name = field.HasAttribute("Name") ? field.GetAttribute("Name") : displayName.Replace(" ", "_x0020_");
                    ((Collection)target).List.Fields.Add(new FieldData { InternalName = name, Title = displayName, Type = field.GetAttribute("Type") });
                    return null;
            }
            throw new ApplicationException("Unknown operation " + op["op"] + ".");
        }

        /// <summary>
        /// A collection of a web (lists) or of a list (fields, items) or the subfolders of a
        /// folder.
        /// </summary>
        private class Collection
        {
            public string Kind;
            public WebData Web;
            public ListData List;
            public string FolderUrl;
            public string Caml;
        }

        private class FolderRef
        {
            public string Url;
        }

        private object Resolve(WebData web, JObject path)
        {
            switch ((string)path["t"])
            {
                case "web":
                    return web;
                case "rootweb":
                case "site":
                    return state.Webs.OrderBy(w => w.Url.Length).First();
                case "lists":
                    return new Collection { Kind = "lists", Web = (WebData)Resolve(web, (JObject)path["web"]) };
                case "list":
                    WebData owner = (WebData)Resolve(web, (JObject)path["web"]);
                    string title = (string)path["title"];
                    // A lookup by id searches the lists of every web, not only those of owner;
                    // SharePoint's GetById finds only lists of the web it is called on.
                    ListData list = title != null
                        ? owner.Lists.FirstOrDefault(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase))
                        : state.Webs.SelectMany(w => w.Lists).FirstOrDefault(l => l.Id == (Guid)path["id"]);
                    if (list == null)
                        throw new ApplicationException("List '" + (title ?? (string)path["id"]) + "' does not exist at site with URL '" + owner.Url + "'.");
                    return list;
                case "parentlist":
                    return ListOf(((ItemData)Resolve(web, (JObject)path["item"])).FileRef);
                case "fields":
                    return new Collection { Kind = "fields", List = (ListData)Resolve(web, (JObject)path["list"]) };
                case "items":
                    return new Collection { Kind = "items", List = (ListData)Resolve(web, (JObject)path["list"]), Caml = (string)path["caml"] };
                case "rootfolder":
                    return new FolderRef { Url = ((ListData)Resolve(web, (JObject)path["list"])).Url };
                case "folder":
                    string url = (string)path["url"];
                    if (!Directory.Exists(LocalPath(url)))
                        throw new ApplicationException("File Not Found.");
                    return new FolderRef { Url = "/" + url.Trim('/') };
                case "itemfolder":
                    string fileRef = ((ItemData)Resolve(web, (JObject)path["item"])).FileRef;
                    return new FolderRef { Url = fileRef.Substring(0, fileRef.LastIndexOf('/')) };
                case "folders":
                    return new Collection { Kind = "folders", FolderUrl = ((FolderRef)Resolve(web, (JObject)path["folder"])).Url };
                case "file":
                    ItemData file = path["id"] != null
                        ? state.Webs.SelectMany(w => w.Lists).SelectMany(l => l.Items).FirstOrDefault(i => i.UniqueId == (Guid)path["id"])
                        : System.IO.File.Exists(LocalPath((string)path["url"])) ? ItemOf((string)path["url"]) : null;
                    if (file == null)
                        throw new ApplicationException("File Not Found.");
                    return file;
                case "fileitem":
                case "itemfile":
                    return Resolve(web, (JObject)path[(string)path["t"] == "fileitem" ? "file" : "item"]);
                case "item":
                    ListData itemList = (ListData)Resolve(web, (JObject)path["list"]);
                    ItemData item = itemList.Items.FirstOrDefault(i => i.Id == (int)path["id"]);
                    if (item == null)
                        throw new ApplicationException("Item does not exist. It may have been deleted by another user.");
                    return item;
            }
            throw new ApplicationException("Unknown object " + path["t"] + ".");
        }

        private ListData ListOf(string fileRef)
        {
            return state.Webs.SelectMany(w => w.Lists).FirstOrDefault(l => fileRef.StartsWith(l.Url.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The item of a file, made when the file has none yet.
        /// </summary>
        private ItemData ItemOf(string fileRef)
        {
            fileRef = "/" + fileRef.Trim('/');
            ListData list = ListOf(fileRef);
            if (list == null)
                throw new ApplicationException("File Not Found.");
            ItemData item = list.Items.FirstOrDefault(i => string.Equals(i.FileRef, fileRef, StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                item = new ItemData { Id = list.NextId++, FileRef = fileRef };
                list.Items.Add(item);
            }
            return item;
        }

        /// <summary>
        /// Values are stored as sent, with no conversion or check against the field's type, and
        /// Modified is left unchanged; SharePoint converts each value to the column's type, rejects
        /// one that does not fit and stamps Modified and Editor.
        /// </summary>
        private void Update(ItemData item, JObject values)
        {
            ListData list = ListOf(item.FileRef);
            foreach (JProperty value in values.Properties())
            {
                if (!list.Fields.Any(f => f.InternalName == value.Name))
                    throw new ApplicationException("Column '" + value.Name + "' does not exist. It may have been deleted by another user.");
                item.Values[value.Name] = value.Value;
            }
        }

        private JObject Describe(object target)
        {
            switch (target)
            {
                case WebData web:
                    return new JObject { ["Title"] = web.Title, ["ServerRelativeUrl"] = web.Url, ["Id"] = web.Id, ["Url"] = address + web.Url.TrimEnd('/') };
                case ListData list:
                    // DefaultEditFormUrl always lies under Forms/ of the list URL; SharePoint uses
                    // that place for document libraries but puts the EditForm.aspx of a generic
                    // list directly under the list URL.
                    return new JObject
                    {
                        ["Id"] = list.Id, ["Title"] = list.Title, ["BaseTemplate"] = list.BaseTemplate, ["Hidden"] = list.Hidden,
                        ["IsApplicationList"] = list.IsApplicationList, ["DefaultEditFormUrl"] = list.Url + "/Forms/EditForm.aspx"
                    };
                case FieldData field:
                    return new JObject { ["InternalName"] = field.InternalName, ["Title"] = field.Title, ["Hidden"] = field.Hidden, ["TypeAsString"] = field.Type };
                case FolderRef folder:
                    return new JObject { ["Name"] = folder.Url.Substring(folder.Url.LastIndexOf('/') + 1), ["ServerRelativeUrl"] = folder.Url };
                case ItemData item:
                    JObject values = (JObject)item.Values.DeepClone();
                    values["ID"] = item.Id;
                    values["FileRef"] = item.FileRef;
                    values["FileLeafRef"] = item.FileRef.Substring(item.FileRef.LastIndexOf('/') + 1);
                    return new JObject
                    {
                        ["Id"] = item.Id, ["ServerRelativeUrl"] = item.FileRef, ["UniqueId"] = item.UniqueId,
                        ["CheckOutType"] = item.CheckedOut ? 0 : 2, ["FieldValues"] = values
                    };
                case Collection collection:
                    JArray items = new JArray();
                    switch (collection.Kind)
                    {
                        case "lists":
                            foreach (ListData list in collection.Web.Lists)
                                items.Add(Element(Describe(list), new JObject { ["t"] = "list", ["web"] = new JObject { ["t"] = "rootweb" }, ["id"] = list.Id }));
                            break;
                        case "fields":
                            foreach (FieldData field in collection.List.Fields)
                                items.Add(Element(Describe(field), null));
                            break;
                        case "folders":
                            foreach (string folder in Directory.GetDirectories(LocalPath(collection.FolderUrl)).OrderBy(d => d, StringComparer.Ordinal))
                            {
                                string url = collection.FolderUrl.TrimEnd('/') + "/" + Path.GetFileName(folder);
                                items.Add(Element(Describe(new FolderRef { Url = url }), new JObject { ["t"] = "folder", ["url"] = url }));
                            }
                            break;
                        case "items":
                            foreach (ItemData item in Query(collection.List, collection.Caml))
                                items.Add(Element(Describe(item), new JObject { ["t"] = "item", ["list"] = new JObject { ["t"] = "list", ["web"] = new JObject { ["t"] = "rootweb" }, ["id"] = collection.List.Id }, ["id"] = item.Id }));
                            break;
                    }
                    return new JObject { ["items"] = items };
            }
            throw new ApplicationException("Cannot load " + target + ".");
        }

        private static JObject Element(JObject data, JObject path)
        {
            data["_path"] = path;
            return data;
        }

        /// <summary>
        /// The CAML this stand-in understands: Where with Eq or IsNull on one field, OrderBy on
        /// one field, RowLimit.
        /// </summary>
        private IEnumerable<ItemData> Query(ListData list, string caml)
        {
            // Items from every folder of the list are returned; SharePoint returns only the items
            // of the root folder unless the view has Scope="Recursive".
            IEnumerable<ItemData> items = list.Items;
            if (string.IsNullOrEmpty(caml))
                return items;
            XmlDocument view = new XmlDocument();
            view.LoadXml(caml);
            // Eq and IsNull are found only directly under Where, so one nested in And or Or, or
            // any other operator, filters nothing here, while SharePoint applies it.
            XmlNode eq = view.SelectSingleNode("//Where/Eq");
            XmlNode isNull = view.SelectSingleNode("//Where/IsNull");
            if (eq != null)
            {
                string field = eq.SelectSingleNode("FieldRef/@Name").Value;
                string value = eq.SelectSingleNode("Value").InnerText;
                // The text must match exactly, so case counts and a number or date must equal its
                // JSON text; SharePoint compares by the field's type and matches text fields
                // without regard to case.
                items = items.Where(i => Text(i, field) == value);
            }
            if (isNull != null)
            {
                string field = isNull.SelectSingleNode("FieldRef/@Name").Value;
                items = items.Where(i => Text(i, field) == "");
            }
            XmlNode order = view.SelectSingleNode("//OrderBy/FieldRef/@Name");
            if (order != null)
                items = items.OrderBy(i => Text(i, order.Value), StringComparer.OrdinalIgnoreCase);
            XmlNode limit = view.SelectSingleNode("//RowLimit");
            if (limit != null)
                items = items.Take(int.Parse(limit.InnerText));
            return items.ToList();
        }

        private static string Text(ItemData item, string field)
        {
            JToken value = item.Values[field];
            return value == null || value.Type == JTokenType.Null ? "" : value.ToString();
        }
    }
}
