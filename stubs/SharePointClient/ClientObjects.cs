// REPLACEMENT of the SharePoint client object model (see ClientContext.cs). An object is named by
// a path that the stand-in server resolves when the batch runs, so objects can be used before
// they are loaded, as in the real library.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    public enum ListTemplateType
    {
        GenericList = 100,
        DocumentLibrary = 101
    }

    public enum FieldType
    {
        Invalid = 0, Integer = 1, Text = 2, Note = 3, DateTime = 4, Counter = 5, Choice = 6, Lookup = 7,
        Boolean = 8, Number = 9, Currency = 10, URL = 11, Computed = 12, Guid = 14, MultiChoice = 15,
        Calculated = 17, File = 18, User = 20
    }

    public enum AddFieldOptions
    {
        DefaultValue = 0,
        AddToDefaultContentType = 1
    }

    public enum CheckOutType
    {
        Online = 0,
        Offline = 1,
        None = 2
    }

    public enum CheckinType
    {
        MinorCheckIn = 0,
        MajorCheckIn = 1,
        OverwriteCheckIn = 2
    }

    public class CamlQuery
    {
        public string ViewXml { get; set; }
    }

    public class FieldUrlValue
    {
        public string Url { get; set; }
        public string Description { get; set; }
    }

    public class FieldLookupValue
    {
        public int LookupId { get; set; }
    }

    public class ListCreationInformation
    {
        public string Title { get; set; }
        public int TemplateType { get; set; }
    }

    public class FileInformation
    {
        internal FileInformation(Stream stream)
        {
            Stream = stream;
        }

        public Stream Stream { get; }
    }

    public abstract class ClientObject
    {
        internal readonly ClientContext Context;
        internal readonly JObject ObjectPath;
        internal JObject Data;

        internal ClientObject(ClientContext context, JObject path, JObject data = null)
        {
            Context = context;
            ObjectPath = path;
            Data = data;
        }

        private readonly Dictionary<string, ClientObject> children = new Dictionary<string, ClientObject>();

        /// <summary>
        /// The same child object on every access, so what is loaded or set on it is kept.
        /// </summary>
        internal ClientObject Child(string name, Func<ClientObject> create)
        {
            if (!children.TryGetValue(name, out ClientObject child))
                children[name] = child = create();
            return child;
        }

        internal virtual void QueueLoad()
        {
            Context.Queue(new JObject { ["op"] = "load", ["path"] = ObjectPath }, result => Fill((JObject)result));
        }

        internal virtual void Fill(JObject data)
        {
            Data = data;
        }

        internal T Get<T>(string name)
        {
            // The client library throws PropertyOrFieldNotInitializedException here, which derives
            // from InvalidOperationException; this stub throws the base type itself, so only a
            // catch of InvalidOperationException behaves alike in both.
            if (Data == null || Data[name] == null)
                throw new InvalidOperationException("The property or field '" + name + "' has not been initialized. It has not been requested or the request has not been executed.");
            return Data[name].ToObject<T>();
        }

        internal void Queue(string op, JObject args = null)
        {
            JObject operation = args ?? new JObject();
            operation["op"] = op;
            operation["path"] = ObjectPath;
            Context.Queue(operation, null);
        }
    }

    public class ClientObjectCollection<T> : ClientObject, IEnumerable<T> where T : ClientObject
    {
        private readonly Func<ClientContext, JObject, JObject, T> create;
        private List<T> items;

        internal ClientObjectCollection(ClientContext context, JObject path, Func<ClientContext, JObject, JObject, T> create) : base(context, path)
        {
            this.create = create;
        }

        internal override void Fill(JObject data)
        {
            base.Fill(data);
            items = ((JArray)data["items"]).Select(e => create(Context, e["_path"] as JObject, (JObject)e)).ToList();
        }

        private List<T> Items
        {
            get
            {
                if (items == null)
                    throw new InvalidOperationException("The collection has not been initialized. It has not been requested or the request has not been executed.");
                return items;
            }
        }

        public int Count
        {
            get { return Items.Count; }
        }

        public T this[int index]
        {
            get { return Items[index]; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A filter over a collection that LoadQuery loads; it is applied when enumerated.
    /// </summary>
    public class ClientQuery<T> : IEnumerable<T> where T : ClientObject
    {
        internal readonly ClientObjectCollection<T> Source;
        private readonly Func<T, bool> predicate;

        internal ClientQuery(ClientObjectCollection<T> source, Func<T, bool> predicate)
        {
            Source = source;
            this.predicate = predicate;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Source.Where(predicate).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Site : ClientObject
    {
        internal Site(ClientContext context, JObject path) : base(context, path)
        {
        }

        public string Url
        {
            get { return Get<string>("Url"); }
        }

        public Web RootWeb
        {
            get { return (Web)Child("Web", () => new Web(Context, ClientContext.Path("rootweb"))); }
        }
    }

    public class Web : ClientObject
    {
        internal Web(ClientContext context, JObject path) : base(context, path)
        {
        }

        public Guid Id
        {
            get { return Get<Guid>("Id"); }
        }

        public string Title
        {
            get { return Get<string>("Title"); }
        }

        public string ServerRelativeUrl
        {
            get { return Get<string>("ServerRelativeUrl"); }
        }

        public ListCollection Lists
        {
            get { return (ListCollection)Child("Lists", () => new ListCollection(Context, ClientContext.Path("lists", "web", ObjectPath), ObjectPath)); }
        }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            return new File(Context, ClientContext.Path("file", "url", serverRelativeUrl));
        }

        public File GetFileById(Guid uniqueId)
        {
            return new File(Context, ClientContext.Path("file", "id", uniqueId));
        }

        public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl)
        {
            return new Folder(Context, ClientContext.Path("folder", "url", serverRelativeUrl));
        }
    }

    public class ListCollection : ClientObjectCollection<List>
    {
        private readonly JObject webPath;

        internal ListCollection(ClientContext context, JObject path, JObject webPath) : base(context, path, (c, p, d) => new List(c, p, d))
        {
            this.webPath = webPath;
        }

        public List GetByTitle(string title)
        {
            return new List(Context, ClientContext.Path("list", "web", webPath, "title", title));
        }

        public List GetById(Guid id)
        {
            return new List(Context, ClientContext.Path("list", "web", webPath, "id", id));
        }

        public List Add(ListCreationInformation parameters)
        {
            Queue("addlist", new JObject { ["title"] = parameters.Title, ["template"] = parameters.TemplateType });
            return GetByTitle(parameters.Title);
        }

        public ClientQuery<List> Where(Func<List, bool> predicate)
        {
            return new ClientQuery<List>(this, predicate);
        }
    }

    public class List : ClientObject
    {
        internal List(ClientContext context, JObject path, JObject data = null) : base(context, path, data)
        {
        }

        public Guid Id
        {
            get { return Get<Guid>("Id"); }
        }

        public string Title
        {
            get { return Get<string>("Title"); }
        }

        public int BaseTemplate
        {
            get { return Get<int>("BaseTemplate"); }
        }

        public bool Hidden
        {
            get { return Get<bool>("Hidden"); }
        }

        public bool IsApplicationList
        {
            get { return Get<bool>("IsApplicationList"); }
        }

        public string DefaultEditFormUrl
        {
            get { return Get<string>("DefaultEditFormUrl"); }
        }

        public FieldCollection Fields
        {
            get { return (FieldCollection)Child("FieldCollection", () => new FieldCollection(Context, ClientContext.Path("fields", "list", ObjectPath))); }
        }

        public Folder RootFolder
        {
            get { return (Folder)Child("Folder", () => new Folder(Context, ClientContext.Path("rootfolder", "list", ObjectPath))); }
        }

        public ListItemCollection GetItems(CamlQuery query)
        {
            return new ListItemCollection(Context, ClientContext.Path("items", "list", ObjectPath, "caml", query.ViewXml));
        }

        public ListItem GetItemById(int id)
        {
            return new ListItem(Context, ClientContext.Path("item", "list", ObjectPath, "id", id));
        }
    }

    public class Field : ClientObject
    {
        internal Field(ClientContext context, JObject path, JObject data) : base(context, path, data)
        {
        }

        public string InternalName
        {
            get { return Get<string>("InternalName"); }
        }

        public string Title
        {
            get { return Get<string>("Title"); }
        }

        public bool Hidden
        {
            get { return Get<bool>("Hidden"); }
        }

        public FieldType FieldTypeKind
        {
            get { return Enum.TryParse(Get<string>("TypeAsString"), out FieldType type) ? type : FieldType.Invalid; }
        }
    }

    public class FieldCollection : ClientObjectCollection<Field>
    {
        internal FieldCollection(ClientContext context, JObject path) : base(context, path, (c, p, d) => new Field(c, p, d))
        {
        }

        /// <summary>
        /// The XML is queued and null is returned, and addToDefaultView and options are ignored;
        /// the client library returns the new Field and honours both arguments.
        /// </summary>
        public Field AddFieldAsXml(string schemaXml, bool addToDefaultView, AddFieldOptions options)
        {
            Queue("addfield", new JObject { ["xml"] = schemaXml });
            return null;
        }
    }

    public class Folder : ClientObject
    {
        internal Folder(ClientContext context, JObject path, JObject data = null) : base(context, path, data)
        {
        }

        public string Name
        {
            get { return Get<string>("Name"); }
        }

        public string ServerRelativeUrl
        {
            get { return Get<string>("ServerRelativeUrl"); }
        }

        public FolderCollection Folders
        {
            get { return (FolderCollection)Child("FolderCollection", () => new FolderCollection(Context, ClientContext.Path("folders", "folder", ObjectPath))); }
        }
    }

    public class FolderCollection : ClientObjectCollection<Folder>
    {
        internal FolderCollection(ClientContext context, JObject path) : base(context, path, (c, p, d) => new Folder(c, p, d))
        {
        }
    }

    public class File : ClientObject
    {
        internal File(ClientContext context, JObject path) : base(context, path)
        {
        }

        public string ServerRelativeUrl
        {
            get { return Get<string>("ServerRelativeUrl"); }
        }

        public CheckOutType CheckOutType
        {
            get { return (CheckOutType)Get<int>("CheckOutType"); }
        }

        public ListItem ListItemAllFields
        {
            get { return (ListItem)Child("ListItem", () => new ListItem(Context, ClientContext.Path("fileitem", "file", ObjectPath))); }
        }

        /// <summary>
        /// checkInType is not sent, so minor, major and overwrite check-ins all act the same here;
        /// the client library passes the type on to the server.
        /// </summary>
        public void CheckIn(string comment, CheckinType checkInType)
        {
            Queue("checkin", new JObject { ["comment"] = comment });
        }

        public ClientResult<Stream> OpenBinaryStream()
        {
            ClientResult<Stream> result = new ClientResult<Stream>();
            Context.Queue(new JObject { ["op"] = "content", ["path"] = ObjectPath }, content => result.Value = new MemoryStream(Convert.FromBase64String((string)content)));
            return result;
        }

        public static FileInformation OpenBinaryDirect(ClientContext context, string serverRelativeUrl)
        {
            var request = context.CreateRequest(context.Absolute(serverRelativeUrl), "GET");
            using (var response = request.GetResponse())
            {
                MemoryStream copy = new MemoryStream();
                response.GetResponseStream().CopyTo(copy);
                copy.Position = 0;
                return new FileInformation(copy);
            }
        }

        public static void SaveBinaryDirect(ClientContext context, string serverRelativeUrl, Stream stream, bool overwriteIfExists)
        {
            var request = context.CreateRequest(context.Absolute(serverRelativeUrl), "PUT");
            request.Headers.Add("Overwrite", overwriteIfExists ? "T" : "F");
            using (Stream body = request.GetRequestStream())
                stream.CopyTo(body);
            request.GetResponse().Close();
        }
    }

    public class ListItem : ClientObject
    {
        private readonly JObject changes = new JObject();

        internal ListItem(ClientContext context, JObject path, JObject data = null) : base(context, path, data)
        {
        }

        public int Id
        {
            get { return Get<int>("Id"); }
        }

        public object this[string fieldName]
        {
            get
            {
                JToken value = Get<JObject>("FieldValues")[fieldName];
                // A value other than plain text, number or boolean comes back as a raw JToken, and
                // integers come back as long: a URL field set from a FieldUrlValue reads back as a
                // JObject with Url and Description. The client library gives a FieldUrlValue, a
                // FieldLookupValue or an int for such fields.
                return value == null || value.Type == JTokenType.Null ? null : value is JValue plain ? plain.Value : value;
            }
            set
            {
                changes[fieldName] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            }
        }

        public List ParentList
        {
            get { return (List)Child("List", () => new List(Context, ClientContext.Path("parentlist", "item", ObjectPath))); }
        }

        public Folder Folder
        {
            get { return (Folder)Child("Folder", () => new Folder(Context, ClientContext.Path("itemfolder", "item", ObjectPath))); }
        }

        public File File
        {
            get { return (File)Child("File", () => new File(Context, ClientContext.Path("itemfile", "item", ObjectPath))); }
        }

        public void Update()
        {
            Queue("update", new JObject { ["values"] = changes.DeepClone() });
        }

        public void SystemUpdate()
        {
            Update();
        }

        public void DeleteObject()
        {
            Queue("delete");
        }
    }

    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
        internal ListItemCollection(ClientContext context, JObject path) : base(context, path, (c, p, d) => new ListItem(c, p, d))
        {
        }
    }
}
