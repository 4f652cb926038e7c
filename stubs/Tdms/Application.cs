// Stand-in of the host server's session (TDMSApplication) and what hangs on it: context, commands, messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Tdms.Api;
using Tdms.Data;

namespace Tdms
{
  public enum TDMSCollectionType { tdmUsersCollection }

  public class TDMSApplication
  {
    internal readonly TdmsServer Server;

    public TDMSApplication(TdmsServer server)
    {
      Server = server;
      Context = new TDMSContext(this);
    }

    public string ApplicationName => Server.ApplicationName;
    public string ServerName => Environment.MachineName;
    public string DatabaseType => "InMemory";
    public TDMSUser CurrentUser => Server.CurrentUser;
    public string WorkFolder => Server.WorkFolder;
    public TDMSContext Context { get; }
    public TDMSUsers Users => new TDMSUsers(Server, Server.Users);
    public TDMSGroups Groups => new TDMSGroups(Server.Groups);
    public TDMSClassifiers Classifiers => new TDMSClassifiers(Server.Classifiers);
    public TDMSObjectDefs ObjectDefs => new TDMSObjectDefs(Server.ObjectDefs);
    public TDMSQueries Queries => new TDMSQueries(Server);

    public string GetVersion(object versionType) => typeof(TDMSApplication).Assembly.GetName().Version.ToString();

    public TDMSObject GetObjectByGUID(string guid) => Server.Find(guid);

    public TDMSObject GetObjectByHandle(string handle) => Server.Objects.FirstOrDefault(o => o.Handle == handle);

    public object ExecuteScript(string script, string function, params object[] args) =>
      Server.Scripts.First(s => s.SysName == script).Functions[function](this, args);

    // Queries over the active versions of all objects
    public TDMSQuery CreateQuery() => TDMSQuery.Of(q => Server.Objects.Where(o => o.ActiveVersion));

    public TDMSMessage CreateMessage() => new TDMSMessage(this);

    public object CreateCollection(TDMSCollectionType type) => new TDMSUsers(Server, new List<TDMSUser>());

    // Changes apply to the store at once: these have nothing more to do
    public void SaveChanges() { }
    public void SaveContextObjects() { }
    public void SysAdminModeOn() { }
  }

  public class TDMSQueries
  {
    private readonly TdmsServer server;

    internal TDMSQueries(TdmsServer server)
    {
      this.server = server;
    }

    // A new query of that name from the configuration; null when it has none
    public TDMSQuery this[string name] => server.Queries.TryGetValue(name, out var query) ? query() : null;
  }

  public class TDMSContext
  {
    internal TDMSContext(TDMSApplication application)
    {
      Data = new DataContext(application.Server);
      CommandManager = new TDMSCommandManager(application);
      UI = new TDMSUI(application.Server);
    }

    public DataContext Data { get; }
    public TDMSCommandManager CommandManager { get; }
    public TDMSUI UI { get; }
  }

  public class TDMSUI
  {
    private readonly TdmsServer server;

    internal TDMSUI(TdmsServer server)
    {
      this.server = server;
    }

    // The base address the request came to
    public string ClientReferer => server.ClientReferer;
  }

  public class TDMSCommandManager
  {
    private readonly TDMSApplication application;

    internal TDMSCommandManager(TDMSApplication application)
    {
      this.application = application;
    }

    // Runs the command class marked [TdmsApiAttribute(name, ...)] in a loaded extension
    public object Run(string name)
    {
      Type command = AppDomain.CurrentDomain.GetAssemblies()
        .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == typeof(TdmsApiAttribute).Assembly.GetName().Name))
        .SelectMany(a => a.GetTypes())
        .First(t => t.GetCustomAttribute<TdmsApiAttribute>()?.Name == name);
      object instance = Activator.CreateInstance(command, application, null);
      return command.GetMethod("Execute").Invoke(instance, null);
    }
  }

  public class TDMSMessage
  {
    private readonly TDMSApplication application;
    private readonly List<TDMSUser> to = new List<TDMSUser>();

    internal TDMSMessage(TDMSApplication application)
    {
      this.application = application;
    }

    public string Subject { get; set; }
    public string Body { get; set; }
    public bool System { get; set; }
    public TDMSObjects Attachments { get; } = new TDMSObjects(new List<TDMSObject>());

    public void ToAdd(TDMSUsers users) => to.AddRange(users);

    // Delivers the message to each recipient once
    public void Send() => to.Distinct().ToList().ForEach(user =>
      application.Server.Mail.Add(new TDMSDelivery(application.CurrentUser, user, Subject, Body, System, Attachments.ToList())));
  }
}
