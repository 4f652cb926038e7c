// Stand-in of the host application server: the in-memory store that one host holds, and its registration.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Tdms
{
  public class TdmsServer
  {
    private readonly IHttpContextAccessor accessor;
    private int lastId;
    internal string ApplicationName;
    internal string WindowsAccount;
    internal string WorkFolder = Path.Combine(Path.GetTempPath(), "tdms-work");
    internal readonly List<TDMSObjectDef> ObjectDefs = new List<TDMSObjectDef>();
    internal readonly List<TDMSObject> Objects = new List<TDMSObject>();
    internal readonly List<TDMSUser> Users = new List<TDMSUser>();
    internal readonly List<TDMSGroup> Groups = new List<TDMSGroup>();
    internal readonly List<TDMSClassifier> Classifiers = new List<TDMSClassifier>();
    internal readonly List<TDMSAttributeDef> UserAttributeDefs = new List<TDMSAttributeDef>();
    internal readonly Dictionary<string, Func<TDMSQuery>> Queries = new Dictionary<string, Func<TDMSQuery>>();
    internal readonly List<TDMSScript> Scripts = new List<TDMSScript>();
    internal readonly List<TDMSJournalRecord> Journal = new List<TDMSJournalRecord>();
    internal readonly Dictionary<string, (string User, DateTime Expires)> Tokens = new Dictionary<string, (string, DateTime)>();
    // Messages that Send delivered, one for each recipient
    public readonly List<TDMSDelivery> Mail = new List<TDMSDelivery>();

    public TdmsServer(IHttpContextAccessor accessor)
    {
      this.accessor = accessor;
      SampleConfiguration.Fill(this);
    }

    internal string NextId() => (++lastId).ToString();

    internal static string NewGuid() => "{" + Guid.NewGuid().ToString().ToUpper() + "}";

    // The user that the request's token names; the system administrator for a request without one
    internal TDMSUser CurrentUser => Users.FirstOrDefault(u => u.SysName == accessor.HttpContext?.User.Identity?.Name) ?? Users[0];

    internal string ClientReferer => $"{accessor.HttpContext.Request.Scheme}://{accessor.HttpContext.Request.Host}/";

    internal TDMSObject Find(string guid) => Objects.FirstOrDefault(o => string.Equals(o.GUID, guid, StringComparison.OrdinalIgnoreCase));

    internal TDMSUser NewUser(string sysName)
    {
      var user = new TDMSUser(this, sysName);
      Users.Add(user);
      return user;
    }

    internal void Record(TDMSEventType type, string description, TDMSObject o) =>
      Journal.Add(new TDMSJournalRecord(DateTime.UtcNow, type, description, o?.ObjectGuid ?? "", o?.GUID ?? "", o?.ObjectDefName ?? ""));
  }

  internal record TDMSJournalRecord(DateTime Time, TDMSEventType Type, string Description, string ObjectGuid, string GUID, string ObjectDefName);

  public record TDMSDelivery(TDMSUser From, TDMSUser To, string Subject, string Body, bool System, List<TDMSObject> Attachments);

  internal class TDMSScript
  {
    public string SysName;
    public string Text;
    public Dictionary<string, Func<TDMSApplication, object[], object>> Functions;
  }

  public static class TdmsServerExtensions
  {
    // One store for the host; a session over it for each request
    public static IServiceCollection AddTdmsServer(this IServiceCollection services)
    {
      services.AddHttpContextAccessor();
      services.AddSingleton<TdmsServer>();
      services.AddScoped(sp => new TDMSApplication(sp.GetRequiredService<TdmsServer>()));
      return services;
    }
  }
}
