/*
 * Exercises the object-level modes of /api end to end over HTTP: authentication and mode dispatch,
 * server info, sign-in from the test hash, the current user and groups, type definitions, and
 * creating, reading and editing objects. All tests share one Host through the class fixture, so
 * objects one test creates stay in the server for the others. The creation tests therefore read
 * back only the objects they made. Errors are checked by status and often by the exact body,
 * including trailing spaces and JSON quoting.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace TDMSAPI.Tests
{
  /// <summary>
  /// xUnit builds one Host for this class and hands the same instance to every test.
  /// </summary>
  public class ObjectTests : IClassFixture<Host>
  {
    private readonly Host host;

    public ObjectTests(Host host)
    {
      this.host = host;
    }

    [Fact]
    public async Task Api_needs_a_token_and_a_known_mode()
    {
      // With null the request carries no Authorization header, and with an unknown bearer it is
      // refused as well; both give 401.
      Assert.Equal(HttpStatusCode.Unauthorized, (await host.Api(new { Mode = "Getgroups" }, null)).Status);
      Assert.Equal(HttpStatusCode.Unauthorized, (await host.Api(new { Mode = "Getgroups" }, "wrong")).Status);
      // A body without Mode gives 404 with exactly this text, trailing space included.
      Assert.Equal((HttpStatusCode.NotFound, "В запросе не найден параметр 'Mode' "), await host.Api(new { }));
      // The unknown mode is echoed back normalized: NOSUCHMETHOD appears as Nosuchmethod, first
      // letter upper case and the rest lower case.
      Assert.Equal((HttpStatusCode.NotFound, "Указанный метод в параметре 'Nosuchmethod' не найден"), await host.Api(new { Mode = "NOSUCHMETHOD" }));
    }

    [Fact]
    public async Task About_describes_the_server()
    {
      // /api/about is read with a plain GET and no token, unlike the POSTs to /api.
      var about = JsonDocument.Parse(await host.Client.GetStringAsync("/api/about")).RootElement;
      Assert.Equal("Архив документов (пример)", about.GetProperty("infoSystem").GetString());
      Assert.Equal("Администратор системы", about.GetProperty("userGUID").GetString());
      // The server runs in this process, so its machine name is the test machine's.
      Assert.Equal(Environment.MachineName, about.GetProperty("serverName").GetString());
      Assert.Equal("InMemory", about.GetProperty("databaseType").GetString());
      Assert.Equal("1.0.0.0", about.GetProperty("apiVersion").GetString());
    }

    [Fact]
    public async Task Test_hash_signs_in_testuser()
    {
      // /api/test is called anonymously and answers with Base64 text that decodes to
      // login:password.
      var response = await host.Send("/api/test", new StringContent("{}", Encoding.UTF8, "application/json"), null);
      string hash = await response.Content.ReadAsStringAsync();
      Assert.Equal("testuser:<password>", Encoding.UTF8.GetString(Convert.FromBase64String(hash)));
      // Splitting on the colon and signing in with the two halves shows that the hash works as
      // credentials, not only that it is well formed.
      string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(hash)).Split(':');
      string token = await host.GetToken(pair[0], pair[1]);
      Assert.Equal(HttpStatusCode.OK, (await host.Api(new { Mode = "Getgroups" }, token)).Status);
      // A wrong password makes /token fail, and GetToken turns that into null.
      Assert.Null(await host.GetToken("testuser", "wrong"));
    }

    [Fact]
    public async Task Getcurrentuser_gives_the_tokens_user()
    {
      var user = await host.Json(new { Mode = "Getcurrentuser" });
      // Each value checked here belongs to testuser, whose token the host holds.
      Assert.Equal("USER_TEST", user.GetProperty("SysName").GetString());
      // Only the first group is checked.
      Assert.Equal("GROUP_ENGINEERS", user.GetProperty("Groups")[0].GetProperty("SysName").GetString());
      Assert.Equal("DEP_DESIGN", user.GetProperty("DepartmentClassifier").GetProperty("SysName").GetString());
      Assert.Equal("Инженер", user.GetProperty("PositionClassifier").GetProperty("Description").GetString());
      // Attribute picks A_USER_TABNUM by SysName and throws unless exactly one entry has it.
      Assert.Equal("0042", Host.Attribute(user, "A_USER_TABNUM").GetProperty("Value").GetString());
    }

    [Fact]
    public async Task Getgroups_lists_all_groups()
    {
      var groups = await host.Json(new { Mode = "Getgroups" });
      // Assert.Equal on sequences also fixes the order: exactly these two groups, in this order.
      Assert.Equal(new[] { "GROUP_ENGINEERS", "GROUP_ARCHIVE" }, groups.EnumerateArray().Select(g => g.GetProperty("SysName").GetString()));
    }

    [Fact]
    public async Task Getobjectdef_gives_file_definitions_and_statuses()
    {
      var def = await host.Json(new { Mode = "Getobjectdef", TObject = new { ObjectDefName = "O_DOCUMENT" } });
      // FileDefs use the key Sysname with a lower-case n, and GetProperty is case-sensitive, so
      // this spelling is required. Each entry is folded to name:extensions, such as F_TEXT:*.txt.
      Assert.Equal(new[] { "F_TEXT:*.txt", "F_PDF:*.pdf" },
        def.GetProperty("FileDefs").EnumerateArray().Select(f => f.GetProperty("Sysname").GetString() + ":" + f.GetProperty("Extensions").GetString()));
      Assert.Equal(new[] { "S_DRAFT", "S_APPROVED" }, def.GetProperty("Statuses").EnumerateArray().Select(s => s.GetProperty("SysName").GetString()));
      // A TObject without ObjectDefName gives 404.
      Assert.Equal(HttpStatusCode.NotFound, (await host.Api(new { Mode = "Getobjectdef", TObject = new { } })).Status);
      // An unknown type gives a body that is a JSON string, hence the escaped quotes, unlike the
      // plain-text errors of the Mode checks.
      Assert.Equal("\"В системе не найден тип объекта O_NONE\"", (await host.Api(new { Mode = "Getobjectdef", TObject = new { ObjectDefName = "O_NONE" } })).Text);
    }

    [Fact]
    public async Task Createobject_makes_a_document_with_each_kind_of_attribute()
    {
      // Sends one attribute of each value kind: text, long text, integer, decimal, boolean, date,
      // object reference, user and classifier. It also sends a table whose rows carry their own
      // TAttributes.
      var created = await host.Json(new
      {
        Mode = "Createobject",
        TObject = new
        {
          ObjectDefName = "O_DOCUMENT", Parent = Host.Root, Description = "Чертёж",
          TAttributes = new object[]
          {
            new { SysName = "A_NAME", Value = "Вал" }, new { SysName = "A_NOTE", Value = "Длинный текст" }, new { SysName = "A_PAGES", Value = 12 },
            new { SysName = "A_WEIGHT", Value = 4.5 }, new { SysName = "A_SIGNED", Value = true }, new { SysName = "A_DATE", Value = "01.12.2026 10:30:00" },
            new { SysName = "A_BASE_DOC", Value = Host.Sample }, new { SysName = "A_AUTHOR", Value = "USER_IVANOV" }, new { SysName = "A_DEPARTMENT", Value = "DEP_ARCHIVE" },
            new
            {
              SysName = "A_REFERENCES",
              TTableRows = new[]
              {
                new { TAttributes = new object[] { new { SysName = "A_REF_DOC", Value = Host.Sample }, new { SysName = "A_REF_NOTE", Value = "первая" } } },
                new { TAttributes = new object[] { new { SysName = "A_REF_DOC", Value = "" }, new { SysName = "A_REF_NOTE", Value = "вторая" } } }
              }
            }
          }
        }
      });
      Assert.Equal(Host.Root, created.GetProperty("Parent").GetString());
      // A new document starts in S_DRAFT.
      Assert.Equal("S_DRAFT", created.GetProperty("StatusName").GetString());
      // JsonElement.ToString gives a string's text and a number's raw text, and turns true into
      // True. The check therefore holds whether the server answers these values as JSON literals
      // or as strings.
      string Value(string sysName) => Host.Attribute(created, sysName).GetProperty("Value").ToString();
      // The date comes back in the same dd.MM.yyyy HH:mm:ss form it was sent in.
      Assert.Equal(new[] { "Вал", "Длинный текст", "12", "4.5", "True", "01.12.2026 10:30:00", Host.Sample, "USER_IVANOV", "DEP_ARCHIVE" },
        new[] { "A_NAME", "A_NOTE", "A_PAGES", "A_WEIGHT", "A_SIGNED", "A_DATE", "A_BASE_DOC", "A_AUTHOR", "A_DEPARTMENT" }.Select(Value));
      var rows = Host.Attribute(created, "A_REFERENCES").GetProperty("TTableRows");
      // Each row is folded to reference and note joined by a space. The second row's empty
      // reference stays empty, which gives the leading space in ' вторая'.
      Assert.Equal(new[] { Host.Sample + " первая", " вторая" }, rows.EnumerateArray().Select(r =>
        Host.Attribute(r, "A_REF_DOC").GetProperty("Value").GetString() + " " + Host.Attribute(r, "A_REF_NOTE").GetProperty("Value").GetString()));
      // TAttributes may be left out entirely.
      Assert.Equal("Без атрибутов", (await host.Json(new { Mode = "Createobject", TObject = new { ObjectDefName = "O_DOCUMENT", Parent = Host.Root, Description = "Без атрибутов" } })).GetProperty("Description").GetString());
    }

    [Fact]
    public async Task Createobject_refuses_a_bad_date_and_an_unknown_parent()
    {
      // A date that doesn't parse is refused with 400 and a message naming the attribute and the
      // expected form.
      var (status, text) = await host.Api(new { Mode = "Createobject", TObject = new { ObjectDefName = "O_DOCUMENT", Parent = Host.Root, TAttributes = new[] { new { SysName = "A_DATE", Value = "вчера" } } } });
      Assert.Equal((HttpStatusCode.BadRequest, "В атрибуте 'A_DATE' формат даты должен соответствовать: ДД.ММ.ГГГ ЧЧ:ММ:СС"), (status, text));
      (status, text) = await host.Api(new { Mode = "Createobject", TObject = new { ObjectDefName = "O_DOCUMENT", Parent = "{00000000-0000-0000-0000-000000000000}", TAttributes = new object[0] } });
      // A parent the server doesn't hold gives 404; only part of the message is checked.
      Assert.Equal(HttpStatusCode.NotFound, status);
      Assert.Contains("не найден объект-родитель", text);
    }

    [Fact]
    public async Task Getobject_gives_attributes_and_versions()
    {
      // A_PAGES is sent as the string 7 here.
      string guid = await host.Create(Host.Root, "Спецификация", "O_DOCUMENT", new { SysName = "A_PAGES", Value = "7" });
      var found = await host.Json(new { Mode = "Getobject", TObject = new { GUID = guid } });
      Assert.Equal("Спецификация", found.GetProperty("Description").GetString());
      // GetString throws unless the value is a JSON string, so this also checks that a value sent
      // as a string comes back as one.
      Assert.Equal("7", Host.Attribute(found, "A_PAGES").GetProperty("Value").GetString());
      // A fresh object has a single version, and its GUID is the object's own.
      Assert.Equal(guid, found.GetProperty("TVersions").EnumerateArray().Single().GetProperty("GUID").GetString());
      // An unknown GUID gives this text; only the body is compared, not the status.
      Assert.Equal("В системе не найден объект с GUID = {00000000-0000-0000-0000-000000000000}",
        (await host.Api(new { Mode = "Getobject", TObject = new { GUID = "{00000000-0000-0000-0000-000000000000}" } })).Text);
    }

    [Fact]
    public async Task Editobject_changes_properties_and_attributes()
    {
      // These three reference-like attributes start with values that the edit below replaces.
      string guid = await host.Create(Host.Root, "Черновик", "O_DOCUMENT", new { SysName = "A_AUTHOR", Value = "USER_IVANOV" },
        new { SysName = "A_DEPARTMENT", Value = "DEP_ARCHIVE" }, new { SysName = "A_BASE_DOC", Value = Host.Sample });
      // Editobject answers a plain OK. Properties and attributes change in one call, including
      // attributes not given at creation, such as A_PAGES.
      Assert.Equal((HttpStatusCode.OK, "OK"), await host.Api(new
      {
        Mode = "Editobject",
        TObject = new { GUID = guid, Description = "Чистовик", StatusName = "S_APPROVED", TAttributes = new object[] { new { SysName = "A_PAGES", Value = "15" }, new { SysName = "A_SIGNED", Value = false },
          new { SysName = "A_AUTHOR", Value = "USER_TEST" }, new { SysName = "A_DEPARTMENT", Value = "DEP_DESIGN" }, new { SysName = "A_BASE_DOC", Value = Host.Root } } }
      }));
      var found = await host.Json(new { Mode = "Getobject", TObject = new { GUID = guid } });
      // Joining JsonElements uses their ToString, so the boolean false reads False. The expected
      // line lists the new description, status and five attribute values in order.
      Assert.Equal("Чистовик S_APPROVED 15 False USER_TEST DEP_DESIGN " + Host.Root, string.Join(" ", found.GetProperty("Description"), found.GetProperty("StatusName"),
        string.Join(" ", new[] { "A_PAGES", "A_SIGNED", "A_AUTHOR", "A_DEPARTMENT", "A_BASE_DOC" }.Select(a => Host.Attribute(found, a).GetProperty("Value")))));
      // Editing an unknown GUID gives 404.
      Assert.Equal(HttpStatusCode.NotFound, (await host.Api(new { Mode = "Editobject", TObject = new { GUID = "{00000000-0000-0000-0000-000000000000}" } })).Status);
    }

    [Fact]
    public async Task Editobjects_edits_several_objects()
    {
      // Create defaults to O_DOCUMENT with no attributes.
      string first = await host.Create(Host.Root, "Первый"), second = await host.Create(Host.Root, "Второй");
      // One batch item changes only a property and the other only an attribute; the call answers
      // OK for both.
      Assert.Equal((HttpStatusCode.OK, "OK"), await host.Api(new
      {
        Mode = "Editobjects",
        TObjects = new object[] { new { GUID = first, Description = "Первый*" }, new { GUID = second, TAttributes = new[] { new { SysName = "A_NAME", Value = "Второй*" } } } }
      }));
      // Each object is read back on its own to see that its edit took effect.
      Assert.Equal("Первый*", (await host.Json(new { Mode = "Getobject", TObject = new { GUID = first } })).GetProperty("Description").GetString());
      Assert.Equal("Второй*", Host.Attribute(await host.Json(new { Mode = "Getobject", TObject = new { GUID = second } }), "A_NAME").GetProperty("Value").GetString());
    }
  }
}
