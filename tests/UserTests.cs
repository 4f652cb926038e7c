/*
 * Tests the user modes: creating, finding, reading, filtering and editing users, and the roles and
 * permissions users have on Root. Helpers fold answers into short strings (Logins into login
 * lists, Summary into one line per user), so each check is a single comparison. Sign-in is
 * verified through Host.GetToken, which returns null when /token refuses. Users made here stay in
 * the shared Host, and the seeded users are only read.
 */
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace TDMSAPI.Tests
{
  public class UserTests : IClassFixture<Host>
  {
    private readonly Host host;

    public UserTests(Host host)
    {
      this.host = host;
    }

    /// <summary>
    /// Reads the Login of each user in an answer array, in order.
    /// </summary>
    private static string[] Logins(JsonElement users) => users.EnumerateArray().Select(u => u.GetProperty("Login").GetString()).ToArray();

    private async Task<JsonElement> User(string sysName) => await host.Json(new { Mode = "Getuser", TUser = new { SysName = sysName } });

    /// <summary>
    /// Folds a user into first name, position, department, groups joined by commas, and tab number.
    /// A null value gives an empty part, as the trailing space in the Getuser check shows.
    /// </summary>
    private static string Summary(JsonElement user) => string.Join(" ", user.GetProperty("FirstName"), user.GetProperty("PositionClassifier").GetProperty("SysName"),
      user.GetProperty("DepartmentClassifier").GetProperty("SysName"), string.Join(",", user.GetProperty("Groups").EnumerateArray().Select(g => g.GetProperty("SysName"))),
      Host.Attribute(user, "A_USER_TABNUM").GetProperty("Value"));

    [Fact]
    public async Task Createuser_makes_a_login_from_the_names()
    {
      // Createuser answers with the new user's SysName as plain text, which is used directly as
      // the key.
      var (status, sysName) = await host.Api(new { Mode = "Createuser", TUser = new { FirstName = "Пётр", LastName = "Щукин", Password = "p1", Phone = "123", Mail = "p@example.org" } });
      Assert.Equal(HttpStatusCode.OK, status);
      var user = await User(sysName);
      // The login is the transliterated last name followed by the first name, and Description
      // joins last and first name.
      Assert.Equal("ShchukinPetr Щукин Пётр 123", string.Join(" ", user.GetProperty("Login"), user.GetProperty("Description"), user.GetProperty("Phone")));
      // Findusers finds the user by the mail address just given.
      Assert.Equal(sysName, (await host.Json(new { Mode = "Findusers", TUser = new { Mail = "p@example.org" } }))[0].GetProperty("SysName").GetString());
      // The password set at creation works for sign-in at once.
      Assert.NotNull(await host.GetToken("ShchukinPetr", "p1"));

      // The same names again give the same login with the suffix 1.
      string second = (await host.Api(new { Mode = "Createuser", TUser = new { FirstName = "Пётр", LastName = "Щукин", Password = "p2" } })).Text;
      Assert.Equal("ShchukinPetr1", (await User(second)).GetProperty("Login").GetString());
      // LastName is required; FirstName alone gives 404.
      Assert.Equal((HttpStatusCode.NotFound, "В запросе не найден параметр 'LastName'"), await host.Api(new { Mode = "Createuser", TUser = new { FirstName = "Пётр" } }));
    }

    [Fact]
    public async Task Createusers_makes_users_with_groups_classifiers_and_attributes()
    {
      // Createusers answers an array of the new SysNames in input order. The second user has only
      // a login and names.
      var created = await host.Json(new
      {
        Mode = "Createusers",
        TUsers = new object[]
        {
          new { Login = "smirnova", FirstName = "Анна", LastName = "Смирнова", Password = "a1", Groups = new[] { new { SysName = "GROUP_ARCHIVE" } },
            PositionClassifier = new { SysName = "POS_CHIEF" }, DepartmentClassifier = new { SysName = "DEP_ARCHIVE" }, TAttributes = new[] { new { SysName = "A_USER_TABNUM", Value = "77" } } },
          new { Login = "orlov", FirstName = "Олег", LastName = "Орлов" }
        }
      });
      var names = created.EnumerateArray().Select(n => n.GetString()).ToArray();
      // Groups, classifiers and attributes given at creation all show up on the new user.
      Assert.Equal("Анна POS_CHIEF DEP_ARCHIVE GROUP_ARCHIVE 77", Summary(await User(names[0])));
      Assert.Equal("orlov", (await User(names[1])).GetProperty("Login").GetString());
      Assert.NotNull(await host.GetToken("smirnova", "a1"));
      Assert.Equal((HttpStatusCode.NotFound, "В запросе не найден параметр 'TUsers'"), await host.Api(new { Mode = "Createusers" }));
    }

    [Fact]
    public async Task Findusers_by_property_and_classifiers()
    {
      // LastName narrows the result to exactly one user.
      Assert.Equal(new[] { "ivanov" }, Logins(await host.Json(new { Mode = "Findusers", TUser = new { LastName = "Иванов" } })));
      // A classifier is matched by SysName here and by Description below.
      Assert.Contains("ivanov", Logins(await host.Json(new { Mode = "Findusers", TUser = new { PositionClassifier = new { SysName = "POS_CHIEF" } } })));
      var design = Logins(await host.Json(new { Mode = "Findusers", TUser = new { DepartmentClassifier = new { Description = "Конструкторский отдел" } } }));
      Assert.Contains("testuser", design);
      // The department filter leaves out users of other departments.
      Assert.DoesNotContain("ivanov", design);
      // Findusers without TUser gives 404.
      Assert.Equal(HttpStatusCode.NotFound, (await host.Api(new { Mode = "Findusers" })).Status);
    }

    [Fact]
    public async Task Getuser_gives_one_user()
    {
      // This seeded user is in both groups and has a null tab number, which gives the final space.
      Assert.Equal("Иван POS_CHIEF DEP_ARCHIVE GROUP_ENGINEERS,GROUP_ARCHIVE ", Summary(await User("USER_IVANOV")));
      // An empty TUser gives 404 naming SysName.
      Assert.Equal((HttpStatusCode.NotFound, "В запросе не найден параметр 'SysName'"), await host.Api(new { Mode = "Getuser", TUser = new { } }));
      // An unknown SysName answers with a JSON string.
      Assert.Equal("\"Пользователь не найден\"", (await host.Api(new { Mode = "Getuser", TUser = new { SysName = "NOBODY" } })).Text);
    }

    [Fact]
    public async Task Getusers_filters_by_each_field()
    {
      // Runs Getusers with one filter and returns the logins.
      async Task<string[]> Get(object filter) => Logins(await host.Json(new { Mode = "Getusers", TUser = filter }));
      Assert.Equal(new[] { "ivanov" }, await Get(new { Login = "ivanov" }));
      Assert.Equal(new[] { "testuser" }, await Get(new { SysName = "USER_TEST" }));
      Assert.Equal(new[] { "sysadmin" }, await Get(new { Description = "Администратор системы" }));
      // Two classifier filters together narrow the result to users matching both.
      Assert.Equal(new[] { "testuser" }, await Get(new { DepartmentClassifier = new { SysName = "DEP_DESIGN" }, PositionClassifier = new { SysName = "POS_ENGINEER" } }));
      // testuser is in GROUP_ENGINEERS yet is not returned, so listing two groups requires both
      // rather than either.
      var both = await Get(new { Groups = new[] { new { SysName = "GROUP_ENGINEERS" }, new { SysName = "GROUP_ARCHIVE" } } });
      Assert.Contains("ivanov", both);
      Assert.DoesNotContain("testuser", both);
    }

    [Fact]
    public async Task Editusers_changes_properties_password_groups_classifiers_and_attributes()
    {
      string sysName = (await host.Json(new
      {
        Mode = "Createusers", TUsers = new[] { new { Login = "kozlov", FirstName = "Кирилл", Password = "old", Groups = new[] { new { SysName = "GROUP_ARCHIVE" } } } }
      }))[0].GetString();
      // A SysName the server doesn't know leads the batch, yet the call still succeeds and the
      // real user is edited.
      Assert.Equal((HttpStatusCode.OK, "Пользователи успешно изменены"), await host.Api(new
      {
        Mode = "Editusers",
        TUsers = new object[] { new { SysName = "USER_NOBODY" }, new { SysName = sysName, FirstName = "Карл", Password = "new", Groups = new[] { new { SysName = "GROUP_ENGINEERS" } },
          PositionClassifier = new { SysName = "POS_ENGINEER" }, DepartmentClassifier = new { SysName = "DEP_DESIGN" }, TAttributes = new[] { new { SysName = "A_USER_TABNUM", Value = "5" } } } }
      }));
      // Groups are replaced, not added to: GROUP_ARCHIVE from creation is gone.
      Assert.Equal("Карл POS_ENGINEER DEP_DESIGN GROUP_ENGINEERS 5", Summary(await User(sysName)));
      // The old password stops working once the new one is set.
      Assert.Null(await host.GetToken("kozlov", "old"));
      Assert.NotNull(await host.GetToken("kozlov", "new"));
      // AllowLogin false blocks sign-in even with the right password.
      await host.Api(new { Mode = "Editusers", TUsers = new[] { new { SysName = sysName, AllowLogin = false } } });
      Assert.False((await User(sysName)).GetProperty("AllowLogin").GetBoolean());
      Assert.Null(await host.GetToken("kozlov", "new"));
    }

    /// <summary>
    /// Lists roles on Root as SysName:holder. GetString gives null for a JSON null User, so a
    /// group-held role shows its group instead.
    /// </summary>
    private async Task<string[]> Roles(object user) =>
      (await host.Json(new { Mode = "Getobjectroles", TObject = new { GUID = Host.Root }, TUser = user })).EnumerateArray()
        .Select(r => r.GetProperty("SysName") + ":" + (r.GetProperty("User").GetString() ?? r.GetProperty("Group").GetString())).ToArray();

    [Fact]
    public async Task Getobjectroles_lists_all_roles_or_a_users_own()
    {
      // Without TUser, every role on Root is listed.
      Assert.Equal(new[] { "ROLE_EDITOR:USER_TEST", "ROLE_READER:GROUP_ENGINEERS" }, await Roles(null));
      // A user's own roles include those reaching it through a group; here that is only the reader
      // role held by GROUP_ENGINEERS.
      Assert.Equal(new[] { "ROLE_READER:GROUP_ENGINEERS" }, await Roles(new { SysName = "USER_IVANOV" }));
      // SYSADMIN holds no role on Root.
      Assert.Empty(await Roles(new { SysName = "SYSADMIN" }));
    }

    [Fact]
    public async Task Getobjectpermissions_follow_the_users_roles()
    {
      // Joins each permission as SysName:Value.
      async Task<string> Permissions(object user) => string.Join(" ", (await host.Json(new { Mode = "Getobjectpermissions", TObject = new { GUID = Host.Root }, TUser = user }))
        .EnumerateArray().Select(p => p.GetProperty("SysName") + ":" + p.GetProperty("Value")));
      // With no TUser, View, Edit and EditFiles are allowed, matching the editor role held by the
      // token's user USER_TEST.
      Assert.Equal("View:tdmAllow Edit:tdmAllow EditFiles:tdmAllow EditContent:tdmNone", await Permissions(null));
      // Through the reader role alone, only View is allowed.
      Assert.Equal("View:tdmAllow Edit:tdmNone EditFiles:tdmNone EditContent:tdmNone", await Permissions(new { SysName = "USER_IVANOV" }));
      // An unknown user gives 404.
      Assert.Equal(HttpStatusCode.NotFound, (await host.Api(new { Mode = "Getobjectpermissions", TObject = new { GUID = Host.Root }, TUser = new { SysName = "NOBODY" } })).Status);
    }
  }
}
