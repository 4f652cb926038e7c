/*
 * Tests the file endpoints: multipart uploads to /api/files, the file modes posted as JSON to
 * /api, /api/files1, /api/files2 and GET /getfile, through one Host that xUnit shares among all
 * tests of the class. Every uploaded file holds "content of " plus its name, so a.txt holds
 * "content of a.txt" and any read-back can be predicted from the names. DocumentWith makes a fresh
 * object with files; FileNames, Zip and Text read the results back.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace TDMSAPI.Tests
{
  public class FileTests : IClassFixture<Host>
  {
    private readonly Host host;

    public FileTests(Host host)
    {
      this.host = host;
    }

    // POST /api/files with the form field "json" (when given) and the named files
    private async Task<(HttpStatusCode, string)> Upload(string json, params string[] names)
    {
      var form = new MultipartFormDataContent();
      if (json != null) form.Add(new StringContent(json), "json");
      // Each file is a part named "file" whose file name is the given name.
      foreach (string name in names) form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes("content of " + name)), "file", name);
      var response = await host.Send("/api/files", form, host.Token);
      return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    private async Task<string> DocumentWith(params string[] names)
    {
      string guid = await host.Create(Host.Root, "С файлами");
      // Doubled braces are literal braces in the interpolated string, giving
      // {"TObject":{"GUID":"..."}}.
      Assert.Equal((HttpStatusCode.OK, "Файлы успешно загружены"), await Upload($"{{\"TObject\":{{\"GUID\":\"{guid}\"}}}}", names));
      return guid;
    }

    private async Task<string[]> FileNames(string guid) =>
      (await host.Json(new { Mode = "Getobjectfiles", TObject = new { GUID = guid } })).EnumerateArray().Select(f => f.GetProperty("FileName").GetString()).ToArray();

    /// <summary>
    /// The whole answer body is read as a zip; a body that is not one makes the ZipArchive
    /// constructor throw.
    /// </summary>
    private async Task<ZipArchive> Zip(object request)
    {
      var response = await host.Send("/api", new StringContent(System.Text.Json.JsonSerializer.Serialize(request), Encoding.UTF8, "application/json"), host.Token);
      return new ZipArchive(new MemoryStream(await response.Content.ReadAsByteArrayAsync()));
    }

    private static string Text(ZipArchiveEntry entry) => new StreamReader(entry.Open()).ReadToEnd();

    /// <summary>
    /// Files go to the definition whose extension mask matches, a.txt to F_TEXT and b.pdf to F_PDF;
    /// c.png is skipped, yet the answer is 200 and names the file and the object type.
    /// </summary>
    [Fact]
    public async Task Upload_adds_files_that_a_file_definition_takes()
    {
      string guid = await host.Create(Host.Root, "С файлами");
      var (status, text) = await Upload($"{{\"TObject\":{{\"GUID\":\"{guid}\"}}}}", "a.txt", "b.pdf", "c.png");
      Assert.Equal(HttpStatusCode.OK, status);
      Assert.Equal("Файл:'c.png' не был загружен, данный тип файла не поддерживается типом объекта: 'Документ'", text);
      var files = await host.Json(new { Mode = "Getobjectfiles", TObject = new { GUID = guid } });
      Assert.Equal(new[] { "a.txt F_TEXT", "b.pdf F_PDF" }, files.EnumerateArray().Select(f => f.GetProperty("FileName") + " " + f.GetProperty("FileDefName")));

      // Without the json field the upload is 404.
      Assert.Equal((HttpStatusCode.NotFound, "В запросе не найден параметр 'json'"), await Upload(null, "a.txt"));
      Assert.Equal(HttpStatusCode.NotFound, (await Upload("{\"TObject\":{\"GUID\":\"{00000000-0000-0000-0000-000000000000}\"}}", "a.txt")).Item1);
    }

    /// <summary>
    /// Only the first uploaded file's bytes come back.
    /// </summary>
    [Fact]
    public async Task Getobjectfilebody_gives_the_first_files_bytes()
    {
      string guid = await DocumentWith("a.txt", "b.pdf");
      Assert.Equal((HttpStatusCode.OK, "content of a.txt"), await host.Api(new { Mode = "Getobjectfilebody", TObject = new { GUID = guid } }));
    }

    /// <summary>
    /// Expects USER_TEST as uploader of a file sent with host.Token, and the content as base64
    /// under FileContent.FileContents.
    /// </summary>
    [Fact]
    public async Task Getobjectfiles_describes_each_file_with_its_content()
    {
      string guid = await DocumentWith("a.txt");
      var file = (await host.Json(new { Mode = "Getobjectfiles", TObject = new { GUID = guid } })).EnumerateArray().Single();
      Assert.Equal("USER_TEST", file.GetProperty("UploadUser").GetString());
      Assert.EndsWith("a.txt", file.GetProperty("WorkFileName").GetString());
      Assert.False(string.IsNullOrEmpty(file.GetProperty("Handle").GetString()));
      // UploadTime is parsed as local time and only checked to be under a minute old.
      Assert.True(DateTime.Now - DateTime.Parse(file.GetProperty("UploadTime").GetString()) < TimeSpan.FromMinutes(1));
      Assert.Equal("content of a.txt", Encoding.UTF8.GetString(file.GetProperty("FileContent").GetProperty("FileContents").GetBytesFromBase64()));
    }

    /// <summary>
    /// No TFiles zips every file in upload order; TFiles limits the zip to the named ones, each
    /// entry named after its file.
    /// </summary>
    [Fact]
    public async Task Getobjectfilescontent_zips_all_or_the_named_files()
    {
      string guid = await DocumentWith("a.txt", "b.pdf");
      var all = await Zip(new { Mode = "Getobjectfilescontent", TObject = new { GUID = guid } });
      Assert.Equal(new[] { "content of a.txt", "content of b.pdf" }, all.Entries.Select(Text));
      var named = await Zip(new { Mode = "Getobjectfilescontent", TObject = new { GUID = guid, TFiles = new[] { new { FileName = "b.pdf" } } } });
      Assert.Equal("b.pdf", named.Entries.Single().Name);
      Assert.Equal("content of b.pdf", Text(named.Entries.Single()));
    }

    /// <summary>
    /// TFiles entries match by FileName or by FileDefName; no TFiles deletes every file.
    /// </summary>
    [Fact]
    public async Task Deletefiles_by_name_by_definition_or_all()
    {
      string guid = await DocumentWith("a.txt", "b.txt", "c.pdf");
      Assert.Equal((HttpStatusCode.OK, "Файл(ы) успешно удалены"), await host.Api(new { Mode = "Deletefiles", TObject = new { GUID = guid, TFiles = new[] { new { FileName = "b.txt" } } } }));
      Assert.Equal(new[] { "a.txt", "c.pdf" }, await FileNames(guid));
      var (status, text) = await host.Api(new { Mode = "Deletefiles", TObject = new { GUID = guid, TFiles = new[] { new { FileName = "b.txt" } } } });
      Assert.Equal(HttpStatusCode.BadRequest, status);
      Assert.StartsWith("Object reference not set", text);
      // F_PDF takes c.pdf, the only PDF.
      await host.Api(new { Mode = "Deletefiles", TObject = new { GUID = guid, TFiles = new[] { new { FileDefName = "F_PDF" } } } });
      Assert.Equal(new[] { "a.txt" }, await FileNames(guid));
      // A fresh object, so the empty list shows both of its files went.
      string other = await DocumentWith("a.txt", "c.pdf");
      await host.Api(new { Mode = "Deletefiles", TObject = new { GUID = other } });
      Assert.Empty(await FileNames(other));
    }

    /// <summary>
    /// Without a token files1 is 401 and writes nothing; with one it writes the posted bytes to a
    /// fixed folder under the posted name, which the test reads and then deletes.
    /// </summary>
    [Fact]
    public async Task Files1_saves_the_file_of_a_signed_in_user_under_the_name_the_code_builds()
    {
      // A fresh GUID in the name keeps a file left by an earlier run from passing the check; "N"
      // formats it as 32 hex digits without dashes.
      string name = $"upload{Guid.NewGuid():N}.txt", saved = @"C:\Users\user1\Downloads\111\" + name;
      MultipartFormDataContent Form() => new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes("saved")), "file", name } };
      Assert.Equal(HttpStatusCode.Unauthorized, (await host.Send("/api/files1", Form(), null)).StatusCode);
      Assert.False(File.Exists(saved));
      Assert.Equal(HttpStatusCode.OK, (await host.Send("/api/files1", Form(), host.Token)).StatusCode);
      Assert.Equal("saved", File.ReadAllText(saved));
      File.Delete(saved);
    }

    /// <summary>
    /// files2 answers 200 with an empty body, here with no token and "{}" as json.
    /// </summary>
    [Fact]
    public async Task Files2_answers_an_empty_body()
    {
      var response = await host.Send("/api/files2", new MultipartFormDataContent { { new StringContent("{}"), "json" } }, null);
      Assert.Equal(HttpStatusCode.OK, response.StatusCode);
      Assert.Empty(await response.Content.ReadAsByteArrayAsync());
    }

    /// <summary>
    /// 401 without a token; with a Bearer token the zip holds one entry, sample.txt, with the
    /// sample document's file text.
    /// </summary>
    [Fact]
    public async Task Getfile_zips_the_sample_documents_main_file_for_a_signed_in_user()
    {
      Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client.GetAsync("/getfile")).StatusCode);
      using var request = new HttpRequestMessage(HttpMethod.Get, "/getfile");
      request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", host.Token);
      var zip = new ZipArchive(await (await host.Client.SendAsync(request)).Content.ReadAsStreamAsync());
      Assert.Equal("sample.txt", zip.Entries.Single().Name);
      Assert.Equal("Пример содержимого файла", Text(zip.Entries.Single()));
    }
  }
}
