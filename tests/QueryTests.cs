/*
 * Checks the search and query modes (Findobjects, Getquerysheet, Getqueryobjects) and object
 * locking against the shared Host. Tests mark their objects with a fresh GUID tag or a fresh
 * status, so matches from other tests in the class stay out. They then compare exact GUID lists.
 * TFlag switches answers between a TContent list of GUIDs and a TObjects list of full objects.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace TDMSAPI.Tests
{
  public class QueryTests : IClassFixture<Host>
  {
    private readonly Host host;

    public QueryTests(Host host)
    {
      this.host = host;
    }

    /// <summary>
    /// Collects the GUID of each entry in the named list, TContent or TObjects, keeping their
    /// order.
    /// </summary>
    private static string[] Guids(JsonElement answer, string list) => answer.GetProperty(list).EnumerateArray().Select(o => o.GetProperty("GUID").GetString()).ToArray();

    [Fact]
    public async Task Findobjects_by_type_attribute_and_property()
    {
      string tag = Guid.NewGuid().ToString("N");
      string match = await host.Create(Host.Root, "Отчёт " + tag, "O_DOCUMENT", new { SysName = "A_NAME", Value = "Вал " + tag });
      await host.Create(Host.Root, "Папка " + tag, "O_FOLDER");
      // Conditions are combined. The folder also matches the Description pattern, since *tag
      // matches the description ending in the tag, but the ObjectDef condition leaves only the
      // document. SysName is cast to string for the type condition so both array items share one
      // anonymous type.
      var byTypeAndProperty = new[] { new { Type = "ObjectDef", Value = "O_DOCUMENT", SysName = (string)null }, new { Type = "Property", Value = "*" + tag, SysName = "Description" } };
      Assert.Equal(new[] { match }, Guids(await host.Json(new { Mode = "Findobjects", TConditions = byTypeAndProperty }), "TContent"));
      var byAttribute = new[] { new { Type = "Attribute", Value = "Вал " + tag, SysName = "A_NAME" } };
      // With TFlag true, matches come as full objects under TObjects instead of GUIDs under
      // TContent.
      var full = await host.Json(new { Mode = "Findobjects", TFlag = true, TConditions = byAttribute });
      Assert.Equal(new[] { match }, Guids(full, "TObjects"));
      Assert.Equal("Отчёт " + tag, full.GetProperty("TObjects")[0].GetProperty("Description").GetString());

      // No match gives the bare body 0, not an empty list.
      Assert.Equal((HttpStatusCode.OK, "0"), await host.Api(new { Mode = "Findobjects", TConditions = new[] { new { Type = "ObjectDef", Value = "O_NONE" } } }));
      // A Property condition on a property objects don't have gives 400.
      Assert.Equal(HttpStatusCode.BadRequest, (await host.Api(new { Mode = "Findobjects", TConditions = new[] { new { Type = "Property", Value = "x", SysName = "Nothing" } } })).Status);
    }

    /// <summary>
    /// Builds a Q_DOCUMENTS_BY_STATUS request whose one STATUS parameter picks the status; full
    /// sets TFlag.
    /// </summary>
    private static object StatusQuery(string mode, string status, bool full = false) =>
      new { Mode = mode, TFlag = full, Submode = "Q_DOCUMENTS_BY_STATUS", Parameters = new[] { new { Name = "STATUS", Value = status } } };

    [Fact]
    public async Task Getquerysheet_gives_the_rows_of_a_query()
    {
      string guid = await host.Create(Host.Root, "Утверждённый");
      // The status change goes through Editobject, whose answer isn't checked here.
      await host.Api(new { Mode = "Editobject", TObject = new { GUID = guid, StatusName = "S_APPROVED" } });
      var rows = await host.Json(StatusQuery("Getquerysheet", "S_APPROVED"));
      // Single requires this to be the only S_APPROVED document in the host. Its row's cells are
      // joined in column order.
      Assert.Equal($"Утверждённый {guid} S_APPROVED", string.Join(" ", rows.EnumerateArray().Single().EnumerateObject().Select(c => c.Value.GetString())));
      // Rows are objects whose property names are the column names, in this order.
      Assert.Equal(new[] { "Description", "GUID", "StatusName" }, rows[0].EnumerateObject().Select(c => c.Name));
      // The event query takes from as an ISO 8601 UTC time and before as dd.MM.yyyy HH:mm:ss. The
      // pattern descr with a trailing * matches descriptions starting with the given text, which
      // covers the creation event of the object above.
      var events = await host.Json(new { Mode = "Getquerysheet", Submode = "Q_API_APIEvents", Parameters = new[] {
        new { Name = "from", Value = "2020-01-01T00:00:00Z" }, new { Name = "before", Value = "01.01.2100 00:00:00" }, new { Name = "descr", Value = "Создан*" } } });
      Assert.Contains(events.EnumerateArray(), e => e.GetProperty("GUID").GetString() == guid);

      // An unknown query, a missing Parameters and a missing Submode each give 404 with their own
      // exact text.
      Assert.Equal((HttpStatusCode.NotFound, "В системе не найдена выборка с идентификатором Q_NONE"),
        await host.Api(new { Mode = "Getquerysheet", Submode = "Q_NONE", Parameters = new object[0] }));
      Assert.Equal((HttpStatusCode.NotFound, "В запросе не найден параметр 'Parameters'"), await host.Api(new { Mode = "Getquerysheet", Submode = "Q_DOCUMENTS_BY_STATUS" }));
      Assert.Equal((HttpStatusCode.NotFound, "В запросе не найден параметр 'Submode'"), await host.Api(new { Mode = "Getquerysheet", Parameters = new object[0] }));
    }

    [Fact]
    public async Task Getqueryobjects_gives_the_objects_of_a_query()
    {
      // No object has this status yet, so the first query must come back empty.
      string status = "S_" + Guid.NewGuid().ToString("N");
      // Unlike Findobjects, an empty result here is the literal [].
      Assert.Equal((HttpStatusCode.OK, "[]"), await host.Api(StatusQuery("Getqueryobjects", status)));
      string guid = await host.Create(Host.Root, "С особым статусом");
      await host.Api(new { Mode = "Editobject", TObject = new { GUID = guid, StatusName = status } });
      Assert.Equal(new[] { guid }, Guids(await host.Json(StatusQuery("Getqueryobjects", status)), "TContent"));
      // The same query with TFlag true lists the object under TObjects.
      Assert.Equal(new[] { guid }, Guids(await host.Json(StatusQuery("Getqueryobjects", status, true)), "TObjects"));
    }

    [Fact]
    public async Task Lockobject_and_Unlockobject_show_in_the_lock_status()
    {
      string guid = await host.Create(Host.Root, "Блокируемый");
      // Two lock types are taken at once.
      Assert.Equal((HttpStatusCode.OK, "OK"), await host.Api(new { Mode = "Lockobject", TObject = new { GUID = guid }, Locktypes = new[] { "1", "2" } }));
      var locked = await host.Json(new { Mode = "Getobjectlockstatus", TObject = new { GUID = guid } });
      Assert.True(locked.GetProperty("locked").GetBoolean());
      Assert.Equal("USER_TEST", locked.GetProperty("lockUser").GetString());
      // lockTime is parsed as local time and must lie within a minute of now.
      Assert.True(DateTime.Now - DateTime.Parse(locked.GetProperty("lockTime").GetString()) < TimeSpan.FromMinutes(1));

      // Releasing only type 1 leaves type 2 held, so the object still reports locked.
      await host.Api(new { Mode = "Unlockobject", TObject = new { GUID = guid }, Locktypes = new[] { "1" } });
      Assert.True((await host.Json(new { Mode = "Getobjectlockstatus", TObject = new { GUID = guid } })).GetProperty("locked").GetBoolean());
      await host.Api(new { Mode = "Unlockobject", TObject = new { GUID = guid }, Locktypes = new[] { "2" } });
      var unlocked = await host.Json(new { Mode = "Getobjectlockstatus", TObject = new { GUID = guid } });
      // Once both types are released, lockUser and lockTime are empty or null.
      // JsonElement.ToString gives an empty string for either, hence the two trailing spaces.
      Assert.Equal("False  ", string.Join(" ", unlocked.GetProperty("locked"), unlocked.GetProperty("lockUser"), unlocked.GetProperty("lockTime")));
      // Lockobject without Locktypes gives 404.
      Assert.Equal(HttpStatusCode.NotFound, (await host.Api(new { Mode = "Lockobject", TObject = new { GUID = guid } })).Status);
    }
  }
}
