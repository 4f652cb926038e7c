// Stand-in of the host server's object model: object types, objects with attributes, files, content and versions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Tdms
{
  public enum TDMSDataType
  {
    tdmString, tdmInteger, tdmDouble, tdmBoolean, tdmDateTime, tdmMemo, tdmClassifier, tdmStorageType,
    tdmObjectTypeTable, tdmUserTypeTable, tdmObjectTypeTableMultiple
  }

  public enum TDMSEventType { tdmEventObjectCreate, tdmEventObjectErase, tdmEventScript }

  // Text properties that read "" when empty, never null, as the host server gives them
  public abstract class TDMSTextProperties
  {
    private readonly Dictionary<string, string> text = new Dictionary<string, string>();

    protected string Get([CallerMemberName] string name = null) => text.GetValueOrDefault(name, "");

    protected void Set(string value, [CallerMemberName] string name = null) => text[name] = value ?? "";
  }

  public class TDMSObjectDef
  {
    public string SysName { get; init; }
    public string Description { get; init; }
    public TDMSFileDefs FileDefs { get; init; }
    public TDMSStatuses Statuses { get; init; }
    internal TDMSAttributeDef[] AttributeDefs { get; init; }
  }

  public class TDMSFileDef
  {
    public string SysName { get; init; }
    public string Description { get; init; }
    public string Extensions { get; init; }
  }

  public class TDMSStatus
  {
    public string SysName { get; init; }
    public string Description { get; init; }
  }

  internal record TDMSAttributeDef(string SysName, TDMSDataType Type, params TDMSAttributeDef[] Columns);

  public class TDMSObject : TDMSTextProperties
  {
    internal readonly TdmsServer Server;
    internal readonly List<TDMSObject> ContentList = new List<TDMSObject>();
    internal readonly List<TDMSRole> RoleList = new List<TDMSRole>();
    internal readonly Dictionary<int, (TDMSUser User, DateTime Time)> Locks = new Dictionary<int, (TDMSUser, DateTime)>();
    private TDMSObject parent;

    internal TDMSObject(TdmsServer server, TDMSObjectDef def, string guid = null, string objectGuid = null)
    {
      Server = server;
      ObjectDef = def;
      GUID = guid ?? TdmsServer.NewGuid();
      ObjectGuid = objectGuid ?? GUID;
      Handle = server.NextId();
      VersionName = "1";
      VersionCreateTime = DateTime.Now;
      Attributes = new TDMSAttributes(def.AttributeDefs.Select(d => new TDMSAttribute(server, d)).ToList());
      Files = new TDMSFiles(this);
      server.Objects.Add(this);
    }

    public string GUID { get; }
    public string ObjectGuid { get; }
    public string Handle { get; }
    public TDMSObjectDef ObjectDef { get; }
    public string ObjectDefName => ObjectDef.SysName;
    public string Description { get => Get(); set => Set(value); }
    public string StatusName { get => Get(); set => Set(value); }
    public string VersionName { get => Get(); set => Set(value); }
    public string VersionDescription { get => Get(); set => Set(value); }
    public DateTime? VersionCreateTime { get; private set; }
    public bool ActiveVersion { get; private set; } = true;
    public TDMSAttributes Attributes { get; }
    public TDMSFiles Files { get; }

    // Setting a parent puts the object into its content; the old parent keeps it until it is removed there
    public TDMSObject Parent
    {
      get => parent;
      set
      {
        parent = value;
        if (!value.ContentList.Contains(this)) value.ContentList.Add(this);
      }
    }

    public TDMSObjects Content => new TDMSObjects(ContentList, this);
    public TDMSObjects Objects => new TDMSObjects(ContentList.Where(o => o.Parent == this).ToList(), this);
    public TDMSObjects ContentAll => new TDMSObjects(Descendants(new HashSet<TDMSObject> { this }).ToList());
    public TDMSObjects Uplinks => new TDMSObjects(Server.Objects.Where(o => o.ContentList.Contains(this)).ToList());
    public TDMSObjects ReferencedBy => new TDMSObjects(Server.Objects.Where(o => o.Attributes.Any(a => a.RefersTo(this))).ToList());
    public TDMSLinks Links => new TDMSLinks(ContentList.Select(o => new TDMSLink(o.Parent == this, o)).ToList());
    public TDMSVersions Versions => new TDMSVersions(Server.Objects.Where(o => o.ObjectGuid == ObjectGuid).ToList());
    public TDMSRoles Roles => new TDMSRoles(RoleList);

    public TDMSRoles RolesForUser(TDMSUser user) =>
      new TDMSRoles(RoleList.Where(r => r.User == user || (r.Group != null && user.Groups.Has(r.Group))).ToList());

    private IEnumerable<TDMSObject> Descendants(HashSet<TDMSObject> seen) =>
      ContentList.Where(seen.Add).ToList().SelectMany(o => o.Descendants(seen).Prepend(o));

    internal TDMSObject CreateChild(string objectDefName)
    {
      var def = Server.ObjectDefs.FirstOrDefault(d => d.SysName == objectDefName)
        ?? throw new ArgumentException("В системе не найден тип объекта " + objectDefName);
      var child = new TDMSObject(Server, def) { Parent = this };
      Server.Record(TDMSEventType.tdmEventObjectCreate, "Создан объект", child);
      return child;
    }

    // The copy of this object (attributes and files) becomes the active version
    public void CreateVersion(string name, string description)
    {
      var version = new TDMSObject(Server, ObjectDef, null, ObjectGuid)
      {
        parent = parent, Description = Description, StatusName = StatusName, VersionName = name, VersionDescription = description
      };
      foreach (TDMSAttribute attribute in Attributes) version.Attributes[attribute.AttributeDefName].CopyFrom(attribute);
      foreach (TDMSFile file in Files) version.Files.Add(file.FileDefName, file.FileName, (byte[])file.Data, file.WorkFileName);
      foreach (TDMSObject holder in Server.Objects.Where(o => o.ContentList.Contains(this))) holder.ContentList[holder.ContentList.IndexOf(this)] = version;
      foreach (TDMSObject other in Versions) other.ActiveVersion = other == version;
    }

    // Erases the object with all its versions
    public void Erase()
    {
      foreach (TDMSObject version in Versions)
      {
        Server.Objects.Remove(version);
        Server.Objects.ForEach(o => o.ContentList.Remove(version));
      }
      Server.Record(TDMSEventType.tdmEventObjectErase, "Удален объект", this);
    }

    public void Lock(int lockType) => Locks[lockType] = (Server.CurrentUser, DateTime.Now);

    public void Unlock(int lockType) => Locks.Remove(lockType);

    public void Update() { }
  }

  public class TDMSAttribute
  {
    private readonly TdmsServer server;
    private readonly TDMSAttributeDef def;
    private object value;

    internal TDMSAttribute(TdmsServer server, TDMSAttributeDef def)
    {
      this.server = server;
      this.def = def;
      if (def.Type == TDMSDataType.tdmObjectTypeTableMultiple) Rows = new TDMSTableAttribute(server, def.Columns);
    }

    public string AttributeDefName => def.SysName;
    public TDMSDataType Type => def.Type;
    public TDMSObject Object => value as TDMSObject;
    public TDMSUser User => value as TDMSUser;
    public TDMSClassifier Classifier => value as TDMSClassifier;
    public TDMSTableAttribute Rows { get; }

    // Null when empty; set from a JSON value, a string or an object, converted to the attribute's data type ("" clears it)
    public object Value
    {
      get => value;
      set
      {
        object given = value is JsonElement json ? (json.ValueKind == JsonValueKind.String ? json.GetString() : json.ValueKind == JsonValueKind.Null ? null : json.ToString()) : value;
        this.value = given is not string text ? given : text == "" ? null : Type switch
        {
          TDMSDataType.tdmInteger => int.Parse(text, CultureInfo.InvariantCulture),
          TDMSDataType.tdmDouble => double.Parse(text, CultureInfo.InvariantCulture),
          TDMSDataType.tdmBoolean => bool.Parse(text),
          TDMSDataType.tdmDateTime => DateTime.Parse(text),
          TDMSDataType.tdmObjectTypeTable => server.Find(text),
          TDMSDataType.tdmUserTypeTable => server.Users.FirstOrDefault(u => u.SysName == text),
          TDMSDataType.tdmClassifier or TDMSDataType.tdmStorageType => server.Classifiers.FirstOrDefault(c => c.SysName == text),
          _ => text
        };
      }
    }

    // The value as a query compares it: a link by its GUID or SysName
    internal string Text => value switch
    {
      TDMSObject o => o.GUID,
      TDMSUser u => u.SysName,
      TDMSClassifier c => c.SysName,
      _ => value?.ToString() ?? ""
    };

    internal bool RefersTo(TDMSObject o) => value == o || (Rows?.Any(r => r.Attributes.Any(a => a.RefersTo(o))) ?? false);

    internal void CopyFrom(TDMSAttribute other)
    {
      value = other.value;
      foreach (TDMSTableAttributeRow row in other.Rows ?? Enumerable.Empty<TDMSTableAttributeRow>())
      {
        var copy = Rows.Create();
        foreach (TDMSAttribute cell in row.Attributes) copy.Attributes[cell.AttributeDefName].CopyFrom(cell);
      }
    }
  }

  public class TDMSTableAttribute : TDMSCollection<TDMSTableAttributeRow>
  {
    private readonly TdmsServer server;
    private readonly TDMSAttributeDef[] columns;

    internal TDMSTableAttribute(TdmsServer server, TDMSAttributeDef[] columns) : base(new List<TDMSTableAttributeRow>())
    {
      this.server = server;
      this.columns = columns;
    }

    public TDMSTableAttributeRow Create()
    {
      var row = new TDMSTableAttributeRow { Attributes = new TDMSAttributes(columns.Select(c => new TDMSAttribute(server, c)).ToList()) };
      Items.Add(row);
      return row;
    }

    public void RemoveAll() => Items.Clear();
  }

  public class TDMSTableAttributeRow
  {
    public TDMSAttributes Attributes { get; init; }
  }

  public class TDMSFiles : TDMSCollection<TDMSFile>
  {
    private readonly TDMSObject owner;

    internal TDMSFiles(TDMSObject owner) : base(new List<TDMSFile>(), f => f.FileName)
    {
      this.owner = owner;
    }

    public TDMSFile Main => Items.FirstOrDefault();

    // Reads the file at path; its name is the part after the last / or \
    public TDMSFile Create(string fileDefSysName, string path) =>
      Add(fileDefSysName, path.Split('/', '\\').Last(), File.ReadAllBytes(path), path);

    public IEnumerable<TDMSFile> FilesByDef(string fileDefSysName) => Items.Where(f => f.FileDefName == fileDefSysName).ToList();

    internal TDMSFile Add(string fileDefSysName, string fileName, byte[] data, string workFileName)
    {
      DateTime now = DateTime.Now;
      var file = new TDMSFile
      {
        Owner = this, FileDefName = fileDefSysName, FileName = fileName, Data = data, WorkFileName = workFileName,
        Handle = owner.Server.NextId(), UploadUser = owner.Server.CurrentUser, CreateTime = now, ModifyTime = now, UploadTime = now
      };
      Items.Add(file);
      return file;
    }
  }

  public class TDMSFile
  {
    internal TDMSFiles Owner;
    public string FileName { get; init; }
    public string FileDefName { get; init; }
    public string WorkFileName { get; init; }
    public string Handle { get; init; }
    public object Data { get; init; }
    public DateTime CreateTime { get; init; }
    public DateTime ModifyTime { get; init; }
    public DateTime UploadTime { get; init; }
    public TDMSUser UploadUser { get; init; }

    public void Erase() => Owner.Remove(this);
  }
}
