// Stand-in of the host server's collections: each enumerates a copy, so the caller may change it while it loops.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Tdms
{
  public class TDMSCollection<T> : IEnumerable<T>
  {
    protected readonly List<T> Items;
    private readonly Func<T, string> key;

    internal TDMSCollection(List<T> items, Func<T, string> key = null)
    {
      Items = items;
      this.key = key;
    }

    public int Count => Items.Count;
    public T this[int index] => Items[index];
    // The item of that name; null when there is none
    public T this[string name] => Items.FirstOrDefault(i => key(i) == name);
    public bool Has(string name) => this[name] != null;
    public bool Has(T item) => Items.Contains(item);
    public void Add(T item) => Items.Add(item);
    public virtual void Remove(T item) => Items.Remove(item);
    public IEnumerator<T> GetEnumerator() => Items.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  // Children and content of an object (owner set), or a plain list of objects
  public class TDMSObjects : TDMSCollection<TDMSObject>
  {
    private readonly TDMSObject owner;

    internal TDMSObjects(List<TDMSObject> items, TDMSObject owner = null) : base(items, o => o.GUID)
    {
      this.owner = owner;
    }

    public TDMSObject Create(string objectDefName) => owner.CreateChild(objectDefName);

    public override void Remove(TDMSObject item)
    {
      Items.Remove(item);
      owner?.ContentList.Remove(item);
    }
  }

  public class TDMSVersions : TDMSCollection<TDMSObject>
  {
    internal TDMSVersions(List<TDMSObject> items) : base(items) { }

    public TDMSObject Active => Items.FirstOrDefault(o => o.ActiveVersion);
  }

  public record TDMSLink(bool Primary, TDMSObject Object);

  public class TDMSLinks : TDMSCollection<TDMSLink>
  {
    internal TDMSLinks(List<TDMSLink> items) : base(items) { }
  }

  public class TDMSObjectDefs : TDMSCollection<TDMSObjectDef>
  {
    internal TDMSObjectDefs(List<TDMSObjectDef> items) : base(items, d => d.SysName) { }
  }

  public class TDMSFileDefs : TDMSCollection<TDMSFileDef>
  {
    internal TDMSFileDefs(List<TDMSFileDef> items) : base(items, d => d.SysName) { }
  }

  public class TDMSStatuses : TDMSCollection<TDMSStatus>
  {
    internal TDMSStatuses(List<TDMSStatus> items) : base(items, s => s.SysName) { }
  }

  public class TDMSAttributes : TDMSCollection<TDMSAttribute>
  {
    internal TDMSAttributes(List<TDMSAttribute> items) : base(items, a => a.AttributeDefName) { }
  }

  public class TDMSGroups : TDMSCollection<TDMSGroup>
  {
    internal TDMSGroups(List<TDMSGroup> items) : base(items, g => g.SysName) { }
  }

  public class TDMSRoles : TDMSCollection<TDMSRole>
  {
    internal TDMSRoles(List<TDMSRole> items) : base(items) { }
  }

  public class TDMSClassifiers : TDMSCollection<TDMSClassifier>
  {
    internal TDMSClassifiers(List<TDMSClassifier> items) : base(items, c => c.SysName) { }

    public TDMSClassifier FindBySysId(string sysId) => this[sysId];
  }

  public class TDMSUsers : TDMSCollection<TDMSUser>
  {
    private readonly TdmsServer server;

    internal TDMSUsers(TdmsServer server, List<TDMSUser> items) : base(items, u => u.SysName)
    {
      this.server = server;
    }

    public TDMSUser Create() => server.NewUser("USER_" + server.NextId());

    public TDMSUser GetUserByLogin(string login) => Items.FirstOrDefault(u => string.Equals(u.Login, login, StringComparison.OrdinalIgnoreCase));
  }
}
