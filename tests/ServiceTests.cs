/*
 * Covers the service modes: mail, extension functions, API events, object links, and access tokens
 * from an outside token service. Most checks go through Api. Mail delivery, however, is read
 * straight from the TdmsServer instance in the host's service container, which works because the
 * server runs in this process.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Tdms;
using Xunit;

namespace TDMSAPI.Tests
{
  public class ServiceTests : IClassFixture<Host>
  {
    private readonly Host host;

    public ServiceTests(Host host)
    {
      this.host = host;
    }

    [Fact]
    public async Task Sendmail_delivers_to_each_recipient_and_the_sender()
    {
      var mail = new { Subject = "Тема", Body = "Текст", To = new[] { "USER_IVANOV" }, AttachmentObjects = new[] { Host.Sample } };
      Assert.Equal((HttpStatusCode.OK, "\"OK\""), await host.Api(new { Mode = "Sendmail", TMail = mail }));
      // The delivered list lives in the server for the life of the shared Host. The exact-list
      // checks hold only while this is the class's only test that sends mail.
      var delivered = host.Factory.Services.GetRequiredService<TdmsServer>().Mail;
      // Delivery goes to the sender USER_TEST, the token's user, and then to each recipient.
      Assert.Equal(new[] { "USER_TEST", "USER_IVANOV" }, delivered.Select(d => d.To.SysName));
      // Every copy carries the same sender, subject, body and single attached object.
      Assert.All(delivered, d => Assert.Equal($"USER_TEST Тема Текст {Host.Sample}", string.Join(" ", d.From.SysName, d.Subject, d.Body, d.Attachments.Single().GUID)));
      // AttachmentObjects must be present; leaving it out gives 404.
      Assert.Equal((HttpStatusCode.NotFound, "В запросе не найден параметр 'AttachmentObjects'"),
        await host.Api(new { Mode = "Sendmail", TMail = new { Subject = "Тема", Body = "Текст", To = new[] { "USER_IVANOV" } } }));
    }

    /// <summary>
    /// Sends Executefunc with the function as Submode and each argument as a Name, Value and
    /// optional Type entry.
    /// </summary>
    private Task<(HttpStatusCode, string)> Execute(string function, params object[] parameters) =>
      host.Api(new { Mode = "Executefunc", Submode = function, Parameters = parameters });

    [Fact]
    public async Task Executefunc_calls_an_extern_function_with_typed_parameters()
    {
      // Typed as int, the arguments 2 and 40 are added and the body is 42.
      Assert.Equal((HttpStatusCode.OK, "42"), await Execute("SCRIPT_API.Sum", new { Name = "A", Value = "2", Type = "int" }, new { Name = "B", Value = "40", Type = "int" }));
      // A name with no dot between module and function is refused as malformed, with the name
      // quoted.
      Assert.Equal((HttpStatusCode.BadRequest, "Некорректное имя функции расширения (\"SCRIPT_API_Sum\")"), await Execute("SCRIPT_API_Sum"));
      // A function the module doesn't expose and an unknown module both give not-found; StartsWith
      // allows text after the name.
      var (status, text) = await Execute("SCRIPT_API.Hidden", new { Name = "A", Value = "1" });
      Assert.Equal(HttpStatusCode.BadRequest, status);
      Assert.StartsWith("Не найдена функция расширения SCRIPT_API.Hidden", text);
      Assert.StartsWith("Не найдена функция расширения", (await Execute("SCRIPT_NONE.Sum")).Item2);
    }

    private async Task<JsonElement[]> Events(params object[] filters) =>
      (await host.Json(new { Mode = "Getapievents", APIEventFilters = filters })).EnumerateArray().ToArray();

    [Fact]
    public async Task Getapievents_reads_standard_and_API_events()
    {
      // Creation events of this class's other tests also pass the type filter, so the Single below
      // relies on none of them falling after this time.
      DateTime from = DateTime.UtcNow.AddSeconds(-1);
      string guid = await host.Create(Host.Root, "Событие");
      // A standard event filter is written as event name, @, object type.
      var created = await Events(new { Type = "tdmEventObjectCreate@O_DOCUMENT", From = from });
      Assert.Equal(guid, created.Single().GetProperty("TObject").GetProperty("GUID").GetString());
      Assert.Equal("Создан объект", created[0].GetProperty("Message").GetString());

      // SCRIPT_API.Notify raises an API event with the given type and message, tied to the given
      // object.
      await Execute("SCRIPT_API.Notify", new { Name = "Type", Value = "Export" }, new { Name = "Message", Value = "выгрузка" }, new { Name = "Object", Value = guid });
      var api = await Events(new { Type = "Export", From = from });
      Assert.Equal("Export выгрузка " + guid, string.Join(" ", api.Single().GetProperty("Type"), api[0].GetProperty("Message"), api[0].GetProperty("TObject").GetProperty("GUID")));
      // Before bounds the range from above, and no Export event existed before from.
      Assert.Empty(await Events(new { Type = "Export", Before = from }));

      // Getapievents without filters is refused with 400.
      Assert.Equal(HttpStatusCode.BadRequest, (await host.Api(new { Mode = "Getapievents" })).Status);
      // An unknown event name before the @ is reported with a trailing space.
      Assert.Equal((HttpStatusCode.BadRequest, "Некорректный идентификатор стандартного типа события: Nothing "),
        await host.Api(new { Mode = "Getapievents", APIEventFilters = new[] { new { Type = "Nothing@O_DOCUMENT" } } }));
    }

    [Fact]
    public async Task Geturlobject_and_geturl_give_the_clients_address_of_an_object()
    {
      var (status, url) = await host.Api(new { Mode = "Geturlobject", TObject = new { GUID = Host.Sample } });
      Assert.Equal(HttpStatusCode.OK, status);
      // The link is the server's own base address followed by client/#locate/ and a word-character
      // key.
      Assert.Matches("^" + host.Client.BaseAddress + "client/#locate/\\w+$", url);
      // Redirects are not followed, so the Location header of /geturl's answer can be read.
      using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = host.Client.BaseAddress };
      // /geturl with the guid redirects to the same link Geturlobject returned.
      Assert.Equal(url, (await client.GetAsync("/geturl?guid=" + Uri.EscapeDataString(Host.Sample))).Headers.Location.ToString());
      // Without guid it redirects to the base address.
      Assert.Equal(host.Client.BaseAddress, (await client.GetAsync("/geturl")).Headers.Location);
    }

    [Fact]
    public async Task Getaccesstoken_asks_the_token_service_for_the_windows_account()
    {
      // Points Getaccesstoken at this host's own /token in Windows mode. The variable stays set
      // for the rest of the test process.
      Environment.SetEnvironmentVariable("TDMSAPI_TOKEN_URL", host.Client.BaseAddress + "token?authType=WIN");
      var answer = await host.Json(new { Mode = "Getaccesstoken" });
      // The Windows account is mapped to the sysadmin login.
      Assert.Equal("sysadmin", answer.GetProperty("username").GetString());
      // The returned token works at /api and belongs to SYSADMIN.
      var (_, user) = await host.Api(new { Mode = "Getcurrentuser" }, answer.GetProperty("access_token").GetString());
      Assert.Equal("SYSADMIN", JsonDocument.Parse(user).RootElement.GetProperty("SysName").GetString());
    }
  }
}
