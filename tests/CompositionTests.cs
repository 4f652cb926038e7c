/*
 * Tests the API's content, link, move, delete and version modes against one Host that xUnit shares
 * among all tests of the class, so data piles up between tests and each test asserts on objects it
 * has just created under Host.Root. A test builds objects with host.Create, sends a mode through
 * host.Api or host.Json, and reads the effect back through another mode, mostly Getobjectcontent
 * via Listed, which reduces either answer shape to an ordered array of GUIDs.
 */
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace TDMSAPI.Tests
{
  public class CompositionTests : IClassFixture<Host>
  {
    private const string Unknown = "{00000000-0000-0000-0000-000000000000}";
    private readonly Host host;

    public CompositionTests(Host host)
    {
      this.host = host;
    }

    // The GUIDs (TFlag false) or full objects' GUIDs (TFlag true) that a content method lists
    private async Task<string[]> Listed(string mode, string guid, bool full = false)
    {
      var answer = await host.Json(new { Mode = mode, TFlag = full, TObject = new { GUID = guid } });
      // A bare JSON array is used as is; otherwise the list sits under TObjects when full is true
      // and under TContent when it is false, and a missing key makes GetProperty throw, failing
      // the test.
      var items = answer.ValueKind == JsonValueKind.Array ? answer : answer.GetProperty(full ? "TObjects" : "TContent");
      // Full objects, unlike references, carry TAttributes.
      if (full) Assert.True(items.EnumerateArray().All(o => o.TryGetProperty("TAttributes", out _)));
      // The answer's order is kept, so callers' Assert.Equal checks order as well as members.
      return items.EnumerateArray().Select(o => o.GetProperty("GUID").GetString()).ToArray();
    }

    /// <summary>
    /// Both forms must list only the direct child.
    /// </summary>
    [Fact]
    public async Task Getobjectcontent_lists_children_and_links()
    {
      string folder = await host.Create(Host.Root, "Папка", "O_FOLDER"), child = await host.Create(folder, "Ребёнок");
      Assert.Equal(new[] { child }, await Listed("Getobjectcontent", folder));
      Assert.Equal(new[] { child }, await Listed("Getobjectcontent", folder, true));
    }

    /// <summary>
    /// folder → child → grandchild must give { child, grandchild }: every depth is listed, each
    /// parent ahead of its own child.
    /// </summary>
    [Fact]
    public async Task Getobjectcontentall_lists_every_depth()
    {
      string folder = await host.Create(Host.Root, "Папка", "O_FOLDER"), child = await host.Create(folder, "Ребёнок"), grandchild = await host.Create(child, "Внук");
      Assert.Equal(new[] { child, grandchild }, await Listed("Getobjectcontentall", folder));
      Assert.Equal(new[] { child, grandchild }, await Listed("Getobjectcontentall", folder, true));
    }

    /// <summary>
    /// Createlink adds a second parent without moving the object; a parent that does not exist
    /// gives 404.
    /// </summary>
    [Fact]
    public async Task Createlink_puts_an_object_into_a_container_and_uplinks_show_both()
    {
      string folder = await host.Create(Host.Root, "Папка", "O_FOLDER"), container = await host.Create(Host.Root, "Контейнер", "O_FOLDER");
      string child = await host.Create(folder, "Ребёнок");
      Assert.Equal((HttpStatusCode.OK, "OK"), await host.Api(new { Mode = "Createlink", TObject = new { GUID = child, Parent = container } }));
      Assert.Equal(new[] { child }, await Listed("Getobjectcontent", container));
      Assert.Equal(HttpStatusCode.NotFound, (await host.Api(new { Mode = "Createlink", TObject = new { GUID = child, Parent = Unknown } })).Status);

      await host.Create(container, "Своё");
      var uplinks = (await host.Json(new { Mode = "Getobjectuplinks", TObject = new { GUID = child } })).GetProperty("TContent").EnumerateArray();
      // Primary: the uplink is the parent of this object
      Assert.Equal(new[] { folder + " True", container + " False" }, uplinks.Select(u => u.GetProperty("GUID").GetString() + " " + u.GetProperty("Primary")));
    }

    /// <summary>
    /// Referrers are found both through a plain attribute (A_BASE_DOC) and through a table row
    /// whose A_REF_DOC column holds the target; they are expected in creation order.
    /// </summary>
    [Fact]
    public async Task Getreferencedby_finds_links_in_attributes_and_table_rows()
    {
      string target = await host.Create(Host.Root, "Цель");
      string byAttribute = await host.Create(Host.Root, "По атрибуту", "O_DOCUMENT", new { SysName = "A_BASE_DOC", Value = target });
      string byRow = await host.Create(Host.Root, "По строке", "O_DOCUMENT",
        new { SysName = "A_REFERENCES", TTableRows = new[] { new { TAttributes = new[] { new { SysName = "A_REF_DOC", Value = target } } } } });
      Assert.Equal(new[] { byAttribute, byRow }, await Listed("Getreferencedby", target));
    }

    /// <summary>
    /// The move must change both content lists and the object's own Parent.
    /// </summary>
    [Fact]
    public async Task Moveobject_moves_an_object_to_another_parent()
    {
      string from = await host.Create(Host.Root, "Откуда", "O_FOLDER"), to = await host.Create(Host.Root, "Куда", "O_FOLDER"), moved = await host.Create(from, "Документ");
      Assert.Equal((HttpStatusCode.OK, "OK"), await host.Api(new { Mode = "Moveobject", TObject = new { GUID = moved, Parent = to } }));
      Assert.Empty(await Listed("Getobjectcontent", from));
      Assert.Equal(new[] { moved }, await Listed("Getobjectcontent", to));
      Assert.Equal(to, (await host.Json(new { Mode = "Getobject", TObject = new { GUID = moved } })).GetProperty("Parent").GetString());
    }

    /// <summary>
    /// With TFlag true Deleteobject only takes the object out of content, of the given Parent or
    /// else of its own folder; without TFlag it erases the object.
    /// </summary>
    [Fact]
    public async Task Deleteobject_erases_or_removes_from_content()
    {
      string folder = await host.Create(Host.Root, "Папка", "O_FOLDER"), container = await host.Create(Host.Root, "Контейнер", "O_FOLDER");
      string child = await host.Create(folder, "Ребёнок");
      await host.Api(new { Mode = "Createlink", TObject = new { GUID = child, Parent = container } });

      // The folder is not in the container, so this is a 400.
      Assert.Equal(HttpStatusCode.BadRequest, (await host.Api(new { Mode = "Deleteobject", TFlag = true, TObject = new { GUID = folder, Parent = container } })).Status);
      // Unlinking empties the container but leaves the child in its folder.
      Assert.Equal(HttpStatusCode.OK, (await host.Api(new { Mode = "Deleteobject", TFlag = true, TObject = new { GUID = child, Parent = container } })).Status);
      Assert.Empty(await Listed("Getobjectcontent", container));
      Assert.Equal(new[] { child }, await Listed("Getobjectcontent", folder));
      // The child still exists afterwards, since the erase below succeeds.
      Assert.Equal(HttpStatusCode.OK, (await host.Api(new { Mode = "Deleteobject", TFlag = true, TObject = new { GUID = child } })).Status);
      Assert.Empty(await Listed("Getobjectcontent", folder));

      Assert.Equal((HttpStatusCode.OK, "Объект успешно удален из системы"), await host.Api(new { Mode = "Deleteobject", TObject = new { GUID = child } }));
      // "не найден" means "not found".
      Assert.Contains("не найден", (await host.Api(new { Mode = "Getobject", TObject = new { GUID = child } })).Text);
    }

    /// <summary>
    /// A new version shares the original's ObjectGuid, copies its attributes, takes the given name
    /// and description, becomes active and replaces the original in its folder's content.
    /// </summary>
    [Fact]
    public async Task Createversion_makes_the_active_version()
    {
      string folder = await host.Create(Host.Root, "Папка", "O_FOLDER");
      string guid = await host.Create(folder, "Документ", "O_DOCUMENT", new { SysName = "A_NAME", Value = "Вал" });
      var version = await host.Json(new { Mode = "Createversion", TObject = new { GUID = guid, VersionName = "2a", VersionDescription = "Правка" } });
      // string.Join uses each JsonElement's ToString: strings come out unquoted, booleans as
      // "True".
      Assert.Equal("2a Правка Вал True", string.Join(" ", version.GetProperty("VersionName"), version.GetProperty("VersionDescription"),
        Host.Attribute(version, "A_NAME").GetProperty("Value"), version.GetProperty("ActiveVersion")));
      Assert.Equal(guid, version.GetProperty("ObjectGuid").GetString());
      Assert.Equal(new[] { version.GetProperty("GUID").GetString() }, await Listed("Getobjectcontent", folder));
      // With no VersionName the third version, after "1" and "2a", is expected to be named "3".
      var next = await host.Json(new { Mode = "Createversion", TObject = new { GUID = guid } });
      Assert.Equal("3", next.GetProperty("VersionName").GetString());
      // The original is no longer active and lists all three versions, oldest first.
      var first = await host.Json(new { Mode = "Getobject", TObject = new { GUID = guid } });
      Assert.False(first.GetProperty("ActiveVersion").GetBoolean());
      Assert.Equal(new[] { "1", "2a", "3" }, first.GetProperty("TVersions").EnumerateArray().Select(v => v.GetProperty("VersionName").GetString()));
    }

    /// <summary>
    /// Either the original's GUID or the shared ObjectGuid finds the active version; with neither,
    /// the 404 names both parameters.
    /// </summary>
    [Fact]
    public async Task Getobjectactiveversion_by_GUID_or_ObjectGuid()
    {
      string guid = await host.Create(Host.Root, "Документ");
      string active = (await host.Json(new { Mode = "Createversion", TObject = new { GUID = guid } })).GetProperty("GUID").GetString();
      Assert.Equal(active, (await host.Json(new { Mode = "Getobjectactiveversion", TObject = new { GUID = guid } })).GetProperty("GUID").GetString());
      Assert.Equal(active, (await host.Json(new { Mode = "Getobjectactiveversion", TObject = new { ObjectGuid = guid } })).GetProperty("GUID").GetString());
      Assert.Equal((HttpStatusCode.NotFound, "В запросе не найдены параметры: GUID, ObjectGuid"), await host.Api(new { Mode = "Getobjectactiveversion", TObject = new { } }));
      Assert.Equal("В системе не найден объект с ObjectGuid = " + Unknown, (await host.Api(new { Mode = "Getobjectactiveversion", TObject = new { ObjectGuid = Unknown } })).Text);
    }

    /// <summary>
    /// Only the version whose VersionDescription matches comes back; omitting VersionDescription
    /// gives 404.
    /// </summary>
    [Fact]
    public async Task Getversionbydescription_finds_matching_versions()
    {
      string guid = await host.Create(Host.Root, "Документ");
      string marked = (await host.Json(new { Mode = "Createversion", TObject = new { GUID = guid, VersionDescription = "Выпуск" } })).GetProperty("GUID").GetString();
      await host.Api(new { Mode = "Createversion", TObject = new { GUID = guid, VersionDescription = "Другое" } });
      var found = await host.Json(new { Mode = "Getversionbydescription", TObject = new { GUID = guid, VersionDescription = "Выпуск" } });
      Assert.Equal(marked, found.GetProperty("TObjects").EnumerateArray().Single().GetProperty("GUID").GetString());
      Assert.Equal(HttpStatusCode.NotFound, (await host.Api(new { Mode = "Getversionbydescription", TObject = new { GUID = guid } })).Status);
    }
  }
}
