/*
 * Starts the example server in-process on a real port and gives tests helpers to call it over
 * HTTP. The constructor signs in testuser through /token and keeps the bearer token. Api adds that
 * token to each POST to /api unless the caller passes another. Json and Create build on Api, and
 * Attribute picks values out of answers.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace TDMSAPI.Tests
{
  // The example host on Kestrel at 127.0.0.1, called over HTTP as a client calls it
  public sealed class Host : IDisposable
  {
    /// <summary>
    /// Root is the parent the tests create objects under; Sample is an existing object they
    /// reference and attach.
    /// </summary>
    public const string Root = "{0B5E6C1A-7F3D-4E2B-9A8C-1D2E3F4A5B6C}";
    public const string Sample = "{4A28D5FE-A03E-4102-AC64-656C2074060E}";
    public readonly WebApplicationFactory<Program> Factory = new WebApplicationFactory<Program>();
    public readonly HttpClient Client;
    public readonly string Token;

    public Host()
    {
      // Port 0 lets the operating system pick a free port.
      Factory.UseKestrel(0);
      Factory.StartServer();
      Client = Factory.CreateClient();
      // This runs last, since GetToken sends through Client.
      Token = GetToken("testuser", "<password>").Result;
    }

    /// <summary>
    /// Sends login and password as HTTP Basic credentials. Returns access_token from the JSON
    /// answer, or null on any non-success status.
    /// </summary>
    public async Task<string> GetToken(string login, string password)
    {
      using var request = new HttpRequestMessage(HttpMethod.Post, "/token");
      request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password)));
      var response = await Client.SendAsync(request);
      return response.IsSuccessStatusCode ? JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("access_token").GetString() : null;
    }

    public async Task<HttpResponseMessage> Send(string path, HttpContent content, string token)
    {
      using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = content };
      if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
      return await Client.SendAsync(request);
    }

    /// <summary>
    /// The empty-string default means the fixture's Token. Null sends no Authorization header, so
    /// the call is anonymous. Any other string is sent as the bearer token.
    /// </summary>
    public async Task<(HttpStatusCode Status, string Text)> Api(object request, string token = "")
    {
      var response = await Send("/api", new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json"), token == "" ? Token : token);
      return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    // The JSON of a successful answer
    public async Task<JsonElement> Json(object request)
    {
      var (status, text) = await Api(request);
      Assert.True(status == HttpStatusCode.OK, text);
      return JsonDocument.Parse(text).RootElement;
    }

    /// <summary>
    /// Creates an object through Createobject and returns its GUID. Attributes go into TAttributes
    /// as given, so each one is an object with SysName and Value.
    /// </summary>
    public async Task<string> Create(string parent, string description, string objectDefName = "O_DOCUMENT", params object[] attributes)
    {
      var created = await Json(new { Mode = "Createobject", TObject = new { ObjectDefName = objectDefName, Parent = parent, Description = description, TAttributes = attributes } });
      return created.GetProperty("GUID").GetString();
    }

    // The attribute of that SysName in an answer's TAttributes
    public static JsonElement Attribute(JsonElement owner, string sysName) =>
      owner.GetProperty("TAttributes").EnumerateArray().Single(a => a.GetProperty("SysName").GetString() == sysName);

    public void Dispose() => Factory.Dispose();
  }
}
