/*
 * Exposes a document-management application over HTTP. The main POST route reads a JSON request
 * whose Mode names one of this controller's public methods, normalizes its casing and invokes that
 * method by reflection. As a result most handlers take no parameters and instead read the request
 * from the jrequest field set just before the call. Separate routes cover multipart upload, an
 * about page, a redirect to the web client and a file download. A typical handler checks required
 * request properties through reflection, finds an object by GUID, reads or changes the
 * TDMSApplication model, calls SaveChanges and returns JSON text inside StatusCode, turning caught
 * exceptions into status 400 with message and stack trace. The Wrap* helpers convert model objects
 * into J* transfer types, UpdateUser applies incoming user data, and the later script and event
 * functions go through TryInvoke, which serializes with Newtonsoft and maps Exception404 to 404.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text;
using Newtonsoft.Json;
using System.IO.Compression;
using Microsoft.AspNetCore.Http.Metadata;
using DC=Tdms.Data.DataContext;
using System.Runtime.InteropServices;
using System.Reflection;
using Tdms;
using Tdms.Api;
using System.Text.Json;
using Tdms.Log;
using System.Dynamic;
using System.Reflection.Emit;
using System.Collections.Generic;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.Metadata;
using System.Net.Http.Json;
using System.Net.WebSockets;
using Microsoft.Extensions.Primitives;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http.Features;
using System.Net.Mime;
using Autofac.Features.GeneratedFactories;
using Microsoft.AspNetCore.Hosting;
using System.Data;
using System.Xml;
using System.Text.RegularExpressions;
using System.ComponentModel;
using TDMSAPI.JClass;
using System.Reflection.PortableExecutable;
using Microsoft.AspNetCore.Http;

namespace TDMSAPI
{
  public class TDMSAPIController : ControllerBase
  {
    /// <summary>
    /// Application model injected through the constructor; every handler reads and writes objects,
    /// users, queries and scripts through it.
    /// </summary>
    public TDMSApplication ThisApplication;
    public TDMSObject thisobject;
    /// <summary>
    /// Request body for the current call. Mastermethod and AddFiles assign it before handler code
    /// runs, and the reflectively invoked handlers read their inputs from here instead of from
    /// parameters.
    /// </summary>
    public JRequest jrequest;
    /// <summary>
    /// Working copy of jrequest.TObject; handlers assign it right after confirming TObject is
    /// present and then read GUID, Parent and the other fields from it.
    /// </summary>
    public JObject tobject;
    /// <summary>
    /// Working copy of jrequest.TUser, assigned by the user handlers before they check its fields.
    /// </summary>
    public JUser juser;
    private JObjects content;
    private object versiontype;
    /// <summary>
    /// Cache for the data context returned by the DC property; null until that property is first
    /// read.
    /// </summary>
    private DC? _DC;

    public ILogger Logger { get; set; }
    /// <summary>
    /// Scratch text for status and error bodies; handlers overwrite it just before the return that
    /// uses it, so it carries nothing from one call to the next that anything relies on.
    /// </summary>
    private string response = "";
    /// <summary>
    /// Receives the application from dependency injection and binds the logger named "TDMSAPI",
    /// which every handler in this class writes to.
    /// </summary>
    public TDMSAPIController(TDMSApplication application)
    {
      ThisApplication = application;
            Logger = LogManager.GetLogger("TDMSAPI");
    }

    /// <summary>
    /// Single POST entry point for almost all operations. The Mode value picks the handler by name,
    /// the handler reads the shared jrequest field, and whatever the handler returns becomes the
    /// HTTP response.
    /// </summary>
    [Authorize]
    [EnableCors("AllowAllOrigins")]
    [HttpPost]
    [Route("api")]
    public Object Mastermethod([FromBody] JRequest requestobject)
    {
            // Logs the caller's remote IP address at debug level before any request checks run.
            Logger.Debug(HttpContext.Connection.RemoteIpAddress.ToString());
            try
      {
        jrequest = requestobject;
        //Check parameters

        foreach (var s in new string[] { "Mode" })
        {
          // Reflective presence check: looks up the named property on the request type and rejects
          // a null value with 404. Only "Mode" is listed here, but adding a name to the array
          // extends the check; a name that is not a real property makes GetProperty return null
          // and the call throws into the 400 branch.
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "' ";
            return StatusCode(404, response);
          }
        }
        
        Logger.Debug(requestobject.Mode ?? "");
        // Lower-cases the mode so callers may use any casing; the next line then capitalizes the
        // first letter to match this class's method names.
        string thismethodname = jrequest.Mode.ToLower();
        // Builds the method name from the lower-cased mode: for example "GETOBJECT" or "getObject"
        // both become "Getobject". An empty Mode makes Substring throw, which ends in the 400
        // branch.
        thismethodname = thismethodname.Substring(0,1).ToUpper() + thismethodname.Substring(1,thismethodname.Length-1);
        Type typeInfo = this.GetType();
        // GetMethod by name alone searches public instance and static methods case-sensitively, so
        // only names in exactly this capitalized, otherwise lower-case form are found; if several
        // overloads shared a name it would throw AmbiguousMatchException.
        MethodInfo mi = typeInfo.GetMethod(thismethodname);

        // Contains is false when GetMethod returned null, so an unknown mode gives 404. Any public
        // method of this class whose name fits the normalized form qualifies, so a new handler
        // becomes reachable just by being public and named that way.
        if (!typeInfo.GetMethods().Contains(mi))
        {
          response = "Указанный метод в параметре '" + thismethodname + "' не найден";
          return StatusCode(404, response);
        }

        // Null arguments mean only parameterless methods can be called this way; a method that
        // takes parameters makes Invoke throw TargetParameterCountException, reported as 400.
        object[] args = null;
        // Exceptions that a handler does not catch itself come back wrapped in
        // TargetInvocationException, so the 400 text then starts with the wrapper's message rather
        // than the inner one.
        object o = mi.Invoke(this, args);
        // Passes the handler's result through unchanged: an ObjectResult, a FileContentResult or a
        // bare string, which ASP.NET then writes as the response.
        return o;

      }
                       catch (Exception ex)
      {
        // Error body is the exception message followed by its stack trace; the same text is logged
        // at Info level and returned with status 400.
        response = ex.Message + "\n" + ex.StackTrace;
                Logger.Info("Error: " + response);
        return StatusCode(400, response);
      }
    }

    /// <summary>
    /// Multipart upload route. The form field "json" carries a JRequest whose TObject.GUID names
    /// the target object; each uploaded file is copied to a new timestamped folder under WorkFolder
    /// and then attached to that object.
    /// </summary>
    [Authorize]
    [EnableCors("AllowAllOrigins")]
    [HttpPost]
    [DisableRequestSizeLimit]
        [Route("api/files")]
    public async Task<IActionResult> AddFiles(IFormCollection IForms)
    {
            Logger.Debug(HttpContext.Connection.RemoteIpAddress.ToString());
             
            Logger.Debug("AddFiles");
            try
      {
                // Reads the form through Request directly; the bound IForms parameter is not used
                // further.
                HttpRequest Req = Request;


                if (Req.Form==null)
                {
                    return StatusCode(404, "Отправлен некорректный запрос");
                }
                // The JSON part of the upload must arrive in a form field literally named "json";
                // without it the request is rejected before any file is written.
                if (!Req.Form.Keys.Contains("json"))
                {
                    return StatusCode(404, "В запросе не найден параметр 'json'");
                }
                // Deserializes the form field with System.Text.Json default options. If the field
                // holds the JSON literal null, jrequest becomes null and the following reflective
                // check throws, which is reported as 400.
                jrequest = System.Text.Json.JsonSerializer.Deserialize<JRequest>(Req.Form["json"]);

                
                //Check parameters

                foreach (var s in new string[] { "TObject" })
                {
                    if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
                    {
                        response = "В запросе не найден параметр '" + s + "'";
                        return StatusCode(404, response);
                    }
                }
                // From here on the object GUID is read from tobject; the next loop rejects a
                // request whose TObject has no GUID.
                tobject = jrequest.TObject;
                foreach (var s in new string[] { "GUID" })
                {
                    if ((tobject.GetType().GetProperty(s)).GetValue(tobject) == null)
                    {
                        response = "В запросе не найден параметр '" + s + "'";
                        return StatusCode(404, response);
                    }
                }

                // The target object must exist before anything is written to disk; an unknown GUID
                // ends the request with 404 and the GUID in the message.
                var CurObject = ThisApplication.GetObjectByGUID(tobject.GUID);
                if (CurObject == null) return StatusCode(404,"В системе не найден объект с GUID = " + tobject.GUID);
                // Collects one rejection sentence per file that could not be attached; if it is
                // still empty after the loop, a success message replaces it.
                string reason = "";

                if (Req.Form != null)
                {
                    DateTime dt= DateTime.Now;
                    
                    // One folder per request: WorkFolder, then the short date, an underscore and
                    // the long time with colons removed, e.g. a request at 14:05:09 gets a folder
                    // ending in "_140509". Both parts follow the server culture's formats, and two
                    // uploads in the same second share a folder.
                    string RootFolder = $@"{ThisApplication.WorkFolder}\{dt.ToShortDateString()}_{dt.ToLongTimeString().Replace(":","")}\";
                    DirectoryInfo dirInfo = new DirectoryInfo(RootFolder);
                    // DirectoryInfo.Create also creates any missing parent directories.
                    if (!dirInfo.Exists)
                        dirInfo.Create();
                    foreach (var file in Req.Form.Files)
                    {
                        bool accepted = false;
                        // Zero-length files are neither written nor attached; accepted stays
                        // false, so they are reported as not loaded.
                        if (file.Length > 0)
                        {
                            // Path.GetFileName drops any directory part of the client-supplied
                            // name so the copy lands directly in RootFolder; two files with the
                            // same name in one upload write to the same disk path.
                            var filePath = RootFolder + Path.GetFileName(file.FileName);

                            // FileMode.Create truncates an existing file of that name instead of
                            // failing.
                            using (Stream fileStream = new FileStream(filePath, FileMode.Create))
                            {
                                await file.CopyToAsync(fileStream);
                                fileStream.Dispose();
                            }
                            // Extension is taken from the lower-cased name and keeps its dot:
                            // "Report.PDF" gives ".pdf".
                            string ext = Path.GetExtension(file.FileName.ToLower());
                            foreach (var fd in CurObject.ObjectDef.FileDefs)
                            {
                                // A file definition accepts the file when its extension list,
                                // split on ';' or ',' and trimmed, contains "*" plus the
                                // extension: the list "*.PDF; *.doc" becomes ["*.pdf", "*.doc"]
                                // and accepts ".pdf". Definitions are tried in order and the first
                                // match wins.
                                if (fd.Extensions.ToLower().Split(';', ',').Select(e => e.Trim()).Contains("*" + ext)) 
                                {
                                    // Attaches the written disk copy to the object under the
                                    // matching definition's SysName, then updates and saves right
                                    // away. Each accepted file is therefore persisted before the
                                    // next one is processed, and an exception on a later file does
                                    // not undo earlier ones.
                                    var newFile = CurObject.Files.Create(fd.SysName, filePath);

                                    CurObject.Update();
                                    ThisApplication.SaveChanges();
                                    accepted = true;
                                    break;
                                }
                            }
                            
                        }
                        // Rejection sentences are appended with no separator, so several rejected
                        // files produce one run-on string.
                        if (!accepted)
                            reason += $"Файл:'{file.FileName}' не был загружен, данный тип файла не поддерживается типом объекта: '{CurObject.ObjectDef.Description}'";

                    }

                    if (reason=="")
                        reason = "Файлы успешно загружены";
                }
                else
                {
                    reason = "Отправлен некоррекный запрос";
                }


                // Answers 200 even when some or all files were rejected; the reason text is the
                // only place the outcome shows.
                return StatusCode(200, reason);
            }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
                Logger.Info("Error: " + response);
        return StatusCode(400, response);
      }
    }

    /// <summary>
    /// Accepts a single form file and writes it under its own file name into a fixed local folder,
    /// replacing any file of that name there. Nothing is attached to the document model.
    /// </summary>
    [Authorize]
    [HttpPost]
    [DisableRequestSizeLimit]
    [Route("api/files1")]
    public IActionResult PostFiles1(IFormFile file)
    {
      Logger.Info(file.FileName);
      using (FileStream f=new FileStream(@"C:\Users\user1\Downloads\111\" + Path.GetFileName(file.FileName), FileMode.Create))
      {
        file.CopyTo(f);
      }
         
      return Ok();
    }

    [HttpPost]
    [DisableRequestSizeLimit]
    [Route("api/files2")]
    public async Task<IActionResult> PostFiles2(IFormCollection IForms)
    {

      // Reads the "json" form field from Request; the bound IForms parameter is not used.
      var Req = Request;
      var jsonString = Req.Form["json"];

            // Logs the raw json field and answers with an empty result; nothing is parsed or
            // stored.
            Logger.Info(jsonString);


      return new EmptyResult();
    }


    /// <summary>
    /// GET route that reports service information as indented JSON text.
    /// </summary>
    [Route("api/about")]
        [HttpGet]
        public Object About()
        {
            // The version string is a literal, and releaseDate is the server's current date at
            // call time, not a build date. userGUID carries the current user's Description, and
            // apiVersion comes from ThisApplication.GetVersion.
            var about=new
            {
             version="7.2.6",
             releaseDate=DateTime.Now.ToString("yyyy-MM-dd"),
             infoSystem=ThisApplication.ApplicationName,
             userGUID=ThisApplication.CurrentUser.Description.ToString(),
             serverName=ThisApplication.ServerName,
             databaseType=ThisApplication.DatabaseType,
             apiVersion=ThisApplication.GetVersion(versiontype)
            };
            var options = new JsonSerializerOptions
            {
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
                WriteIndented = true
            };
            string json = System.Text.Json.JsonSerializer.Serialize(about, options);

            // The JSON is already a string, so it is handed to StatusCode as a string body rather
            // than as an object for ASP.NET to serialize.
            return StatusCode(200, json);  
        }

    public Object Getobjectfilescontent()
    {
      // Returns the object's files as a single "archive.zip": every file when TObject.TFiles is
      // null, otherwise only those whose names are listed and present. When the object is not
      // found, a bare string is returned, which ASP.NET sends with status 200.
      try
      {
        // ACTION

        //Check parameters
        foreach (var s in new string[] { "TObject" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        tobject = jrequest.TObject;
        foreach (var s in new string[] { "GUID" })
        {
          if ((tobject.GetType().GetProperty(s)).GetValue(tobject) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        TDMSObject curObject = ThisApplication.GetObjectByGUID(tobject.GUID);
        if (curObject == null) return "В системе не найден объект с GUID = " + tobject.GUID;

        if (tobject.TFiles == null)
        {
          using (var memoryStream = new MemoryStream())
          {
            // leaveOpen true keeps the MemoryStream usable after the archive is disposed.
            // Disposing the archive is what writes the zip's central directory, so ToArray must
            // run after the inner using block closes, not inside it.
            using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
            {
              foreach (TDMSFile file in curObject.Files)
              {
                // The "as" cast yields null when Data is not a byte array; Write then throws and
                // the client gets 400.
                var FileData = file.Data as byte[];

                // Create the zip archive entry
                var zipEntry = archive.CreateEntry (file.FileName);

                // Write the file data to the zip archive entry
                using (var entryStream = zipEntry.Open())
                {
                  entryStream.Write(FileData);
                }
              }
            }
             
      // Reached after the archive is disposed, so the byte array is a complete zip; the
      // FileContentResult below sends it with a fixed download name.
      var File = memoryStream.ToArray();


            var result = new FileContentResult (File, "application/octet-stream"){FileDownloadName = "archive.zip"} ;


            return result;
          }

                }
        else
        {
          using (var memoryStream = new MemoryStream())
          {
            using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
            {
              
              // Requested names are matched against the object's files with Files.Has; names the
              // object lacks are skipped silently, so the archive can end up with no entries.
              JFile[] tfiles=tobject.TFiles;
              foreach(JFile tfile in tfiles)
              {
                if (curObject.Files.Has(tfile.FileName))
                { 
                  TDMSFile file = curObject.Files[tfile.FileName];
                  var FileData = file.Data as byte[];

                  // Create the zip archive entry
                  var zipEntry = archive.CreateEntry(file.FileName);

                  // Write the file data to the zip archive entry
                  using (var entryStream = zipEntry.Open())
                  {
                    entryStream.Write(FileData);
                  }
                }
              }
            }

            var File = memoryStream.ToArray();


            var result = new FileContentResult (File, "application/octet-stream"){FileDownloadName = "archive.zip"} ;


            return result;
          }
        }

      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
        return StatusCode(400, response);
      }
    }

    public Object Getobject()
    {
      // Returns one object in the full WrapObject form as indented JSON, after logging the current
      // user's type at Info level.
      try
      {
                Logger.Info(ThisApplication.CurrentUser.Type.ToString());
        //Check parameters
        foreach (var s in new string[] { "TObject" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        tobject = jrequest.TObject;
        foreach (var s in new string[] { "GUID" })
        {
          if ((tobject.GetType().GetProperty(s)).GetValue(tobject) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        TDMSObject curObject = ThisApplication.GetObjectByGUID(tobject.GUID);
        // An unknown GUID returns a bare string, which ASP.NET sends with status 200 rather than
        // 404.
        if (curObject == null) return "В системе не найден объект с GUID = " + tobject.GUID;

        var options = new JsonSerializerOptions
        {
          Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
          WriteIndented = true
        };
        // WrapObject looks the object up again by GUID and returns either a JObject or an error
        // string; either one is serialized, so a failure inside it shows up as a JSON string with
        // status 200.
        string json = System.Text.Json.JsonSerializer.Serialize(WrapObject(tobject.GUID), options);


        return StatusCode(200, json);
      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
        return StatusCode(400, response);
      }
    }

    public Object Getgroups()
    {
      try
      {
        // Projects every group of the application to its SysName and Description; no request
        // fields are read.
        JGroup[] groups = ThisApplication.Groups.Select(g => new JGroup() { SysName = g.SysName, Description = g.Description }).ToArray();
        var options = new JsonSerializerOptions
        {
          Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
          WriteIndented = true
        };
        string json = System.Text.Json.JsonSerializer.Serialize(groups, options);
        return StatusCode(200, json);
      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
        return StatusCode(400, response);
      }
    }

    public Object Getquerysheet()
    {
      // Runs the stored query named by Submode with the given Parameters and returns its sheet as
      // an array of rows, each row a dictionary from column name to cell text.
      try
      {

        // Check parameters
        foreach (var s in new string[] { "Parameters", "Submode" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        // Parameters must be present, but an empty array is allowed and leaves the query's
        // parameters as they are.
        JParam[] jparams = jrequest.Parameters;

        // Stored queries are looked up by their identifier in Submode; no match gives 404.
        TDMSQuery? query = ThisApplication.Queries[jrequest.Submode];
        if (query == null) { response = "В системе не найдена выборка с идентификатором " + jrequest.Submode; return StatusCode(404, response); }
        
        // Each request parameter is applied to the query by name before the sheet is read, because
        // reading Sheet is what runs the query.
        jparams.ForEach(p => query.SetParameter(p.Name, p.Value));
        
        TDMSSheet sheet=query.Sheet;

        // Column names are read once and reused for every row. If two columns share a name, the
        // later column's value overwrites the earlier one in each row dictionary.
        var columns = new string[sheet.ColumnsCount];
        for (int i = 0; i < sheet.ColumnsCount; i++)
        {
          columns[i] = sheet.GetColumnName(i);
        }

        // For a sheet with columns "A","B" and two rows, the output is
        // [{"A":…,"B":…},{"A":…,"B":…}]; a sheet with no rows gives [].
        Dictionary<string,string>[] allrows = new Dictionary<string, string>[sheet.RowsCount];
        for (int i = 0; i <= sheet.RowsCount - 1; i++)
        {
          Dictionary<string, string> row = new Dictionary<string, string>();
          for (int j = 0; j <= sheet.ColumnsCount - 1; j++)
          {
            // Cells are turned into text with ToString; null cells stay null and serialize as JSON
            // null.
            row[columns[j]] = sheet.GetCellValue(i, j)?.ToString();
          }
          allrows[i] = row;
        }

        var options = new JsonSerializerOptions
        {
          Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
          WriteIndented = true
        };

        string json = System.Text.Json.JsonSerializer.Serialize(allrows, options);
        return StatusCode(200, json);
      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
        return StatusCode(400, response);
      }
    }

    public Object Getqueryobjects()
    {
      // Runs the stored query named by Submode and returns its objects. TFlag selects the full
      // WrapObject form for each object, otherwise a short summary; a query with no objects
      // returns an empty JSON array.
      try
      {

        // Check parameters
        foreach (var s in new string[] { "Parameters", "Submode" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }

        JParam[] jparams = jrequest.Parameters;
        TDMSQuery? VQuery = ThisApplication.Queries[jrequest.Submode];
        if (VQuery == null) { response = "В системе не найдена выборка с идентификатором " + jrequest.Submode; return StatusCode(404, response); }

        jparams.ForEach(p => VQuery.SetParameter(p.Name, p.Value));

        // Queries flagged for system-administrator permissions switch the application into
        // sysadmin mode before their objects are read.
        if (VQuery.InternalObject.IsSysAdminPermissions) // Выборка для системной выборки
        {
          ThisApplication.SysAdminModeOn();
        }

        var options = new JsonSerializerOptions
        {
          Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
          WriteIndented = true
        };


        var objects = new JObjects();
        var result = new JContent();

        // Default answer: an empty string array serialized to "[]", returned when the query yields
        // no objects.
        string[] emplist = new string[] { };
        string json = System.Text.Json.JsonSerializer.Serialize(emplist, options);
        if (VQuery.Objects.Count>0)
        {
          if (jrequest.TFlag)
          {
            objects.TObjects = new JObject[VQuery.Objects.Count]; var i = 0;
            foreach (TDMSObject ob in VQuery.Objects)
            {
              // The cast throws InvalidCastException when WrapObject returned its error string
              // instead of a JObject, and the catch turns that into 400.
              objects.TObjects[i] = (JObject)WrapObject(ob.GUID);
              i++;
            }
            options = new JsonSerializerOptions
            {
              Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
              WriteIndented = true
            };
            json = System.Text.Json.JsonSerializer.Serialize(objects, options);
            return StatusCode(200, json);
          }
          else
          {

            // Short form keeps only Description, GUID, ObjectDefName, ActiveVersion and StatusName
            // per object.
            result = new JContent(); result.TContent = new JShortObject[VQuery.Objects.Count]; var i = 0;
            foreach (TDMSObject obj in VQuery.Objects)
            {
              result.TContent[i] = new JShortObject()
              {
                Description = obj.Description,
                GUID = obj.GUID,
                ObjectDefName = obj.ObjectDefName,
                ActiveVersion = obj.ActiveVersion,
                StatusName = obj.StatusName,

              };
              i++;
            }
            options = new JsonSerializerOptions
            {
              Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
              WriteIndented = true
            };
            json = System.Text.Json.JsonSerializer.Serialize(result, options);
            return StatusCode(200, json);
          }
        }
        return StatusCode(200, json);
      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
        return StatusCode(400, response);
      }
    }

    public Object Getobjectactiveversion()
    {
      // Returns the active version of an object in the WrapObject form. The object may be
      // identified by GUID or, failing that, by ObjectGuid; GUID is checked first.
      try
      {
        // ACTION

        //Check parameters
        foreach (var s in new string[] { "TObject" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        tobject = jrequest.TObject;

        TDMSObject curObject;

        // GUID present: it alone decides, and a miss returns a bare string with status 200.
        if ((tobject.GetType().GetProperty("GUID")).GetValue(tobject) != null)
        {
          curObject = ThisApplication.GetObjectByGUID(tobject.GUID);
          if (curObject == null) return "В системе не найден объект с GUID = " + tobject.GUID;
        }
        else if ((tobject.GetType().GetProperty("ObjectGuid")).GetValue(tobject) != null)
        {
          // ObjectGuid path: searches the data context's object records for a matching ObjectGuid
          // and then loads the application object through that record's Handle.
          var t_object = ThisApplication.Context.Data.Objects.FirstOrDefault(o => o.ObjectGuid == tobject.ObjectGuid);
          if (t_object == null) return "В системе не найден объект с ObjectGuid = " + tobject.ObjectGuid;
          curObject = ThisApplication.GetObjectByHandle(t_object.Handle);
        }
        else
        {
          response = "В запросе не найдены параметры: GUID, ObjectGuid";
          return StatusCode(404, response);
        }


        // Reached with null only on the ObjectGuid path, when the record exists but no object
        // comes back for its handle; the message then shows the ObjectGuid value.
        if (curObject == null)
        {
          response = "В системе не найден объект с GUID = " + tobject.ObjectGuid;
          return StatusCode(404, response);
        }
        var options = new JsonSerializerOptions
        {
          Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
          WriteIndented = true
        };
        string json = "";

        // An object without an active version answers 404 with an English message, unlike the
        // Russian messages elsewhere.
        if (curObject.Versions.Active != null)
        {
            json = System.Text.Json.JsonSerializer.Serialize(WrapObject(curObject.Versions.Active.GUID), options);
            return StatusCode(200, json);
        }

        return StatusCode(404, "Object not found or you have no access");
      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
        return StatusCode(400, response);
      }
    }

    public Object Createobject()
    {
      // Creates a child object of type ObjectDefName under the object whose GUID is in
      // TObject.Parent. It runs the global script hooks around filling values, saves, and returns
      // the new object in WrapObject form.
      try
      {
        // ACTION

        //Check parameters

        foreach (var s in new string[] { "TObject" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        tobject = jrequest.TObject;

        foreach (var s in new string[] { "ObjectDefName" })
        {
          if ((tobject.GetType().GetProperty(s)).GetValue(tobject) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }


        // The parent is looked up by tobject.Parent, not by GUID; a missing parent gives 404
        // before anything is created.
        TDMSObject curObject = ThisApplication.GetObjectByGUID(tobject.Parent);
        if (curObject == null)
        {
          response = "В системе не найден объект-родитель с GUID ='" + tobject.Parent + "'";
          return StatusCode(404, response);
        }

        // New object comes from the parent's Objects collection, so it is created already inside
        // that parent.
        TDMSObject newObject = curObject.Objects.Create(tobject.ObjectDefName); //Создаем объект


        // Object_BeforeCreate receives the new object and its parent before any request value is
        // applied. The attribute rules below only fill references that are still null, so values
        // this script sets win over the request.
        ThisApplication.ExecuteScript("SCRIPT_GLOBAL", "Object_BeforeCreate", newObject, curObject, null);

        //Проставляем все значения из реквеста
        foreach (System.Reflection.PropertyInfo property in tobject.GetType().GetProperties().Where(p => !Attribute.IsDefined(p, typeof(ReadOnlyAttribute))))
        {
          var value = tobject.GetType().GetProperty(property.Name).GetValue(tobject);

          if (value != null)
          {
            newObject.GetType().GetProperty(property.Name).SetValue(newObject, value.ToString());
          }

        }

        //Проставляем все значения из реквеста
        if (tobject.TAttributes != null)
        foreach (JAttribute attr in tobject.TAttributes)
        { 
          // Attributes the new object's type does not define are skipped without a message.
          if (newObject.Attributes.Has(attr.SysName))
          {
            var CurAttr = newObject.Attributes[attr.SysName];
            switch (CurAttr.Type)
            {
              case TDMSDataType.tdmObjectTypeTable:
                // An empty value clears the attribute. Otherwise the value is taken as an object
                // GUID, and the referenced object is set only when the attribute is still null.
                if (string.IsNullOrEmpty(attr.Value.ToString())) { newObject.Attributes[attr.SysName].Value = ""; break; }
                TDMSObject ObjectFM = ThisApplication.GetObjectByGUID(attr.Value.ToString());
                if (CurAttr.Value == null) CurAttr.Value = ObjectFM;
                break;

              case TDMSDataType.tdmUserTypeTable:
                if (string.IsNullOrEmpty(attr.Value.ToString())) { newObject.Attributes[attr.SysName].Value = ""; break; }
                // First throws when no user has that SysName, ending the request with 400 before
                // SaveChanges runs.
                TDMSUser userFM = ThisApplication.Users.Where(user => user.SysName == attr.Value.ToString()).First();
                if (CurAttr.Value == null) CurAttr.Value = userFM;
                break;

              // Dates are only validated: TryParse uses the server culture, and the original value
              // is stored, not the parsed DateTime. An unparsable value returns 400 in the middle
              // of the loop, before SaveChanges.
              case TDMSDataType.tdmDateTime:
                if (!string.IsNullOrEmpty(attr.Value.ToString()))
                {
                  DateTime dt2;
                  if (!DateTime.TryParse(attr.Value.ToString(), out dt2))
                  {
                    response = "В атрибуте '" + attr.SysName + "' формат даты должен соответствовать: ДД.ММ.ГГГ ЧЧ:ММ:СС";
                    return StatusCode(400, response);
                    
                  }

                }
                newObject.Attributes[attr.SysName].Value = attr.Value;
                break;
              // Classifier and storage-type attributes both take a classifier SysId and resolve it
              // with FindBySysId; like the other references, the value is set only when the
              // attribute is still null.
              case TDMSDataType.tdmClassifier:
              case TDMSDataType.tdmStorageType:
                if (string.IsNullOrEmpty(attr.Value.ToString())) { newObject.Attributes[attr.SysName].Value = ""; break; }
                TDMSClassifier classifier = ThisApplication.Classifiers.FindBySysId(attr.Value.ToString());
                if (CurAttr.Value == null) CurAttr.Value = classifier;
                break;

              // Table attribute: every existing row is removed and rebuilt from TTableRows, so the
              // request must send the full table. Each cell follows the same per-type rules as
              // top-level attributes.
              case TDMSDataType.tdmObjectTypeTableMultiple:
                TDMSTableAttribute CurTableAttribute = CurAttr.Rows;
                CurTableAttribute.RemoveAll();
                foreach (JTableRow row in attr.TTableRows)
                {
                  TDMSTableAttributeRow newrow = CurTableAttribute.Create();
                  foreach (JAttribute att in row.TAttributes)
                  {
                    // Cells are addressed by SysName within the new row's attributes, without the
                    // Has check used at the top level.
                    TDMSAttribute CurTAttribute = newrow.Attributes[att.SysName];
                    switch (CurTAttribute.Type)
                    {
                      case TDMSDataType.tdmObjectTypeTable:
                        if (string.IsNullOrEmpty(att.Value.ToString())) { newrow.Attributes[att.SysName].Value = ""; break; }
                        TDMSObject ObjectFMT = ThisApplication.GetObjectByGUID(att.Value.ToString());
                        if (CurTAttribute.Value == null) CurTAttribute.Value = ObjectFMT;
                        break;

                      case TDMSDataType.tdmUserTypeTable:
                        if (string.IsNullOrEmpty(att.Value.ToString())) { newrow.Attributes[att.SysName].Value = ""; break; }
                        TDMSUser userFMT = ThisApplication.Users.Where(user => user.SysName == att.Value.ToString()).First();
                        if (CurTAttribute.Value == null) CurTAttribute.Value = userFMT;
                        break;

                      case TDMSDataType.tdmDateTime:
                        if (!string.IsNullOrEmpty(att.Value.ToString()))
                        {
                          DateTime dt3;
                          if (!DateTime.TryParse(att.Value.ToString(), out dt3))
                          {
                            // The error names the outer table attribute, not the cell that failed.
                            response = "В атрибуте '" + attr.SysName + "' формат даты должен соответствовать: ДД.ММ.ГГГ ЧЧ:ММ:СС";
                            return StatusCode(400, response);
                    
                          }

                        }
                        newrow.Attributes[att.SysName].Value = att.Value;
                        break;
                      // Only tdmClassifier is resolved through FindBySysId inside rows; a
                      // tdmStorageType cell falls through to the default branch and receives the
                      // raw value.
                      case TDMSDataType.tdmClassifier:
                        if (string.IsNullOrEmpty(att.Value.ToString())) { newrow.Attributes[att.SysName].Value = ""; break; }
                        TDMSClassifier t_classifier = ThisApplication.Classifiers.FindBySysId(att.Value.ToString());
                        if (CurTAttribute.Value == null) CurTAttribute.Value = t_classifier;
                        break;

                      case TDMSDataType.tdmObjectTypeTableMultiple:
                        // continue inside the switch moves on to the next cell, so nested tables
                        // in a row are left unchanged.
                        continue;

                      default:
                        newrow.Attributes[att.SysName].Value = att.Value;
                        break;
                    }
                  }
                }
                break;

              // Any other type, such as strings or numbers, receives the request value as it is.
              default:
                newObject.Attributes[attr.SysName].Value = attr.Value;
                break;
            }

          }
        }

        // Object_Created runs after all values are set and before SaveChanges, so changes the
        // script makes are saved in the same call.
        ThisApplication.ExecuteScript("SCRIPT_GLOBAL", "Object_Created", newObject, curObject, null);
        ThisApplication.SaveChanges();
        var options = new JsonSerializerOptions
        {
          Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
          WriteIndented = true
        };
        // Response describes the new object as WrapObject reports it after the save.
        string json = System.Text.Json.JsonSerializer.Serialize(WrapObject(newObject.GUID), options);
        // END
        return StatusCode(200, json);
      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
                Logger.Info("Error: " + response);
        return StatusCode(400, response);
      }
    }

    public Object Editobject()
    {
      // Updates one existing object. Scalar properties are copied as in Createobject, but
      // top-level reference attributes are overwritten unconditionally instead of only when null.
      // Changes are saved once at the end and the answer is "OK".
      try
      {

        // Check parameters

        foreach (var p in new string[] { "TObject" })
        { if ((jrequest.GetType().GetProperty(p)).GetValue(jrequest) == null) { response = "В запросе не найден параметр '" + p + "'"; return StatusCode(404, response); } }

        tobject = jrequest.TObject;

        foreach (var p in new string[] { "GUID" })
        { if ((tobject.GetType().GetProperty(p)).GetValue(tobject) == null) return StatusCode(404, "В запросе не найден параметр '" + p + "'"); }

        // Looks the object up by GUID and answers 404 when it does not exist, before any property
        // is touched.
        TDMSObject t_object = ThisApplication.GetObjectByGUID(tobject.GUID);
        if (t_object == null) return StatusCode(404, "В системе не найден объект с GUID ='" + tobject.GUID + "'");


        //Проставляем все значения из реквеста
        foreach (System.Reflection.PropertyInfo property in tobject.GetType().GetProperties().Where(p => !Attribute.IsDefined(p, typeof(ReadOnlyAttribute))))
        {
          var value = tobject.GetType().GetProperty(property.Name).GetValue(tobject);

          if (value != null)
          {
            t_object.GetType().GetProperty(property.Name).SetValue(t_object, value.ToString());
          }
        }

        if (tobject.TAttributes != null)
        {
          foreach (JAttribute attr in tobject.TAttributes)
          {
            if (t_object.Attributes.Has(attr.SysName))
            {
              var t_att = t_object.Attributes[attr.SysName];
              switch (t_att.Type)
              {
                case TDMSDataType.tdmObjectTypeTable:
                  if (string.IsNullOrEmpty(attr.Value.ToString())) { t_object.Attributes[attr.SysName].Value = ""; break; }
                  TDMSObject ObjectFM = ThisApplication.GetObjectByGUID(attr.Value.ToString());
                  // Overwrites the reference whether or not it was set. An empty value clears it;
                  // a GUID that matches nothing sets it to null.
                  t_att.Value = ObjectFM;
                  break;

                case TDMSDataType.tdmUserTypeTable:
                  if (string.IsNullOrEmpty(attr.Value.ToString())) { t_object.Attributes[attr.SysName].Value = ""; break; }
                  // First throws for an unknown user SysName, so the edit stops with 400 before
                  // SaveChanges.
                  TDMSUser userFM = ThisApplication.Users.Where(user => user.SysName == attr.Value.ToString()).First();
                  t_att.Value = userFM;
                  break;

                case TDMSDataType.tdmDateTime:
                  if (!string.IsNullOrEmpty(attr.Value.ToString()))
                  {
                    DateTime dt1;
                    if (!DateTime.TryParse(attr.Value.ToString(), out dt1))
                    {
                      response = "В атрибуте '" + attr.SysName + "' формат даты должен соответствовать: ДД.ММ.ГГГ ЧЧ:ММ:СС";
                      return StatusCode(400, response);
                    }
                  }
                  t_object.Attributes[attr.SysName].Value = attr.Value;
                  break;
                case TDMSDataType.tdmClassifier:
                case TDMSDataType.tdmStorageType:
                  if (string.IsNullOrEmpty(attr.Value.ToString())) { t_object.Attributes[attr.SysName].Value = ""; break; }
                  TDMSClassifier classifier = ThisApplication.Classifiers.FindBySysId(attr.Value.ToString());
                  t_att.Value = classifier;
                  break;

                case TDMSDataType.tdmObjectTypeTableMultiple:
                  // Rows are replaced wholesale; inside the fresh rows the fill-only-when-null
                  // checks still apply to each cell.
                  TDMSTableAttribute CurTAttributeM = t_att.Rows;
                  CurTAttributeM.RemoveAll();
                  foreach (JTableRow row in attr.TTableRows)
                  {
                    TDMSTableAttributeRow newrow = CurTAttributeM.Create();
                    foreach (JAttribute at in row.TAttributes)
                    {
                      TDMSAttribute CurTAttribute = newrow.Attributes[at.SysName];
                      switch (CurTAttribute.Type)
                      {
                        case TDMSDataType.tdmObjectTypeTable:
                          if (string.IsNullOrEmpty(at.Value.ToString())) { newrow.Attributes[at.SysName].Value = ""; break; }
                          TDMSObject ObjectFMT = ThisApplication.GetObjectByGUID(at.Value.ToString());
                          if (CurTAttribute.Value == null) CurTAttribute.Value = ObjectFMT;
                          break;
                        case TDMSDataType.tdmUserTypeTable:
                          if (string.IsNullOrEmpty(at.Value.ToString())) { newrow.Attributes[at.SysName].Value = ""; break; }
                          TDMSUser userFMT = ThisApplication.Users.Where(user => user.SysName == at.Value.ToString()).First();
                          if (CurTAttribute.Value == null) CurTAttribute.Value = userFMT;
                          break;
                        case TDMSDataType.tdmDateTime:
                          if (!string.IsNullOrEmpty(at.Value.ToString()))
                          {
                            DateTime dt2;
                            if (!DateTime.TryParse(at.Value.ToString(), out dt2))
                            {
                              response = "В атрибуте '" + attr.SysName + "' формат даты должен соответствовать: ДД.ММ.ГГГ ЧЧ:ММ:СС";
                              return StatusCode(400, response);
                            }
                          }
                          newrow.Attributes[at.SysName].Value = at.Value;
                          break;
                        case TDMSDataType.tdmClassifier:
                          if (string.IsNullOrEmpty(at.Value.ToString())) { newrow.Attributes[at.SysName].Value = ""; break; }
                          TDMSClassifier t_classifier = ThisApplication.Classifiers.FindBySysId(at.Value.ToString());
                          if (CurTAttribute.Value == null) CurTAttribute.Value = t_classifier;
                          break;

                        case TDMSDataType.tdmObjectTypeTableMultiple:
                          continue;

                        default:
                          newrow.Attributes[at.SysName].Value = at.Value;
                          break;
                      }
                    }
                  }
                  break;

                default:
                  t_object.Attributes[attr.SysName].Value = attr.Value;
                  break;
              }

            }
          }
        }


        // A single SaveChanges covers every property and attribute change. The early 400 and 404
        // returns above happen before it.
        ThisApplication.SaveChanges();

        return StatusCode(200, "OK");
      }
      catch (Exception ex)
      {
        return StatusCode(400, ex.Message + "\n" + ex.StackTrace);
      }
    }

    public Object Editobjects()
    {
      // Bulk form of Editobject for jrequest.TObjects. Each object is checked and edited in turn,
      // and one SaveChanges at the end covers them all.
      try
      {

        // Check parameters

        foreach (var p in new string[] { "TObjects" })
        { if ((jrequest.GetType().GetProperty(p)).GetValue(jrequest) == null) { response = "В запросе не найден параметр '" + p + "'"; return StatusCode(404, response); } }

        foreach (JObject jobject in jrequest.TObjects)
        {
          foreach (var p in new string[] { "GUID" })
          { if ((jobject.GetType().GetProperty(p)).GetValue(jobject) == null) return StatusCode(404, "В запросе не найден параметр 'GUID'"); }

          string t_guid = jobject.GUID.ToString();
          TDMSObject t_object = ThisApplication.GetObjectByGUID(t_guid);
          if (t_object == null) return StatusCode(404, "В системе не найден объект с GUID ='" + t_guid + "'");


          //Проставляем все значения из реквеста
          foreach (System.Reflection.PropertyInfo property in jobject.GetType().GetProperties().Where(p => !Attribute.IsDefined(p, typeof(ReadOnlyAttribute))))
          {
            var value = jobject.GetType().GetProperty(property.Name).GetValue(jobject);

            if (value != null)
            {
              t_object.GetType().GetProperty(property.Name).SetValue(t_object, value.ToString());
            }
          }


          if (jobject.TAttributes != null)
          {
            foreach (JAttribute attr in jobject.TAttributes)
            {
              if (t_object.Attributes.Has(attr.SysName))
              {
                var t_att = t_object.Attributes[attr.SysName];
                switch (t_att.Type)
                {
                  case TDMSDataType.tdmObjectTypeTable:
                    if (string.IsNullOrEmpty(attr.Value.ToString())) { t_object.Attributes[attr.SysName].Value = ""; break; }
                    TDMSObject ObjectFM = ThisApplication.GetObjectByGUID(attr.Value.ToString());
                    t_att.Value = ObjectFM;
                    break;

                  case TDMSDataType.tdmUserTypeTable:
                    if (string.IsNullOrEmpty(attr.Value.ToString())) { t_object.Attributes[attr.SysName].Value = ""; break; }
                    // Here an unknown user SysName sets the attribute to null, because
                    // FirstOrDefault is used instead of First.
                    TDMSUser userFM = ThisApplication.Users.FirstOrDefault(user => user.SysName == attr.Value.ToString());
                    t_att.Value = userFM;
                    break;

                  case TDMSDataType.tdmDateTime:
                    if (!string.IsNullOrEmpty(attr.Value.ToString()))
                    {
                      DateTime dt1;
                      if (!DateTime.TryParse(attr.Value.ToString(), out dt1))
                      {
                        return StatusCode(400, "В атрибуте '" + attr.SysName + "' формат даты должен соответствовать: ДД.ММ.ГГГ ЧЧ:ММ:СС");
                      }
                    }
                    t_object.Attributes[attr.SysName].Value = attr.Value;
                    break;
                  // At this level only tdmClassifier is resolved through FindBySysId;
                  // tdmStorageType attributes take the default branch and receive the raw value.
                  case TDMSDataType.tdmClassifier:
                    if (string.IsNullOrEmpty(attr.Value.ToString())) { t_object.Attributes[attr.SysName].Value = ""; break; }
                    TDMSClassifier classifier = ThisApplication.Classifiers.FindBySysId(attr.Value.ToString());
                    t_att.Value = classifier;
                    break;

                  case TDMSDataType.tdmObjectTypeTableMultiple:
                    TDMSTableAttribute CurTAttributeM = t_att.Rows;
                    CurTAttributeM.RemoveAll();

                    foreach (JTableRow row in attr.TTableRows)
                    {
                      TDMSTableAttributeRow newrow = CurTAttributeM.Create();
                      foreach (JAttribute at in row.TAttributes)
                      {
                        TDMSAttribute CurTAttribute = newrow.Attributes[at.SysName];
                        switch (CurTAttribute.Type)
                        {
                          case TDMSDataType.tdmObjectTypeTable:
                            if (string.IsNullOrEmpty(at.Value.ToString())) { newrow.Attributes[at.SysName].Value = ""; break; }
                            TDMSObject ObjectFMT = ThisApplication.GetObjectByGUID(at.Value.ToString());
                            if (CurTAttribute.Value == null) CurTAttribute.Value = ObjectFMT;
                            break;

                          case TDMSDataType.tdmUserTypeTable:
                            if (string.IsNullOrEmpty(at.Value.ToString())) { newrow.Attributes[at.SysName].Value = ""; break; }
                            TDMSUser userFMT = ThisApplication.Users.FirstOrDefault(user => user.SysName == at.Value.ToString());
                            if (CurTAttribute.Value == null) CurTAttribute.Value = userFMT;
                            break;

                          case TDMSDataType.tdmDateTime:
                            if (!string.IsNullOrEmpty(at.Value.ToString()))
                            {
                              DateTime dt2;
                              if (!DateTime.TryParse(at.Value.ToString(), out dt2))
                              {
                                return StatusCode(400, "В атрибуте '" + attr.SysName + "' формат даты должен соответствовать: ДД.ММ.ГГГ ЧЧ:ММ:СС");
                              }
                            }
                            newrow.Attributes[at.SysName].Value = at.Value;
                            break;
                          case TDMSDataType.tdmClassifier:
                            if (string.IsNullOrEmpty(at.Value.ToString())) { newrow.Attributes[at.SysName].Value = ""; break; }
                            TDMSClassifier t_classifier = ThisApplication.Classifiers.FindBySysId(at.Value.ToString());
                            if (CurTAttribute.Value == null) CurTAttribute.Value = t_classifier;
                            break;


                          case TDMSDataType.tdmObjectTypeTableMultiple:
                            continue;

                          default:
                            newrow.Attributes[at.SysName].Value = at.Value;
                            break;
                        }
                      }
                    }
                    break;

                  default:
                    t_object.Attributes[attr.SysName].Value = attr.Value;
                    break;
                }

              }
            }

          }
        }


        ThisApplication.SaveChanges();

        return StatusCode(200, "OK");
      }
      catch (Exception ex)
      {
        return StatusCode(400, ex.Message + "\n" + ex.StackTrace);
      }
    }





    public Object Deleteobject()
    {
      // Deletes or unlinks an object. With TFlag false the object is erased outright. With TFlag
      // true it is only removed from a parent's content: the parent named in TObject.Parent if
      // given, otherwise the object's own Parent.
      try
      {
        //Check parameters

        foreach (var s in new string[] { "TObject" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        tobject = jrequest.TObject;
        //Check parameters

        foreach (var s in new string[] { "GUID" })
        {
          if ((tobject.GetType().GetProperty(s)).GetValue(tobject) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        TDMSObject curObject = ThisApplication.GetObjectByGUID(tobject.GUID);
        // Unknown GUID returns a bare string, which ASP.NET sends with status 200.
        if (curObject == null) return "В системе не найден объект с GUID = " + tobject.GUID;



        // Erase removes the object itself, not just one content link; it is saved at once.
        if (!jrequest.TFlag)
        {
          curObject.Erase();
          ThisApplication.SaveChanges();
          response = "Объект успешно удален из системы";
          return StatusCode(200, response);
        }
        //Если parent передали, то удаляем объект только из состава родителя
        if (jrequest.TObject.Parent != null)
        {
          TDMSObject Parent = ThisApplication.GetObjectByGUID(jrequest.TObject.Parent);
          if (Parent == null) 
          { 
            response = "Родитель не найден"; 
            return StatusCode(400, response); 
          }
          //Проверяем есть ли объект в составе
          if (!Parent.Content.Has(curObject))
          {
            response = $"В состав родителя {Parent.GUID} указанный объект {curObject.GUID} не входит";
            return StatusCode(400, response);
          }

          Parent.Content.Remove(curObject);
          ThisApplication.SaveChanges();
          response = "Объект успешно удален из состава";
          return StatusCode(200, response);


        }
        //Если parent не передали, то удаляем объект только из того состава, из которого обратились
        else
        {
          // Without a Parent in the request the object's own Parent is used; when that is null the
          // access throws and the answer is 400.
          curObject.Parent.Content.Remove(curObject);
          ThisApplication.SaveChanges();
          response = "Объект удален из состава родителя";
          return StatusCode(200, response);
        }





      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
        return StatusCode(400, response);
      }
    }

    public Object Getobjectuplinks()
    {
      // Lists the objects whose Uplinks relation points at this object, in the short summary form.
      // Each entry gets Primary set when one of that object's links is primary and targets this
      // object.
      try
      {
        // ACTION

        //Check parameters
        foreach (var s in new string[] { "TObject" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        tobject = jrequest.TObject;
        foreach (var s in new string[] { "GUID" })
        {
          if ((tobject.GetType().GetProperty(s)).GetValue(tobject) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        TDMSObject curObject = ThisApplication.GetObjectByGUID(tobject.GUID);
        if (curObject == null) return "В системе не найден объект с GUID = " + tobject.GUID;

        var result = new JContent();

        result.TContent = new JShortObject[curObject.Uplinks.Count]; var i = 0;
        foreach (TDMSObject obj in curObject.Uplinks)
        {
          TDMSLinks links = obj.Links;
          // Primary is true when at least one of obj's links is marked primary and points at
          // curObject; any other links of obj are ignored.
          bool isprimary = links.Count(link => link.Primary && link.Object == curObject) > 0;
          result.TContent[i] = new JShortObject()
          {
            Primary = isprimary,
            Description = obj.Description,
            GUID = obj.GUID,
            ObjectDefName = obj.ObjectDefName,
            ActiveVersion = obj.ActiveVersion,
            StatusName = obj.StatusName,

          };
          i++;
        }


        var options = new JsonSerializerOptions
        {
          Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
          WriteIndented = true
        };
        string json = System.Text.Json.JsonSerializer.Serialize(result, options);

        // END
        return StatusCode(200, json);
      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
        return StatusCode(400, response);
      }
    }

    public Object Getreferencedby()
    {
      // Lists the objects in this object's ReferencedBy collection in the short summary form, with
      // no Primary flag.
      try
      {
        // ACTION

        //Check parameters
        foreach (var s in new string[] { "TObject" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        tobject = jrequest.TObject;
        foreach (var s in new string[] { "GUID" })
        {
          if ((tobject.GetType().GetProperty(s)).GetValue(tobject) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        TDMSObject curObject = ThisApplication.GetObjectByGUID(tobject.GUID);
        if (curObject == null) return "В системе не найден объект с GUID = " + tobject.GUID;

        var result = new JContent();

        result.TContent = new JShortObject[curObject.ReferencedBy.Count]; var i = 0;
        foreach (TDMSObject obj in curObject.ReferencedBy)
        {
          result.TContent[i] = new JShortObject()
          {
            Description = obj.Description,
            GUID = obj.GUID,
            ObjectDefName = obj.ObjectDefName,
            ActiveVersion = obj.ActiveVersion,
            StatusName = obj.StatusName,

          };
          i++;
        }


        var options = new JsonSerializerOptions
        {
          Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
          WriteIndented = true
        };
        string json = System.Text.Json.JsonSerializer.Serialize(result, options);

        // END
        return StatusCode(200, json);
      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
        return StatusCode(400, response);
      }
    }





    public Object Getobjectdef()
    {
      // Describes an object type: only ObjectDefName is required, and the answer is
      // WrapObjectDef's result, either a JObjectDef or an error string serialized as JSON.
      try
      {
        // ACTION

        //Check parameters
        foreach (var s in new string[] { "TObject" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        tobject = jrequest.TObject;
        foreach (var s in new string[] { "ObjectDefName" })
        {
          if ((tobject.GetType().GetProperty(s)).GetValue(tobject) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }

        var options = new JsonSerializerOptions
        {
          Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
          WriteIndented = true
        };



        string json = System.Text.Json.JsonSerializer.Serialize(WrapObjectDef(tobject.ObjectDefName), options);

        // END
        return StatusCode(200, json);
      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
        return StatusCode(400, response);
      }
    }





    public Object Getversionbydescription()
    {
      // Returns every version of an object whose VersionDescription equals
      // TObject.VersionDescription exactly, each in the full WrapObject form.
      try
      {
        //Check parameters
        foreach (var s in new string[] { "TObject" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        tobject = jrequest.TObject;
        foreach (var s in new string[] { "GUID", "VersionDescription" })
        {
          if ((tobject.GetType().GetProperty(s)).GetValue(tobject) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }

        TDMSObject curObject = ThisApplication.GetObjectByGUID(tobject.GUID);
        if (curObject == null)
        {
          response = "В системе не найден объект с GUID ='" + tobject.GUID + "'";
          return StatusCode(404, response);
        }



        int k = 0;
        // The filter runs twice, once here to size the array and once in the loop to fill it; both
        // passes must yield the same versions or the array index goes out of range.
        int thecount = curObject.Versions.Where(version => version.VersionDescription == tobject.VersionDescription).ToList().Count;

        var result = new JObjects();

        result.TObjects = new JObject[thecount];

        foreach (TDMSObject version in curObject.Versions.Where(version => version.VersionDescription == tobject.VersionDescription))
          {
            result.TObjects[k] = (JObject)WrapObject(version.GUID);
            k++;
          }
        



        var options = new JsonSerializerOptions
        {
          Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
          WriteIndented = true
        };
        string json = System.Text.Json.JsonSerializer.Serialize(result, options);


        return StatusCode(200, json);
      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
        Logger.Info("Error: " + response);
        return StatusCode(400, response);
      }
    }








    public Object Findobjects()
    {
      // Builds an ad-hoc query from TConditions and returns the matching objects, either full
      // (TFlag) or as short summaries. Conditions are added grouped by kind: all "ObjectDef", then
      // all "Attribute", then all "Property", whatever their order in the request; conditions of
      // any other Type are ignored.
      try
      {
        //Check parameters

        foreach (var s in new string[] { "TConditions" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        
        JCondition[] tconditions = jrequest.TConditions;

        TDMSQuery query = ThisApplication.CreateQuery();

        
        foreach (JCondition condition in tconditions.Where(condition => condition.Type == "ObjectDef"))
        {
          query.AddCondition(TDMSQueryConditionType.tdmQueryConditionObjectDef, condition.Value, null);
        }

       

        foreach (JCondition condition in tconditions.Where(condition => condition.Type == "Attribute"))
        {
          // Attribute conditions pass the attribute SysName as the third argument and turn a null
          // value into an empty string.
          query.AddCondition(TDMSQueryConditionType.tdmQueryConditionAttribute, condition.Value ?? "", condition.SysName);
        }
        foreach (JCondition condition in tconditions.Where(condition => condition.Type == "Property"))
        {
          object templateid;
          // Property conditions map SysName to an enum member by prefix: SysName "Description" is
          // looked up as "tdmQueryConditionDescription", case-sensitively. When no member matches,
          // templateid stays null and the unboxing cast below throws, giving 400.
          Enum.TryParse(typeof(TDMSQueryConditionType), "tdmQueryCondition" + condition.SysName, out templateid);

          query.AddCondition((TDMSQueryConditionType)templateid, condition.Value, null);
        }


        TDMSObjects objects = query.Objects;

        // With no matches the body is the text 0, not an empty array.
        string json = "0";

        if (objects.Count > 0)
        {
          if (jrequest.TFlag)
          {
            var result = new JObjects();
            result.TObjects = new JObject[objects.Count]; var i = 0;
            foreach (TDMSObject obj in objects)
            {
              result.TObjects[i] = (JObject)WrapObject(obj.GUID);
              i++;
            }
            var options = new JsonSerializerOptions
            {
              Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
              WriteIndented = true
            };
            json = System.Text.Json.JsonSerializer.Serialize(result, options);

            return StatusCode(200, json);
          }
          else
          {
            var result = new JContent();

            result.TContent = new JShortObject[objects.Count]; var i = 0;
            foreach (TDMSObject obj in objects)
            {
              result.TContent[i] = new JShortObject()
              {
                Description = obj.Description,
                GUID = obj.GUID,
                ObjectDefName = obj.ObjectDefName,
                ActiveVersion = obj.ActiveVersion,
                StatusName = obj.StatusName,

              };
              i++;
            }
            var options = new JsonSerializerOptions
            {
              Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
              WriteIndented = true
            };
            json = System.Text.Json.JsonSerializer.Serialize(result, options);

            return StatusCode(200, json);
          }
        }
        return StatusCode(200, json);
      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
        return StatusCode(400, response);
      }
    }






    public Object Sendmail()
    {
      // Sends an internal message. Subject, Body, To and AttachmentObjects must all be present;
      // the recipients are the current user plus each SysName in To, and attachments are objects
      // looked up by GUID.
      try
      {
        //Check parameters
        foreach (var s in new string[] { "TMail" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }

        JMail jmail = jrequest.TMail;

        foreach (var s in new string[] { "Subject", "Body", "To", "AttachmentObjects" })
        {
          if ((jmail.GetType().GetProperty(s)).GetValue(jmail) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }




        var message = ThisApplication.CreateMessage();
        var recepients = (TDMSUsers)ThisApplication.CreateCollection(TDMSCollectionType.tdmUsersCollection);
        // The sender is always added as a recipient of their own message.
        recepients.Add(ThisApplication.CurrentUser);
        foreach (var recepient in jmail.To)
        {
          // First throws for an unknown recipient SysName, so nothing is sent and the answer is
          // 400.
          TDMSUser recepientUser = ThisApplication.Users.First(user => user.SysName == recepient);
          recepients.Add(recepientUser);
        }

        foreach (var attach in jmail.AttachmentObjects)
        {
          TDMSObject att = ThisApplication.GetObjectByGUID(attach);
          // Attachment GUIDs that match no object are skipped silently.
          if (att != null)
          {
            message.Attachments.Add(att);
          }
        }


        message.Subject = jmail.Subject;
        message.ToAdd(recepients);
        message.Body = jmail.Body;

        // The message is marked as a non-system message before sending.
        message.System = false;
        message.Send();
        // SaveChanges and then SaveContextObjects run after Send.
        ThisApplication.SaveChanges();
        ThisApplication.SaveContextObjects();
        var options = new JsonSerializerOptions
        {
          Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
          WriteIndented = true
        };
        // Serializing the string "OK" yields the quoted JSON text "OK", quotes included.
        string json = System.Text.Json.JsonSerializer.Serialize("OK", options);

        return StatusCode(200, json);
      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
        return StatusCode(400, response);
      }
    }





    /// КОМПОЗИЦИЯ ///





    public Object Getobjectcontent()
    {
      // Lists the direct Content of an object: full WrapObject entries when TFlag is set, short
      // summaries otherwise. An unknown GUID returns a bare string with status 200.
      try
      {
        // ACTION

        //Check parameters
        foreach (var s in new string[] { "TObject" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        tobject = jrequest.TObject;
        foreach (var s in new string[] { "GUID" })
        {
          if ((tobject.GetType().GetProperty(s)).GetValue(tobject) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        TDMSObject curObject = ThisApplication.GetObjectByGUID(tobject.GUID);
        if (curObject == null) return "В системе не найден объект с GUID = " + tobject.GUID;

        if (jrequest.TFlag)
        {
          var result = new JObjects();
          // Array length comes from Content.Count, so every content item has a slot.
          result.TObjects = new JObject[curObject.Content.Count]; var i = 0;
          foreach (TDMSObject obj in curObject.Content)
          {
            result.TObjects[i] = (JObject)WrapObject(obj.GUID);
            i++;
          }
          var options = new JsonSerializerOptions
          {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
            WriteIndented = true
          };
          string json = System.Text.Json.JsonSerializer.Serialize(result, options);

          return StatusCode(200, json);
        }
        else
        {
          var result = new JContent();

          result.TContent = new JShortObject[curObject.Content.Count]; var i = 0;
          foreach (TDMSObject obj in curObject.Content)
          {
            result.TContent[i] = new JShortObject()
            {
              Description = obj.Description,
              GUID = obj.GUID,
              ObjectDefName = obj.ObjectDefName,
              ActiveVersion = obj.ActiveVersion,
              StatusName = obj.StatusName,

            };
            i++;
          }
          var options = new JsonSerializerOptions
          {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
            WriteIndented = true
          };
          string json = System.Text.Json.JsonSerializer.Serialize(result, options);

          return StatusCode(200, json);
        }





      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
        return StatusCode(400, response);
      }
    }


    public Object Getobjectcontentall()
    {
      // Same as Getobjectcontent but over ContentAll. The projections are lazy, so WrapObject runs
      // for each item only while Serialize walks the sequence.
      try
      {
        // ACTION

        //Check parameters
        foreach (var s in new string[] { "TObject" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        tobject = jrequest.TObject;
        foreach (var s in new string[] { "GUID" })
        {
          if ((tobject.GetType().GetProperty(s)).GetValue(tobject) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        TDMSObject curObject = ThisApplication.GetObjectByGUID(tobject.GUID);
        if (curObject == null) return "В системе не найден объект с GUID = " + tobject.GUID;

        if (jrequest.TFlag)
        {
          // A WrapObject error string makes the cast throw during serialization; the catch then
          // answers 400.
          var result = curObject.ContentAll.AsEnumerable().Select(ob => (JObject)WrapObject(ob.GUID));
          var options = new JsonSerializerOptions
          {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
            WriteIndented = true
          };
          string json = System.Text.Json.JsonSerializer.Serialize(result, options);

          return StatusCode(200, json);
        }
        else
        {
          var result = curObject.ContentAll.AsEnumerable().Select(obj =>
          new JShortObject()
          {
            Description = obj.Description,
            GUID = obj.GUID,
            ObjectDefName = obj.ObjectDefName,
            ActiveVersion = obj.ActiveVersion,
            StatusName = obj.StatusName,
          });
          var options = new JsonSerializerOptions
          {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
            WriteIndented = true
          };
          string json = System.Text.Json.JsonSerializer.Serialize(result, options);

          return StatusCode(200, json);
        }


      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
        return StatusCode(400, response);
      }
    }



    public Object Createversion()
    {
      // Creates a new version of an object and returns the active version afterwards in the
      // WrapObject form.
      try
      {
        //Check parameters
        foreach (var s in new string[] { "TObject" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        tobject = jrequest.TObject;
        foreach (var s in new string[] { "GUID" })
        {
          if ((tobject.GetType().GetProperty(s)).GetValue(tobject) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        TDMSObject curObject = ThisApplication.GetObjectByGUID(tobject.GUID);
        if (curObject == null) return "В системе не найден объект с GUID = " + tobject.GUID;

        // Default version name is the version count plus one: an object with three versions gets
        // "4" unless VersionName is supplied.
        int cvcount = curObject.Versions.Count + 1;
        curObject.CreateVersion((tobject?.VersionName) ?? cvcount.ToString(), (tobject?.VersionDescription));
        // SaveChanges runs before Update, so the reload sees the saved version; the response then
        // reports whatever Versions.Active is after that reload.
        ThisApplication.SaveChanges();
        curObject.Update();
        TDMSObject CV = curObject.Versions.Active;
        Logger.Info(CV.GUID);

        var options = new JsonSerializerOptions
        {
          Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
          WriteIndented = true
        };
        string json = System.Text.Json.JsonSerializer.Serialize(WrapObject(CV.GUID), options);

        // END
        return StatusCode(200, json);
      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
        return StatusCode(400, response);
      }
    }
    public Object Deletefiles()
    {
      // Removes files from an object. When TFiles is null every file is removed. Otherwise each
      // entry either erases one file by FileName, when FileDefName is null, or removes all files
      // of the named definition.
      try
      {
        //Check parameters
        foreach (var s in new string[] { "TObject" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        tobject = jrequest.TObject;
        foreach (var s in new string[] { "GUID" })
        {
          if ((tobject.GetType().GetProperty(s)).GetValue(tobject) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        TDMSObject curObject = ThisApplication.GetObjectByGUID(tobject.GUID);
        if (curObject == null)
        {
          response = "В системе не найден объект с GUID ='" + tobject.GUID + "'";
          return StatusCode(404, response);
        }

        //Если passed null то удаляем все файлы
        if (jrequest.TObject.TFiles == null)
        {
          // Empty TFiles (not null) takes the other branch and removes nothing.
          foreach (TDMSFile file in curObject.Files)
          {
            curObject.Files.Remove(file);

          }
          ThisApplication.SaveChanges();
                    return StatusCode(200, "Файл(ы) успешно удалены");
        }
        //Иначе удаляем все, что передали в запросе
        else
        {
          foreach (var file in jrequest.TObject.TFiles)
          {
            //FileDefName=null - значит удаляем сам файл
            if (file.FileDefName == null) 
            { 
              // An entry with neither FileDefName nor FileName is skipped.
              if (file.FileName!=null)
                curObject.Files[file.FileName].Erase();
            }
            else
            {
              // FilesByDef selects every file under the given definition, so one entry can remove
              // several files.
              foreach (TDMSFile filed in curObject.Files.FilesByDef(file.FileDefName))
                curObject.Files.Remove(filed);
            }
          }
          ThisApplication.SaveChanges();
                    return StatusCode(200, "Файл(ы) успешно удалены");
        }
      }
      catch (Exception ex)
      {
        return StatusCode(400, ex.Message + "\n" + ex.StackTrace);
      }
    }
    public Object Createlink()
    {
      // Adds an object to the Content of the object named in Parent. Its existing Parent and other
      // memberships stay as they are, unlike Moveobject.
      try
      {

        foreach (var s in new string[] { "TObject" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        tobject = jrequest.TObject;
        foreach (var p in new string[] { "GUID", "Parent" })
        {
          if ((tobject.GetType().GetProperty(p)).GetValue(tobject) == null) return StatusCode(404, "В запросе не найден параметр '" + p + "'");
        }


        TDMSObject curObject = ThisApplication.GetObjectByGUID(tobject.GUID);
        if (curObject == null)
        {
          return StatusCode(404, "В системе не найден объект с GUID ='" + tobject.GUID + "'");
        }

        // Parent is read back reflectively and turned into text; the loop above already rejected a
        // null Parent.
        string parent = (tobject.GetType().GetProperty("Parent")).GetValue(tobject).ToString();

        TDMSObject pobject = ThisApplication.GetObjectByGUID(parent);
        if (pobject != null)
        {
          pobject.Content.Add(curObject);
        }
        else { return StatusCode(404, "В системе не найден родительский объект с GUID ='" + parent + "'"); }



        ThisApplication.SaveChanges();

        return StatusCode(200, "OK");
      }
      catch (Exception ex)
      {
        return StatusCode(400, ex.Message + "\n" + ex.StackTrace);
      }
    }
    public Object Moveobject()
    {
      // Moves an object to the parent named in Parent: the new Parent is assigned first, then the
      // object is removed from the old parent's Objects collection.
      try
      {

        foreach (var s in new string[] { "TObject" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        tobject = jrequest.TObject;
        foreach (var p in new string[] { "GUID", "Parent" })
        {
          if ((tobject.GetType().GetProperty(p)).GetValue(tobject) == null) return StatusCode(404, "В запросе не найден параметр '" + p + "'");
        }


        TDMSObject curObject = ThisApplication.GetObjectByGUID(tobject.GUID);
        if (curObject == null)
        {
          return StatusCode(404, "В системе не найден объект с GUID ='" + tobject.GUID + "'");
        }

        string parent = (tobject.GetType().GetProperty("Parent")).GetValue(tobject).ToString();

        TDMSObject pobject = ThisApplication.GetObjectByGUID(parent);
        if (pobject != null)
        {
          // The old parent has to be captured before the assignment, because afterwards
          // curObject.Parent already returns the new one.
          var t_parent = curObject.Parent;
          curObject.Parent = pobject;
          if (t_parent!=null)
            t_parent.Objects.Remove(curObject);
            
        }
        else { return StatusCode(404, "В системе не найден родительский объект с GUID ='" + parent + "'"); }



        ThisApplication.SaveChanges();

        return StatusCode(200, "OK");
      }
      catch (Exception ex)
      {
        return StatusCode(400, ex.Message + "\n" + ex.StackTrace);
      }
    }
    public Object Lockobject()
    {
      // Applies each lock type listed in Locktypes to the object and saves. The types arrive as
      // strings and are parsed to integers.
      try
      {

        foreach (var s in new string[] { "TObject", "Locktypes" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        tobject = jrequest.TObject;
        foreach (var p in new string[] { "GUID" })
        {
          if ((tobject.GetType().GetProperty(p)).GetValue(tobject) == null) return StatusCode(404, "В запросе не найден параметр '" + p + "'");
        }


        TDMSObject curObject = ThisApplication.GetObjectByGUID(tobject.GUID);
        if (curObject == null)
        {
          return StatusCode(404, "В системе не найден объект с GUID ='" + tobject.GUID + "'");
        }

        foreach (string typ in jrequest.Locktypes)
        {
          // int.Parse throws on a non-numeric entry; locks applied for earlier entries are then
          // left unsaved, since SaveChanges is not reached, and the answer is 400.
          curObject.Lock(int.Parse(typ));
        }

        ThisApplication.SaveChanges();

        return StatusCode(200, "OK");
      }
      catch (Exception ex)
      {
        return StatusCode(400, ex.Message + "\n" + ex.StackTrace);
      }
    }
    public Object Unlockobject()
    {
      // Mirror of Lockobject: parses each entry of Locktypes and calls Unlock with it, then saves.
      try
      {

        foreach (var s in new string[] { "TObject", "Locktypes" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        tobject = jrequest.TObject;
        foreach (var p in new string[] { "GUID" })
        {
          if ((tobject.GetType().GetProperty(p)).GetValue(tobject) == null) return StatusCode(404, "В запросе не найден параметр '" + p + "'");
        }


        TDMSObject curObject = ThisApplication.GetObjectByGUID(tobject.GUID);
        if (curObject == null)
        {
          return StatusCode(404, "В системе не найден объект с GUID ='" + tobject.GUID + "'");
        }

        foreach (string typ in jrequest.Locktypes)
        {
          curObject.Unlock(int.Parse(typ));
        }

        ThisApplication.SaveChanges();

        return StatusCode(200, "OK");
      }
      catch (Exception ex)
      {
        return StatusCode(400, ex.Message + "\n" + ex.StackTrace);
      }
    }

    public Object Geturlobject()
    {
      // Returns a web-client link that locates the object by its handle.
      try
      {

        foreach (var s in new string[] { "TObject" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        tobject = jrequest.TObject;
        foreach (var p in new string[] { "GUID" })
        {
          if ((tobject.GetType().GetProperty(p)).GetValue(tobject) == null) return StatusCode(404, "В запросе не найден параметр '" + p + "'");
        }


        TDMSObject t_object = ThisApplication.GetObjectByGUID(tobject.GUID);
        if (t_object == null)
        {
          return StatusCode(404, "В системе не найден объект с GUID ='" + tobject.GUID + "'");
        }

        // Runs the command named "GetServerURL"; the nested GetServerURL class below carries a
        // TdmsApiAttribute with that name and returns the UI's ClientReferer.
        string clientserverURL = (string)ThisApplication.Context.CommandManager.Run("GetServerURL");
        // Link is base + "client/#locate/" + handle, so a base ending in a slash and a handle of
        // 42 give base followed by "client/#locate/42"; a base without a trailing slash is joined
        // directly.
        string clienturl = clientserverURL + "client/#locate/" + t_object.Handle;
        return StatusCode(200, clienturl);
        

      }
      catch (Exception ex)
      {
        return StatusCode(400, ex.Message + "\n" + ex.StackTrace);
      }
    }



    public Object Getobjectfilebody()
    {
      // Sends the object's first file, by index 0, as raw bytes. The download name is the fixed
      // text "filename.extension", not the file's own name.
      try
      {

        foreach (var s in new string[] { "TObject" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        tobject = jrequest.TObject;
        foreach (var p in new string[] { "GUID" })
        {
          if ((tobject.GetType().GetProperty(p)).GetValue(tobject) == null) 
            return StatusCode(404, "В запросе не найден параметр '" + p + "'");
        }


        TDMSObject t_object = ThisApplication.GetObjectByGUID(tobject.GUID);
        if (t_object == null) return StatusCode(404, "В системе не найден объект с GUID ='" + tobject.GUID + "'");
        TDMSFile file = t_object.Files[0];
        byte[] FileData = file.Data as byte[];

        var result = new FileContentResult(FileData, "application/octet-stream")
        {
          FileDownloadName = "filename.extension"
        };

        return result;

      }
      catch (Exception ex)
      {
        return StatusCode(400, ex.Message + "\n" + ex.StackTrace);
      }
    }

    public Object Getobjectfiles()
    {
      // Lists every file of an object with its metadata. The content is embedded as a
      // FileContentResult, which System.Text.Json serializes through its public properties, so the
      // bytes appear base64-encoded inside FileContent.
      try
      {

        foreach (var s in new string[] { "TObject" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        tobject = jrequest.TObject;
        foreach (var p in new string[] { "GUID" })
        {
          if ((tobject.GetType().GetProperty(p)).GetValue(tobject) == null) return StatusCode(404, "В запросе не найден параметр '" + p + "'");
        }


        TDMSObject t_object = ThisApplication.GetObjectByGUID(tobject.GUID);
        if (t_object == null) return StatusCode(404, "В системе не найден объект с GUID ='" + tobject.GUID + "'");

        // Index i fills the array in enumeration order; the size comes from Files.Count.
        JFile[] jfiles = new JFile[t_object.Files.Count]; int i = 0;
        foreach (TDMSFile file in t_object.Files)
        {
          byte[] FileData = file.Data as byte[];

          var result = new FileContentResult(FileData, "application/octet-stream")
          {
            FileDownloadName = "filename.extension"
          };

          // Times are converted with ToString in the server culture; UploadUser is null when the
          // file has no upload user.
          jfiles[i] = new JFile() { FileContent = result, FileName = file.FileName, FileDefName = file.FileDefName, CreateTime = file.CreateTime.ToString(), Handle = file.Handle, ModifyTime = file.ModifyTime.ToString(), UploadUser = file.UploadUser?.SysName, UploadTime = file.UploadTime.ToString(), WorkFileName = file.WorkFileName };
          i++;
        }
        var options = new JsonSerializerOptions
        {
          Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
          WriteIndented = true
        };


        string json = System.Text.Json.JsonSerializer.Serialize(jfiles, options);

        return StatusCode(200, json);

      }
      catch (Exception ex)
      {
        return StatusCode(400, ex.Message + "\n" + ex.StackTrace);
      }
    }

    public Object Getobjectroles()
    {
      // Lists roles on an object: all roles when no user is resolved, otherwise only the roles
      // RolesForUser returns for that user.
      try
      {

        foreach (var s in new string[] { "TObject" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        tobject = jrequest.TObject;
        foreach (var p in new string[] { "GUID" })
        {
          if ((tobject.GetType().GetProperty(p)).GetValue(tobject) == null) return StatusCode(404, "В запросе не найден параметр '" + p + "'");
        }


        TDMSObject t_object = ThisApplication.GetObjectByGUID(tobject.GUID);
        if (t_object == null)
        {
          return StatusCode(404, "В системе не найден объект с GUID ='" + tobject.GUID + "'");
        }



        // User choice: no TUser leaves user empty; TUser with SysName uses it; TUser without
        // SysName falls back to the current user.
        string user = "";
        JUser tuser = jrequest?.TUser;
        if (tuser != null)
        {
          user = tuser?.SysName ?? ThisApplication.CurrentUser.SysName;
        }
        
        var cu = ThisApplication.Users[user];

        JRole[] roles;
        // When the lookup yields null, for example for an unknown SysName, this handler lists all
        // roles instead of answering 404 as Getobjectpermissions does.
        if (cu == null)
        {
          roles = new JRole[t_object.Roles.Count]; int k = 0;
          foreach (TDMSRole role in t_object.Roles)
          {
            // SysName comes from the role's definition; User and Group are null for roles not
            // bound to one.
            roles[k] = new JRole() { Description = role.Description, SysName = role.RoleDef.SysName, User = role.User?.SysName, Group = role.Group?.SysName };
            k++;
          }
        }
        else
        {
          // RolesForUser is called twice, once for the count and once for the loop; both calls
          // must return the same roles for the indexes to fit.
          roles = new JRole[t_object.RolesForUser(cu).Count]; int k = 0;
          foreach (TDMSRole role in t_object.RolesForUser(cu))
          {
            roles[k] = new JRole() { Description = role.Description, SysName = role.RoleDef.SysName, User = role.User?.SysName, Group = role.Group?.SysName };
            k++;
          }
        }



        var options = new JsonSerializerOptions
        {
          Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
          WriteIndented = true
        };
        string json = System.Text.Json.JsonSerializer.Serialize(roles, options);


        return StatusCode(200, json);

      }
      catch (Exception ex)
      {
        return StatusCode(400, ex.Message + "\n" + ex.StackTrace);
      }
    }

    public Object Getobjectpermissions()
    {
      // Reports four permission flags on an object for a user, defaulting to the current user; an
      // unknown user gives 404.
      try
      {

        foreach (var s in new string[] { "TObject" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        tobject = jrequest.TObject;
        foreach (var p in new string[] { "GUID" })
        {
          if ((tobject.GetType().GetProperty(p)).GetValue(tobject) == null) return StatusCode(404, "В запросе не найден параметр '" + p + "'");
        }

        TDMSObject t_object = ThisApplication.GetObjectByGUID(tobject.GUID);
        if (t_object == null)
        {
          return StatusCode(404, "В системе не найден объект с GUID ='" + tobject.GUID + "'");
        }
        string user = jrequest.TUser?.SysName ?? ThisApplication.CurrentUser.SysName;
        var cu = ThisApplication.Users[user];
        if (cu == null)
        {
          return StatusCode(404, "В системе не найден пользователь с SysName ='" + user + "'");
        }

        JPermission[] allperms = new JPermission[4];
        // A flag is "tdmAllow" when at least one of the user's roles grants it, and "tdmNone"
        // otherwise; values other than tdmAllow count as not granting. Example: a role allowing
        // only View plus a role allowing only Edit gives View and Edit "tdmAllow" and the other
        // two "tdmNone".
        allperms[0] = new JPermission() { SysName = "View", Value = (t_object.RolesForUser(cu).Where(rol => rol.RoleDef.Permissions.View.ToString() == "tdmAllow").ToList().Count == 0) ? "tdmNone" : "tdmAllow" };
        allperms[1] = new JPermission() { SysName = "Edit", Value = (t_object.RolesForUser(cu).Where(rol => rol.RoleDef.Permissions.Edit.ToString() == "tdmAllow").ToList().Count == 0) ? "tdmNone" : "tdmAllow" };
        allperms[2] = new JPermission() { SysName = "EditFiles", Value = (t_object.RolesForUser(cu).Where(rol => rol.RoleDef.Permissions.EditFiles.ToString() == "tdmAllow").ToList().Count == 0) ? "tdmNone" : "tdmAllow" };
        allperms[3] = new JPermission() { SysName = "EditContent", Value = (t_object.RolesForUser(cu).Where(rol => rol.RoleDef.Permissions.EditContent.ToString() == "tdmAllow").ToList().Count == 0) ? "tdmNone" : "tdmAllow" };


        var options = new JsonSerializerOptions
        {
          Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
          WriteIndented = true
        };
        string json = System.Text.Json.JsonSerializer.Serialize(allperms, options);



        return StatusCode(200, json);

      }
      catch (Exception ex)
      {
        return StatusCode(400, ex.Message + "\n" + ex.StackTrace);
      }
    }

    public Object Getobjectlockstatus()
    {
      // Reports who holds the lock on an object, using the stored query "QUERY_lock_status"
      // filtered by GUID.
      try
      {

        foreach (var s in new string[] { "TObject" })
        {
          if ((jrequest.GetType().GetProperty(s)).GetValue(jrequest) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }
        tobject = jrequest.TObject;
        
        foreach (var p in new string[] { "GUID" })
        {
          if ((tobject.GetType().GetProperty(p)).GetValue(tobject) == null) return StatusCode(404, "В запросе не найден параметр '" + p + "'");
        }

        TDMSObject t_object = ThisApplication.GetObjectByGUID(tobject.GUID);
        if (t_object == null) return StatusCode(404, "В системе не найден объект с GUID ='" + tobject.GUID + "'");

                
        TDMSQuery VQuery = ThisApplication.Queries["QUERY_lock_status"];
        VQuery.SetParameter("GUID", t_object.GUID);
        // Reads the first result row: column 1 is the lock user and column 2 the lock time; an
        // empty user means not locked.
        string t_user = VQuery.Sheet.GetCellValue(0, 1).ToString();
        Lockstatus lockstatus;
        if (t_user == "")
        {
          lockstatus = new Lockstatus() { Locked = false, LockUser = "", LockTime = "" };
        }
        else
        {
          lockstatus = new Lockstatus() { Locked = true, LockUser = t_user, LockTime = VQuery.Sheet.GetCellValue(0, 2).ToString() };
        }


        // Lockstatus is returned as an object, so ASP.NET serializes it itself instead of
        // receiving pre-built JSON text.
        return StatusCode(200, lockstatus);

      }
      catch (Exception ex)
      {
        return StatusCode(400, ex.Message + "\n" + ex.StackTrace);
      }
    }



    /// САБ ///

    public Object Createusers()
    {
      // Creates one user per entry in TUsers, applies each entry with UpdateUser, and returns the
      // new users' SysNames as a JSON array.
      try
      {
        // ACTION
        JUser[] tusers = jrequest.TUsers;
        if (tusers == null) return StatusCode(404, "В запросе не найден параметр 'TUsers'");

        List<string> created = new List<string>();

        foreach (JUser usert in tusers)
        {
          TDMSUser t_cu = ThisApplication.Users.Create();
          // Each user is saved right after creation, before its fields are applied, so users
          // created before a failure stay stored.
          ThisApplication.SaveChanges();
          // UpdateUser's false result, from an unparsable date, is ignored; that user keeps the
          // fields applied up to that point.
          UpdateUser(t_cu, usert);
          created.Add(t_cu.SysName);
        }


        ThisApplication.SaveChanges();

        var options = new JsonSerializerOptions
        {
          Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
          WriteIndented = true
        };
        string json = System.Text.Json.JsonSerializer.Serialize(created, options);

        return StatusCode(200, json);

      }
      catch (Exception ex)
      {
        return StatusCode(400, ex.Message + "\n" + ex.StackTrace);
      }
    }
    public Object Createuser()
    {
      // Creates one user from TUser. FirstName and LastName are required; the login is derived
      // from them, and the new user's SysName is returned as plain text.
      try
      {
        //Check parameters
        juser = jrequest.TUser;
        if (juser == null)
        {
          response = "В запросе не найден параметр 'TUser'";
          return StatusCode(404, response);
        }


        foreach (var p in new string[] { "FirstName", "LastName" })
        {

          if (juser.GetType().GetProperty(p).GetValue(juser, null) == null)
          {
            response = "В запросе не найден параметр '" + p + "'";
            return StatusCode(404, response);
          }
        }

        //Создаем логин из Фамилия+Имя



        var baseLogin = Functions.Translito(juser.LastName + juser.FirstName);
        // Login candidate starts from the transliterated LastName+FirstName.
        var login = baseLogin;


        // The loop always runs ten times, and a taken candidate is replaced by the base plus the
        // counter. With base B taken and B1 free, the login becomes B1 at the first pass and stays
        // B1. With B and B1 taken it becomes B2. After the tenth pass the last candidate is kept
        // without another check.
        for (int i = 1; i <= 10; i++)
        {
          if (ThisApplication.Users.GetUserByLogin(login) != null) 
            login = baseLogin + i.ToString();
        }


        TDMSUser t_cu = ThisApplication.Users.Create();
        // Saved once before the fields are set, and again after all of them are set.
        ThisApplication.SaveChanges();


        t_cu.ChangePassword(juser.Password);
        t_cu.Login = login;
        t_cu.FirstName = juser.FirstName;
        t_cu.LastName = juser.LastName;
        t_cu.MiddleName = juser.MiddleName;
        // Description is built as "LastName FirstName"; MiddleName is stored but not included.
        t_cu.Description = juser.LastName + " " + juser.FirstName;
        t_cu.Phone = juser.Phone;
        t_cu.Mail = juser.Mail;



        ThisApplication.SaveChanges();



        return StatusCode(200, t_cu.SysName);

      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
                Logger.Info("Error: " + response);
        return StatusCode(400, response);
      }
    }

    public Object Findusers()
    {
      // Searches users with a filter built from the non-null fields of TUser. Each present field
      // narrows the set further, and the matches are returned in the WrapUser form.
      try
      {
        //Check parameters

        juser = jrequest.TUser;
        if (juser == null)
        {
          response = "В запросе не найден параметр 'TUser'";
          return StatusCode(404, response);
        }
        var useritems = ThisApplication.Users.AsEnumerable();
                // The foreach variable is fresh on each pass, so each deferred Where keeps its own
                // property name. All filters run only when Serialize enumerates the result.
                foreach (var attr in new string[] { "SysName", "Description", "FirstName", "LastName", "MiddleName", "Login", "Mail", "Phone", "DepartmentClassifier", "PositionClassifier" })
        {
          if (juser.GetType().GetProperty(attr).GetValue(juser) != null)
          {
            switch (attr)
            {
              case "PositionClassifier":
                // Classifier filters can use Description, SysName or both; SysName is compared
                // with the SysId of the user's classifier object.
                var t_PositionDescription = juser.PositionClassifier?.Description;
                if (t_PositionDescription != null)
                {
                  useritems = useritems.Where(usert => usert.PositionClassifier?.InternalObject?.Description == juser.PositionClassifier.Description);
                }

                if (juser.PositionClassifier?.SysName != null)
                {
                  useritems = useritems.Where(usert => usert.PositionClassifier?.InternalObject?.SysId == juser.PositionClassifier.SysName);
                }
                break;
              case "DepartmentClassifier":
                var t_DepartmentDescription = juser.DepartmentClassifier?.Description;
                if (t_DepartmentDescription != null)
                {
                  useritems = useritems.Where(usert => usert.DepartmentClassifier?.InternalObject?.Description == juser.DepartmentClassifier.Description);
                }

                if (juser.DepartmentClassifier?.SysName != null)
                {
                  useritems = useritems.Where(usert => usert.DepartmentClassifier?.InternalObject?.SysId == juser.DepartmentClassifier.SysName);
                }
                break;

              default:
                // Other fields are compared as text through reflection. A user whose property is
                // null makes ToString throw during serialization, which gives 400.
                useritems = useritems.Where(usert => usert.GetType().GetProperty(attr).GetValue(usert).ToString() == juser.GetType().GetProperty(attr).GetValue(juser).ToString());
                break;
            }

          }
        }

        // Cast of WrapUser's result fails if it returned its not-found string, again during
        // serialization.
        IEnumerable<JUser> users = useritems.Select(usert => (JUser)WrapUser(usert.SysName));






        var options = new JsonSerializerOptions
        {
          Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
          WriteIndented = true
        };
        string json = System.Text.Json.JsonSerializer.Serialize(users, options);


        return StatusCode(200, json);
      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
        return StatusCode(400, response);
      }
    }

    public Object Getuser()
    {
      // Returns one user in the WrapUser form. TUser.SysName is required, and an unknown user
      // comes back as WrapUser's not-found string with status 200.
      try
      {

        juser = jrequest.TUser;
        if (juser == null)
        {
          response = "В запросе не найден параметр 'TUser'";
          return StatusCode(404, response);
        }

        foreach (var s in new string[] { "SysName"})
        {
          if ((juser.GetType().GetProperty(s)).GetValue(juser, null) == null)
          {
            response = "В запросе не найден параметр '" + s + "'";
            return StatusCode(404, response);
          }
        }



        var options = new JsonSerializerOptions
        {
          Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
          WriteIndented = true
        };
        string json = System.Text.Json.JsonSerializer.Serialize(WrapUser(juser.SysName), options);


        return StatusCode(200, json);
      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
        return StatusCode(400, response);
      }
    }

    public Object Getusers()
    {
      // Filters users by exact matches on Description, Login, SysName, department and position
      // SysIds, and group membership. A criterion that is null or empty is skipped, so an empty
      // TUser returns every user.
      try
      {
        juser = jrequest.TUser;
        if (juser == null)
        {
          response = "В запросе не найден параметр 'TUser'";
          return StatusCode(404, response);
        }

        string description = juser.Description;
        string login = juser.Login;
        string sysName = juser.SysName;
        string? department = juser.DepartmentClassifier?.SysName;
        string? positionClassifier = juser.PositionClassifier?.SysName;
        // Groups become a list of SysNames; null means no group filter.
        string[] groups = juser.Groups?.Select(g => g.SysName).ToArray();
        

        var users = ThisApplication.Users
          .Where(user =>
          {
            // A user passes each criterion in turn; failing any one of them falls through to the
            // final return false.
            if (user != null)
              if (string.IsNullOrEmpty(description) || user.Description == description)
                if (string.IsNullOrEmpty(login) || user.Login == login)
                  if (string.IsNullOrEmpty(sysName) || user.SysName == sysName)
                    if (string.IsNullOrEmpty(department) || (user.DepartmentClassifier!=null && user.DepartmentClassifier?.InternalObject?.SysId == department))
                      if (string.IsNullOrEmpty(positionClassifier) || (user.PositionClassifier != null && user.PositionClassifier?.InternalObject?.SysId == positionClassifier))
                        if (groups != default) return !groups.Except(user.Groups.Select(g => g.SysName)).Any();
                        else return true;
            return false;
          })
          .Select(user => WrapUser(user.SysName));

                var options = new JsonSerializerOptions
        {
          Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
          WriteIndented = true
        };
        string json = System.Text.Json.JsonSerializer.Serialize(users, options);

        return StatusCode(200, json);
      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
        return StatusCode(400, response);
      }
    }

    public Object Editusers()
    {
      // Applies each TUsers entry to the existing user with that SysName. Entries without SysName
      // and unknown users are skipped, and one SaveChanges covers all.
      try
      {

        JUser[] tusers = jrequest.TUsers;
        if (tusers == null)
        {
          return StatusCode(404, "В запросе не найден параметр 'TUsers'");
        }

        foreach (JUser usert in tusers)
        {
          string t_login = usert.SysName;
          if (t_login == null)
          {
            continue;
          }
          
          var tuser = ThisApplication.Users.FirstOrDefault(user=>user.SysName==t_login); 
          if (tuser != null)
            UpdateUser(tuser, usert);
               
          
        }




        ThisApplication.SaveChanges();

        return StatusCode(200, "Пользователи успешно изменены");

      }
      catch (Exception ex)
      {


        return StatusCode(400, ex.Message + "\n" + ex.StackTrace);
      }
    }

    /// <summary>
    /// Copies request data onto a user and returns false only when a date attribute fails to parse.
    /// Attributes processed before that point keep their new values, and later ones are not
    /// applied.
    /// </summary>
    private bool UpdateUser(TDMSUser user, JUser tUser)
    {
      // Listed text fields are copied only when present, so omitted fields keep their old values.
      foreach (var s in new string[] { "Login", "Description", "FirstName", "LastName", "MiddleName", "Mail", "Phone" })
      {
        object value = tUser.GetType().GetProperty(s).GetValue(tUser);
        if (value != null)
        {
          user.GetType().GetProperty(s).SetValue(user, value.ToString());
        }
      }

      // Password changes only when one is supplied; AllowLogin only when it has a value.
      if (tUser.Password != null) user.ChangePassword(tUser.Password);

      if (tUser.AllowLogin.HasValue) user.AllowLogin = tUser.AllowLogin.Value;
      // AuthType is assigned on every call, not only when the request contains it.
      user.AuthType = (TDMSAuthType)tUser.AuthType;

      string? jobtitleuser = tUser.PositionClassifier?.SysName;
      string? jobtitledepartment = tUser.DepartmentClassifier?.SysName;
      string[] groups = tUser.Groups?.Select(g => g.SysName).ToArray();

      // Position and department are replaced only when the SysId resolves to a classifier; an
      // unknown or empty SysId leaves the current value.
      if (!string.IsNullOrEmpty(jobtitleuser))
      {
        var t_Position = ThisApplication.Classifiers.FindBySysId(jobtitleuser);
        if (t_Position != null)
        {
          user.Position = t_Position;
        }

      }

      if (!string.IsNullOrEmpty(jobtitledepartment))
      {
        var t_Department = ThisApplication.Classifiers.FindBySysId(jobtitledepartment);
        if (t_Department != null)
        {
          user.Department = t_Department;
        }
      }

      // Group list replaces membership: all current groups are removed, then each named group that
      // exists is added. Unknown names are logged and skipped, and a null list leaves groups
      // untouched.
      if (groups != null)
      {
        var usergroups = user.Groups;
        usergroups.ForEach(g => { usergroups.Remove(g); });

        foreach (var groupsysname in groups)
        {
          Logger.Info(groupsysname);
          var t_group = ThisApplication.Groups[groupsysname];
          if (t_group!=null)
          {
            user.Groups.Add(t_group);
          }
          

        }
        
        
      }

      // User attributes follow the same per-type rules as in Createobject, including setting
      // references only when the attribute is still null.
      if (tUser.TAttributes != null)
      {
        foreach (JAttribute attr in tUser.TAttributes)
        {
          if (user.Attributes.Has(attr.SysName))
          {
            var CurAttr = user.Attributes[attr.SysName];
            switch (CurAttr.Type)
            {
              case TDMSDataType.tdmObjectTypeTable:
                if (string.IsNullOrEmpty(attr.Value.ToString())) { user.Attributes[attr.SysName].Value = ""; break; }
                TDMSObject ObjectFM = ThisApplication.GetObjectByGUID(attr.Value.ToString());
                if (CurAttr.Value == null) CurAttr.Value = ObjectFM;
                break;

              case TDMSDataType.tdmUserTypeTable:
                if (string.IsNullOrEmpty(attr.Value.ToString())) { user.Attributes[attr.SysName].Value = ""; break; }
                TDMSUser userFM = ThisApplication.Users.FirstOrDefault(user => user.SysName == attr.Value.ToString());
                if (CurAttr.Value == null) CurAttr.Value = userFM;
                break;

              case TDMSDataType.tdmDateTime:
                if (!string.IsNullOrEmpty(attr.Value.ToString()))
                {
                  DateTime dt1;
                  if (!DateTime.TryParse(attr.Value.ToString(), out dt1))
                  {
                    // Returns false at the first bad date.
                    return false;
                  }
                }
                user.Attributes[attr.SysName].Value = attr.Value;
                break;

              case TDMSDataType.tdmClassifier:
                if (string.IsNullOrEmpty(attr.Value.ToString())) { user.Attributes[attr.SysName].Value = ""; break; }
                TDMSClassifier classifier = ThisApplication.Classifiers.FindBySysId(attr.Value.ToString());
                if (CurAttr.Value == null) CurAttr.Value = classifier;
                break;



              case TDMSDataType.tdmObjectTypeTableMultiple:
                TDMSTableAttribute CurTableAttribute = CurAttr.Rows;
                CurTableAttribute.RemoveAll();
                foreach (JTableRow row in attr.TTableRows)
                {
                  TDMSTableAttributeRow newrow = CurTableAttribute.Create();
                  foreach (JAttribute att in row.TAttributes)
                  {
                    TDMSAttribute CurTAttribute = newrow.Attributes[att.SysName];
                    switch (CurTAttribute.Type)
                    {
                      case TDMSDataType.tdmObjectTypeTable:
                        if (string.IsNullOrEmpty(att.Value.ToString())) { newrow.Attributes[att.SysName].Value = ""; break; }
                        TDMSObject ObjectFMT = ThisApplication.GetObjectByGUID(att.Value.ToString());
                        if (CurTAttribute.Value == null) CurTAttribute.Value = ObjectFMT;
                        break;

                      case TDMSDataType.tdmUserTypeTable:
                        if (string.IsNullOrEmpty(att.Value.ToString())) { newrow.Attributes[att.SysName].Value = ""; break; }
                        TDMSUser userFMT = ThisApplication.Users.FirstOrDefault(user => user.SysName == att.Value.ToString());
                        if (CurTAttribute.Value == null) CurTAttribute.Value = userFMT;
                        break;

                      case TDMSDataType.tdmDateTime:
                        if (!string.IsNullOrEmpty(att.Value.ToString()))
                        {
                          DateTime dt2;
                          if (!DateTime.TryParse(att.Value.ToString(), out dt2))
                          {
                            return false;
                          }

                        }
                        newrow.Attributes[att.SysName].Value = att.Value;
                        break;
                      case TDMSDataType.tdmClassifier:
                        if (string.IsNullOrEmpty(att.Value.ToString())) { newrow.Attributes[att.SysName].Value = ""; break; }
                        TDMSClassifier t_classifier = ThisApplication.Classifiers.FindBySysId(att.Value.ToString());
                        if (CurTAttribute.Value == null) CurTAttribute.Value = t_classifier;
                        break;

                      case TDMSDataType.tdmObjectTypeTableMultiple:
                        continue;

                      default:
                        newrow.Attributes[att.SysName].Value = att.Value;
                        break;
                    }
                  }
                }
                break;

              default:
                user.Attributes[attr.SysName].Value = attr.Value;
                break;
            }
          }
        }
      }

      return true;
    }

    public Object Getcurrentuser()
    {
      // Returns the current user in the WrapUser form as indented JSON text.
      try
      {

        var options = new JsonSerializerOptions
        {
          Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
          WriteIndented = true
        };
        string json = System.Text.Json.JsonSerializer.Serialize(WrapUser(ThisApplication.CurrentUser.SysName), options);


        return StatusCode(200, json);
      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
                Logger.Info("Error: " + response);
        return StatusCode(400, response);
      }
    }






    /////////////////// ВАЙПИСАТЕЛЬ ТИПОВ

    Object WrapObject_old(string GUID)
    {
      // Same reflective mapping as WrapObject below, except that version entries carry no creation
      // time.
      try
      {
        TDMSObject curObject = ThisApplication.GetObjectByGUID(GUID);
        if (curObject == null) return "В системе не найден объект с GUID = " + GUID;

        JObject _curObject = new JObject();



        foreach (System.Reflection.PropertyInfo property in _curObject.GetType().GetProperties())
        {
          System.Reflection.PropertyInfo sourceProperty = curObject.GetType().GetProperty(property.Name);
          if (sourceProperty != null)
          {
            var valuecur = sourceProperty.GetValue(curObject);

            switch (sourceProperty.PropertyType.Name)
            {
              case "TDMSObject":
                TDMSObject valuecurobject = (TDMSObject)valuecur;
                if (valuecurobject != null)
                {
                  _curObject.GetType().GetProperty(sourceProperty.Name).SetValue(_curObject, valuecurobject.GUID);
                }
                break;

              case "TDMSUser":
                TDMSUser valuecurUser = (TDMSUser)valuecur;
                if (valuecurUser != null)
                {
                  _curObject.GetType().GetProperty(sourceProperty.Name).SetValue(_curObject, WrapUser(valuecurUser.SysName));
                }
                break;

              case "Boolean":
                _curObject.GetType().GetProperty(sourceProperty.Name).SetValue(_curObject, valuecur);
                break;

              default:
                _curObject.GetType().GetProperty(sourceProperty.Name).SetValue(_curObject, valuecur != null ? valuecur.ToString() : null);
                break;
            }
          }
        }
        int i = 0;
        _curObject.TAttributes = new JAttribute[curObject.Attributes.Count];
        foreach (TDMSAttribute attribute in curObject.Attributes)
        {
          _curObject.TAttributes[i] = (JAttribute)WrapAttribute(attribute); i++;
        }
        i = 0;
        TDMSVersions curv = curObject.Versions;
        _curObject.TVersions = new JVersion[curv.Count];


        foreach (TDMSObject obj in curv)
        {
          _curObject.TVersions[i] = new JVersion() { VersionDescription = obj.VersionDescription, VersionName = obj.VersionName, GUID = obj.GUID };
          i++;
        }


        return _curObject;
      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
        return response;
      }


    }
    Object WrapObject(string GUID)
    {
            try
            {
                // Builds a JObject from an object. Each JObject property takes the same-named
                // TDMSObject property when there is one, attributes come from WrapAttribute, and
                // versions are listed. On error, the message string is returned instead of a
                // JObject.
                TDMSObject curObject = ThisApplication.GetObjectByGUID(GUID);
                if (curObject == null) return "В системе не найден объект с GUID = " + GUID;

                JObject _curObject = new JObject();

                // Only properties that exist on both types are copied; JObject properties without
                // a TDMSObject counterpart keep their defaults.
                foreach (System.Reflection.PropertyInfo property in _curObject.GetType().GetProperties())
                {
                    System.Reflection.PropertyInfo sourceProperty = curObject.GetType().GetProperty(property.Name);
                    if (sourceProperty != null)
                    {
                        var valuecur = sourceProperty.GetValue(curObject);

                        // The branch is chosen by the source property's type name: a TDMSObject
                        // value becomes its GUID (for example a parent object becomes the parent's
                        // GUID string), a TDMSUser becomes a nested JUser, Boolean is copied
                        // as-is, and anything else becomes its ToString text or null.
                        switch (sourceProperty.PropertyType.Name)
                        {
                            case "TDMSObject":
                                TDMSObject? valuecurobject = (TDMSObject?)valuecur;
                                if (valuecurobject != null)
                                {
                                    _curObject.GetType().GetProperty(sourceProperty.Name).SetValue(_curObject, valuecurobject.GUID);
                                }
                                break;

                            case "TDMSUser":
                                TDMSUser valuecurUser = (TDMSUser)valuecur;
                                if (valuecurUser != null)
                                {
                                    // The JObject property receiving a user must accept the object
                                    // WrapUser returns, either a JUser or its not-found string.
                                    _curObject.GetType().GetProperty(sourceProperty.Name).SetValue(_curObject, WrapUser(valuecurUser.SysName));
                                }
                                break;

                            case "Boolean":
                                _curObject.GetType().GetProperty(sourceProperty.Name).SetValue(_curObject, valuecur);
                                break;

                            default:
                                _curObject.GetType().GetProperty(sourceProperty.Name).SetValue(_curObject, valuecur != null ? valuecur.ToString() : null);
                                break;
                        }
                    }
                }
                int i = 0;
                // One slot per attribute. A type WrapAttribute does not handle leaves its slot
                // null.
                _curObject.TAttributes = new JAttribute[curObject.Attributes.Count];
                foreach (TDMSAttribute attribute in curObject.Attributes)
                {
                    _curObject.TAttributes[i] = (JAttribute)WrapAttribute(attribute); i++;
                }
                i = 0;
                TDMSVersions curv = curObject.Versions;
                _curObject.TVersions = new JVersion[curv.Count];


                foreach (TDMSObject obj in curv)
                {
                    // Each version lists description, name, GUID and creation time as text; the
                    // null-conditional keeps a missing creation time as null.
                    _curObject.TVersions[i] = new JVersion() { VersionDescription = obj.VersionDescription, VersionName = obj.VersionName, GUID = obj.GUID, VersionCreateTime = obj?.VersionCreateTime?.ToString()};
                    i++;
                }


                return _curObject;
            }
            catch (Exception ex)
            {
                // Callers cast the result to JObject, so this error string surfaces there as
                // InvalidCastException.
                response = ex.Message + "\n" + ex.StackTrace;
                return response;
            }


        }

    Object WrapAttribute(TDMSAttribute attribute)
    {
      try
      {
        // Stays null for any attribute type not listed in the switch, and that null is what gets
        // returned.
        JAttribute? _attribute = null;

        switch (attribute.Type)
        {
          case TDMSDataType.tdmInteger:
          case TDMSDataType.tdmBoolean:
          case TDMSDataType.tdmDateTime:
          case TDMSDataType.tdmMemo:
            // These types are sent as text, with null turned into an empty string.
            _attribute = new JAttribute() { SysName = attribute.AttributeDefName, Value = attribute.Value?.ToString() ?? "", Type = attribute.Type.ToString() };
            break;

          case TDMSDataType.tdmObjectTypeTable:
            TDMSObject? Object = attribute.Object;
            // References are sent by identifier: objects by GUID, users by SysName, classifiers by
            // SysName, with an empty string when unset.
            _attribute = new JAttribute() { SysName = attribute.AttributeDefName, Value = Object?.GUID ?? "", Type = attribute.Type.ToString() };
            break;

          case TDMSDataType.tdmUserTypeTable:
            TDMSUser? User = attribute.User;
            _attribute = new JAttribute() { SysName = attribute.AttributeDefName, Value = User?.SysName ?? "", Type = attribute.Type.ToString() };
            break;

          case TDMSDataType.tdmDouble:
          case TDMSDataType.tdmString:
            // Double and string values are passed through as they are, without ToString.
            _attribute = new JAttribute() { SysName = attribute.AttributeDefName, Value = attribute.Value ?? "", Type = attribute.Type.ToString() };
            break;

          case TDMSDataType.tdmClassifier:
          case TDMSDataType.tdmStorageType:
            TDMSClassifier? Classifier = attribute.Classifier;
            _attribute = new JAttribute() { SysName = attribute.AttributeDefName, Value = Classifier?.SysName ?? "", Type = attribute.Type.ToString() };
            break;

          case TDMSDataType.tdmObjectTypeTableMultiple:
            TDMSTableAttribute rows = attribute.Rows;
            int rowCount = rows.Count;
            if (rowCount != 0)
            {
              // Column count comes from the first row and sizes every row's cell array.
              int columnCount = attribute.Rows[0].Attributes.Count;

              JAttribute _multiplettableattribute = new JAttribute();
              _multiplettableattribute.SysName = attribute.AttributeDefName;
              _multiplettableattribute.Type = attribute.Type.ToString();

              _multiplettableattribute.TTableRows = new JTableRow[rowCount];
              _attribute = _multiplettableattribute;

              int i = 0;
              foreach (TDMSTableAttributeRow row in attribute.Rows)
              {
                JTableRow tableRow = new JTableRow();
                tableRow.TAttributes = new JAttribute[columnCount];

                int j = 0;

                foreach (TDMSAttribute cell in row.Attributes)
                {
                  // Each cell is wrapped by a recursive call, so cells use the same per-type
                  // rules.
                  tableRow.TAttributes[j] = (JAttribute)WrapAttribute(cell);
                  j++;
                }
                _multiplettableattribute.TTableRows[i] = tableRow;
                i++;
              }
            }
            else
            {
              JAttribute _multiplettableattribute = new JAttribute();
              _multiplettableattribute.SysName = attribute.AttributeDefName;
              _multiplettableattribute.Type = attribute.Type.ToString();

              // An empty table yields an empty TTableRows array rather than null.
              _multiplettableattribute.TTableRows = new JTableRow[0];
              _attribute = _multiplettableattribute;
            }
            break;
        }
        return _attribute;
      }
      catch (Exception ex)
      {
        // The error text is returned in place of a JAttribute; the callers' casts then throw.
        return (ex.Message + "\n" + ex.StackTrace);
      }
    }

    /// <summary>
    /// Fills a JObjectDef for a named object type. The switch only handles properties whose source
    /// type is TDMSFileDefs or TDMSStatuses, so every other JObjectDef property keeps its default.
    /// </summary>
    Object WrapObjectDef(string ObjectDefName)
    {
        try
        {

        TDMSObjectDef ot = ThisApplication.ObjectDefs[ObjectDefName];
        // Unknown type name returns a string, which callers serialize as a JSON string.
        if (ot == null) return "В системе не найден тип объекта " + ObjectDefName;

        JObjectDef _jot = new JObjectDef();



        foreach (System.Reflection.PropertyInfo property in _jot.GetType().GetProperties())
        {
          System.Reflection.PropertyInfo sourceProperty = ot.GetType().GetProperty(property.Name);
          if (sourceProperty != null)
          {

            int i;
            switch (sourceProperty.PropertyType.Name)
            {
              case "TDMSFileDefs":
                TDMSFileDefs fileDefs = (TDMSFileDefs)(sourceProperty.GetValue(ot));
                _jot.FileDefs = new JFileDef[fileDefs.Count]; i = 0;
                foreach (TDMSFileDef fileDef in fileDefs)
                {
                  // Extensions are copied as the raw list string, as AddFiles later reads it.
                  _jot.FileDefs[i] = new JFileDef() { Description = fileDef.Description, Extensions = fileDef.Extensions, Sysname = fileDef.SysName };
                  i++;
                }
                break;

              case "TDMSStatuses":
                TDMSStatuses statuses = (TDMSStatuses)(sourceProperty.GetValue(ot));
                _jot.Statuses = new JStatus[statuses.Count]; i = 0;
                foreach (TDMSStatus status in statuses)
                {
                  _jot.Statuses[i] = new JStatus() { Description = status.Description, SysName = status.SysName };
                  i++;
                }
                break;

              default:
                break;
            }

          }

        }



        return _jot;
      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
        return response;
      }


    }
    Object WrapUser_old(string SysName)
    {
      try
      {

        // Saves pending changes before the lookup. Compared with WrapUser below, this variant
        // omits AllowLogin, attributes and groups.
        ThisApplication.SaveChanges();

        TDMSUser curUser = ThisApplication.Users[SysName];

        if (curUser == null) return "Пользователь не найден";


        JUser _curUser = new JUser();
        _curUser.SysName = curUser.SysName;
        _curUser.Description = curUser.Description;
        _curUser.FirstName = curUser.FirstName;
        _curUser.LastName = curUser.LastName;
        _curUser.MiddleName = curUser.MiddleName;

        _curUser.Login = curUser.Login;
        _curUser.Phone = curUser.Phone;



        TDMSClassifier? curUserDepartment = curUser.DepartmentClassifier;
        if (curUserDepartment != null)
        {
          if (curUserDepartment.InternalObject != null)
          {
            _curUser.DepartmentClassifier = new JClassifier() { Description = curUserDepartment.Description, Code = curUserDepartment.Code, SysName = curUserDepartment.SysName };
          }
        }

        TDMSClassifier? curUserPosition = curUser.PositionClassifier;
        if (curUserPosition != null)
        {
          if (curUserPosition.InternalObject != null)
          {
            _curUser.PositionClassifier = new JClassifier() { Description = curUserPosition.Description, Code = curUserPosition.Code, SysName = curUserPosition.SysName };
          }
        }


        return _curUser;
      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
        return response;
      }


    }
    Object WrapUser(string SysName)
    {
      try
      {


        // Builds a JUser with the basic fields, both classifiers, all attributes via
        // WrapAttribute, and group SysName and Description; returns a string on failure.
        TDMSUser curUser = ThisApplication.Users[SysName];

        if (curUser == null) return "Пользователь не найден";


        JUser _curUser = new JUser()
        {
          SysName = curUser.SysName,
          Description = curUser.Description,
          FirstName = curUser.FirstName,
          LastName = curUser.LastName,
          MiddleName = curUser.MiddleName,

          Login = curUser.Login,
          Phone = curUser.Phone,
          AllowLogin = curUser.AllowLogin,
        };

        TDMSClassifier? curUserDepartment = curUser.DepartmentClassifier;
        // A classifier is only exposed when it has an InternalObject behind it; otherwise the
        // field stays null.
        if (curUserDepartment != null && curUserDepartment.InternalObject != null)
        {
          _curUser.DepartmentClassifier = new JClassifier()
          {
            Description = curUserDepartment.Description,
            Code = curUserDepartment.Code,
            SysName = curUserDepartment.SysName
          };
        }

        TDMSClassifier? curUserPosition = curUser.PositionClassifier;
        if (curUserPosition != null && curUserPosition.InternalObject != null)
        {
          _curUser.PositionClassifier = new JClassifier()
          {
            Description = curUserPosition.Description,
            Code = curUserPosition.Code,
            SysName = curUserPosition.SysName
          };
        }

        int i = 0;
        _curUser.TAttributes = new JAttribute[curUser.Attributes.Count];
        foreach (TDMSAttribute attribute in curUser.Attributes)
        {
          _curUser.TAttributes[i] = (JAttribute)WrapAttribute(attribute); i++;
        }
        // Groups are mapped to SysName and Description only.
        _curUser.Groups = curUser.Groups.Select(g => new JGroup() { SysName = g.SysName, Description = g.Description }).ToArray();

        return _curUser;
      }
      catch (Exception ex)
      {
        response = ex.Message + "\n" + ex.StackTrace;
        return response;
      }

    }
                
        /// <summary>
        /// Requests a token with Windows integrated credentials and returns the response body as
        /// text. The endpoint comes from the TDMSAPI_TOKEN_URL environment variable, with a
        /// built-in fallback.
        /// </summary>
        public Object Getaccesstoken()
        {
            
            
            HttpWebRequest tokenRequest = (HttpWebRequest)WebRequest.Create(Environment.GetEnvironmentVariable("TDMSAPI_TOKEN_URL") ?? "http://tokenserver.example:444/token?authType=WIN");
            tokenRequest.Method = "POST";
            tokenRequest.Accept = "/";
            tokenRequest.ContentType = "text/plain";
            tokenRequest.Headers.Add("WWW-Authenticate", "Negotiate");
                        
            using (Stream stream = tokenRequest.GetRequestStream ())
            {
                using (StreamWriter writer = new StreamWriter (stream))
                {
                    // The body is a single form-encoded line, sent with a text/plain content type.
                    writer.WriteLine ("grant_type=password&client_id=Web");
                }
            }
            // DefaultNetworkCredentials supplies the identity the service process runs under.
            tokenRequest.Credentials=CredentialCache.DefaultNetworkCredentials;
            WebResponse response = tokenRequest.GetResponse();
            StreamReader reader=new StreamReader(response.GetResponseStream());
            var token=reader.ReadToEnd();
            reader.Close();          

            return StatusCode(200, token);

        }
        

        /// <summary>
        /// POST test route: saves pending changes and returns the Base64 form of a fixed string,
        /// encoded with the platform default encoding.
        /// </summary>
        [Route("api/test")]
        [HttpPost]
        public Object Test([FromBody] JRequest requestobject)
        {
            var uid=System.Convert.ToBase64String(System.Text.Encoding.Default.GetBytes("testuser:<password>"));
            ThisApplication.SaveChanges();
            return StatusCode(200, uid);
        }

        /// <summary>
        /// GET redirect into the web client. With a guid query value that matches an object, the
        /// redirect locates that object by handle; otherwise it goes to the bare client URL.
        /// </summary>
        [Route("geturl")]
        [HttpGet]
        [ApiExplorerSettings(IgnoreApi = true)]
        public RedirectResult GetUrl()
        {
            var Req = Request;
            // Interpolation turns a missing query value into an empty string, so guid is never
            // null here.
            var guid = $"{Req.Query["guid"]}";
            
            string clientserverURL = (string)ThisApplication.Context.CommandManager.Run("GetServerURL");
            //объект по гуиду
            if (guid is not null)
            {
                TDMSObject curObject = ThisApplication.GetObjectByGUID(guid);
                if (curObject != null)
                {
                    // Same link shape as Geturlobject: base + "client/#locate/" + handle.
                    clientserverURL = clientserverURL + "client/#locate/" + curObject.Handle;
                }
            }

            return Redirect(clientserverURL);

        }


        
        /// <summary>
        /// Builds a JObject for the GUID in the query string, inline rather than through
        /// WrapObject. A user property is reduced to SysName, Description and Login, and attributes
        /// are mapped here directly.
        /// </summary>
        public object MastermethodGet()
        {

            try
            {
                var Req = Request;
                var guid = $"{Req.Query["GUID"]}";

                // Interpolating a missing "GUID" query value gives an empty string, which is
                // rejected with 404.
                if (guid == "")
                {
                    response = "В запросе не найден параметр 'GUID'";
                    return StatusCode(404, response);
                }
                TDMSObject curObject = ThisApplication.GetObjectByGUID(guid);

                if (curObject == null)
                {
                    response = "В системе не найден объект с GUID ='" + guid + "'";
                    return StatusCode(404, response);
                }

                JObject _curObject = new JObject();
                
                foreach (System.Reflection.PropertyInfo property in _curObject.GetType().GetProperties())
                {
                    System.Reflection.PropertyInfo sourceProperty = curObject.GetType().GetProperty(property.Name);
                    if (sourceProperty != null)
                    {


                        var valuecur = sourceProperty.GetValue(curObject);

                        switch (sourceProperty.PropertyType.Name)
                        {
                            case "TDMSObject":
                                TDMSObject? valuecurobject = (TDMSObject?)valuecur;
                                if (valuecurobject != null)
                                {
                                    _curObject.GetType().GetProperty(sourceProperty.Name).SetValue(_curObject, valuecurobject.GUID);
                                }
                                break;

                            case "TDMSUser":
                                TDMSUser valuecurUser = (TDMSUser)valuecur;
                                if (valuecurUser != null)
                                {
                                    JUser user=new JUser();
                                    user.SysName = valuecurUser.SysName;
                                    user.Description = valuecurUser.Description;
                                    user.Login= valuecurUser.Login;
                                    _curObject.GetType().GetProperty(sourceProperty.Name).SetValue(_curObject, user);
                                }
                                break;

                            case "Boolean":
                                _curObject.GetType().GetProperty(sourceProperty.Name).SetValue(_curObject, valuecur);
                                break;

                            default:
                                // Unlike WrapObject, a null value here makes ToString throw, so
                                // the request answers 400.
                                _curObject.GetType().GetProperty(sourceProperty.Name).SetValue(_curObject, valuecur.ToString());
                                break;
                        }
                    }
                }

                int i = 0;


                _curObject.TAttributes = new JAttribute[curObject.Attributes.Count];
                foreach (TDMSAttribute attribute in curObject.Attributes)
                {
                    // Attributes without a value get an empty-string entry and advance the index.
                    if (attribute.Value == null)
                    {
                        _curObject.TAttributes[i] = new JAttribute() { SysName = attribute.AttributeDefName, Value = "", Type=attribute.Type.ToString() };
                        i++; continue;
                    }
                    
                    // Types outside these cases, such as table attributes, do not advance i, so
                    // the next attribute fills that slot and the trailing slots stay null.
                    switch (attribute.Type)
                    {
                        case TDMSDataType.tdmInteger:
                        case TDMSDataType.tdmBoolean:
                        case TDMSDataType.tdmDateTime:
                        case TDMSDataType.tdmMemo:
                            _curObject.TAttributes[i] = new JAttribute() { SysName = attribute.AttributeDefName, Value = attribute.Value.ToString(), Type = attribute.Type.ToString() };
                            i++;
                            break;

                        case TDMSDataType.tdmObjectTypeTable:
                            TDMSObject Object = attribute.Object;
                            _curObject.TAttributes[i] = new JAttribute() { SysName = attribute.AttributeDefName, Value = Object.GUID, Type = attribute.Type.ToString() };
                            i++;
                            break;

                        case TDMSDataType.tdmUserTypeTable:
                            TDMSUser User = attribute.User;
                            _curObject.TAttributes[i] = new JAttribute() { SysName = attribute.AttributeDefName, Value = User.SysName, Type = attribute.Type.ToString() };
                            i++;
                            break;

                        case TDMSDataType.tdmDouble:
                        case TDMSDataType.tdmString:
                            _curObject.TAttributes[i] = new JAttribute() { SysName = attribute.AttributeDefName, Value = attribute.Value, Type = attribute.Type.ToString() };
                            i++;
                            break;

                        case TDMSDataType.tdmClassifier:
                        case TDMSDataType.tdmStorageType:
                            TDMSClassifier Classifier = attribute.Classifier;
                            _curObject.TAttributes[i] = new JAttribute() { SysName = attribute.AttributeDefName, Value = Classifier.SysName, Type = attribute.Type.ToString() };
                            i++;
                            break;
                    }
                }
        

                var options = new JsonSerializerOptions
                {
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All, UnicodeRanges.Cyrillic),
                    WriteIndented = true
                };

                string json = System.Text.Json.JsonSerializer.Serialize(_curObject, options); ;
                return StatusCode(200, json);
            }
            catch (Exception ex)
            {
                response = ex.Message + "\n" + ex.StackTrace;
                Logger.Info("Error: " + response);
                return StatusCode(400, response);
            }
        }

    /// <summary>
    /// Authorized GET route that always sends the main file of one fixed object, zipped as
    /// "archive.zip". The "abc" query value is only logged.
    /// </summary>
    [Authorize]
        [HttpGet]
    [Route("getfile")]
    public object MastermethodGet2()
    {

      var Req = Request;
      var abc = $"{Req.Query["abc"]}";
            
            Logger.Info(abc);
            TDMSObject currobject=ThisApplication.GetObjectByGUID("{4A28D5FE-A03E-4102-AC64-656C2074060E}");
            if (currobject == null) return StatusCode(404, "В системе не найден объект с GUID = {4A28D5FE-A03E-4102-AC64-656C2074060E}");
      
      TDMSFile file=currobject.Files.Main;
      byte[] FileData = file.Data as byte[];
      Logger.Info(file.FileName);
      // Logs the folder of the running assembly.
      string assemblyFolder= System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      Logger.Info(assemblyFolder);
      

      byte[] filed;
      using (var memoryStream = new MemoryStream())
      {
        // leaveOpen keeps the MemoryStream alive after the archive is disposed, and the archive
        // must be disposed before ToArray so the zip is complete.
        using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
        {
          // Create the zip archive entry
          var zipEntry = archive.CreateEntry(file.FileName);

          // Write the file data to the zip archive entry
          using (var entryStream = zipEntry.Open())
          {
            entryStream.Write(FileData);
          }
        }

        filed = memoryStream.ToArray();
      }


      var result = new FileContentResult (filed, "application/octet-stream"){FileDownloadName = "archive.zip"} ;
      


      return result;
    }
        
        /// <summary>
        /// Calls a script function named by Submode in the form "Script.Function", passing the
        /// optional Parameters; TryInvoke serializes the result or maps errors to 404 or 400.
        /// </summary>
        public Object Executefunc()
        {
            return TryInvoke(() => ExecuteFunc(jrequest.Submode, jrequest.Parameters ?? new JParam[0] { }));
        }

        /// <summary>
        /// Validates the name, converts the parameters to typed values, then runs the script
        /// function and saves changes.
        /// </summary>
        private Object ExecuteFunc(string FuncName, JParam[] Params)
        {
            if (string.IsNullOrWhiteSpace(FuncName))
                throw new ArgumentException("Не указано имя функции");

            // Exactly one dot is required: "S.F" splits into script S and function F, while
            // "S.F.G" or "S" is rejected.
            var funcNameParts = FuncName.Split('.');
            if (funcNameParts.Length != 2)
            {
                throw new Exception($"Некорректное имя функции расширения (\"{FuncName}\")");
            }


            // Only functions the script text declares with "extern" can be run this way.
            if (CheckExternFunction(TA, funcNameParts[0], funcNameParts[1]))
            {
                // The script call always takes ten arguments. Unused slots stay null, and more
                // than ten parameters overflow the array, which ends in 400.
                var modParams = new object[10];
                for (int i = 0; i < Params.Length; i++)
                {
                    var p = Params[i];
                    // Untyped and "string" parameters pass their text unchanged; other types are
                    // converted.
                    if (p.Type is null)
                    {
                        modParams[i] = p.Value;
                    }
                    else
                    {
                        var pt=p.Type.ToLower();
                        if (pt == "string")
                        {
                            modParams[i] = p.Value;
                        }
                        else
                        {
                            // The type name is lower-cased first and looked up in TypeAliases.
                            // Names outside that table go to Type.GetType in their lower-cased
                            // form, and Type.GetType matches type names case-sensitively.
                            if (!TypeAliases.TryGetValue(pt, out var t))
                            {
                                t = Type.GetType(pt);
                            }
                            if (t is null)
                            {
                                throw new Exception($"Тип {pt} не найден");
                            }
                            modParams[i] = ConvertParamToType(p.Value, t);
                        }
                    }
                }
                var tr=TA.ExecuteScript(funcNameParts[0], funcNameParts[1], modParams[0], modParams[1], modParams[2], modParams[3], modParams[4], modParams[5], modParams[6], modParams[7], modParams[8], modParams[9]);
                // Changes the script made are saved before its result is returned.
                TA.SaveChanges();
                return tr;
            }
            else
            {
                throw new Exception($"Не найдена функция расширения {FuncName}, либо недостаточно прав для её вызова");
            }

        }

        /// <summary>
        /// Decides whether a script declares a function as extern by scanning the script text read
        /// through DC, whose permission checks are turned off.
        /// </summary>
        private bool CheckExternFunction(TDMSApplication TA, string ScriptSysName, string ExternFunctionName)
        {
            DC.Schema.TryGetScriptTextByOwner(ScriptSysName, out string externText);
            // Texts shorter than five characters are treated as declaring nothing.
            if (externText.Length < 5)
            {
                return false;
            }
            // Matches a line that starts, after optional whitespace, with "extern", whitespace and
            // the exact function name, ignoring case, with no word character right after it: "
            // Extern DoIt(x)" matches DoIt, but "extern DoItNow" does not.
            var regex = new Regex(@"^\s*extern\s+" + Regex.Escape(ExternFunctionName) + @"(?!\w)",
                RegexOptions.Multiline | RegexOptions.IgnoreCase);
            if (regex.IsMatch(externText))
            {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Converts request text to a parameter type through its TypeDescriptor converter; enum and
        /// array types are refused outright.
        /// </summary>
        private object ConvertParamToType(string Value, Type ParameterType)
        {
            if (ParameterType.IsEnum)
            {
                throw new NotSupportedException("Параметры типа перечисления не поддерживаются");
            }
            if (ParameterType.IsArray)
            {
                throw new NotSupportedException("Параметры типа массива не поддерживаются");
            }


            // ConvertFromString follows the current culture, so a value such as "3,5" or "3.5" for
            // a double depends on the server's decimal separator.
            return TypeDescriptor.GetConverter(ParameterType).ConvertFromString(Value);


        }

        /// <summary>
        /// Returns events matching APIEventFilters, with errors turned into 400 by TryInvoke.
        /// </summary>
        public Object Getapievents()
        {
            return TryInvoke(() => GetAPIEvents(jrequest.APIEventFilters));
        }

        
        /// <summary>
        /// Validates the filters, runs one stored query per filter, and flattens all rows into
        /// JAPIEvent records.
        /// </summary>
        private JAPIEvent[] GetAPIEvents(JAPIEventFilter[] APIEventFilters)
        {
            if (APIEventFilters == null) throw new ArgumentNullException("Не заданы фильтры для отбора событий");
            if (APIEventFilters.Length == 0) throw new ArgumentException("Не задан ни один фильтр для отбора событий");
            if (APIEventFilters.Any(f => string.IsNullOrWhiteSpace(f.Type))) throw new ArgumentException("Не задан тип события в фильтре отбора событий");
            // Filter types have the form etype or etype@otype: etype is at least three characters
            // with no whitespace or '@', and everything after the first '@' is the object type.
            // "Abc@DOC" gives etype "Abc" and otype "DOC"; "Ab" fails.
            var regex = new Regex(@"^(?<etype>[^\s@]{3,})(@(?<otype>.+))?$");
            var events = APIEventFilters.SelectMany((f) => {
                var matches = regex.Match(f.Type);
                if (!matches.Success) throw new ArgumentException("Некорректный идентификатор типа события: " + f.Type);

                var otype = matches.Groups["otype"].Value;
                var etype = matches.Groups["etype"].Value;

                TDMSQuery? query;
                string? prefix;
                if (otype.Length > 0)
                {
                    // With an object type the event is a standard one: etype must parse as
                    // TDMSEventType (case-sensitive, numeric strings also accepted), and otype
                    // must name an existing object type.
                    if (!Enum.TryParse<TDMSEventType>(etype, out var et)) throw new ArgumentException($"Некорректный идентификатор стандартного типа события: {etype} ");
                    if (TA.ObjectDefs[otype] == null) throw new ArgumentException($"Некорректный идентификатор типа объекта: {otype} ");

                    query = TA.Queries["Q_API_StdEvents"];
                    if (query == null) throw new Exception($"В конфигурации отсутствует выборка Q_API_StdEvents");
                    query.SetParameter("etype", (int)et);
                    query.SetParameter("otype", otype);
                    prefix = null;
                }
                else
                {
                    // Without an object type the event is a custom one: its descriptions carry the
                    // prefix "AE[type]", and the query matches that prefix followed by a wildcard.
                    query = TA.Queries["Q_API_APIEvents"];
                    if (query == null) throw new Exception($"В конфигурации отсутствует выборка Q_API_APIEvents");
                    prefix = $"AE[{f.Type}]";
                    query.SetParameter("descr", $"{prefix}*");
                }

                // A missing From or Before widens the range to DateTime.UnixEpoch or
                // DateTime.MaxValue.
                if (f.From == default) query.SetParameter("from", DateTime.UnixEpoch);
                else query.SetParameter("from", f.From);
                if (f.Before == default) query.SetParameter("before", DateTime.MaxValue);
                else query.SetParameter("before", f.Before);

                var sheet=query.Sheet;
                // Lazy iterator over the sheet. SelectMany fully reads one filter's rows before
                // calling the selector for the next filter, and the ToArray call drives all of it.
                static IEnumerable<JAPIEvent> EventGenerator(TDMSSheet sheet, string etype, string prefix, TDMSAPIController thisController)
                {
                    for (int i = 0; i < sheet.RowsCount; i++)
                    {
                        // Sheet columns are read as time, message, ObjectGuid, GUID and
                        // ObjectDefName. Custom events drop the prefix from the message:
                        // "AE[X]hello" becomes "hello".
                        yield return new JAPIEvent {
                            Time = thisController.ObjectDateTimeKindFix(sheet.GetCellValue(i, 0)),
                            Type = etype,
                            Message = prefix == null ?
                                ((object)sheet.GetCellValue(i, 1))?.ToString() :
                                ((object)sheet.GetCellValue(i, 1))?.ToString().Substring(prefix.Length),
                            TObject = new JObject()
                            {
                                ObjectGuid = ((object)sheet.GetCellValue(i, 2))?.ToString(),
                                GUID = ((object)sheet.GetCellValue(i, 3))?.ToString(),
                                ObjectDefName = ((object)sheet.GetCellValue(i, 4))?.ToString()
                            }
                        };
                    }
                }

                return EventGenerator(sheet, etype, prefix, this);
            });
            return events.ToArray();
        }

        /// <summary>
        /// Short alias for ThisApplication used by the script and event code.
        /// </summary>
        private TDMSApplication TA
        {
            get
            {
                return ThisApplication;
            }
        }
        
        /// <summary>
        /// Data context read lazily from the application on first use and cached in _DC, with
        /// permission checks switched off on it at that moment.
        /// </summary>
        private DC DC
        {
            get
            {
                if (_DC is null)
                {
                    _DC = ThisApplication.Context.Data;
                    _DC.IsCheckPermissions = false;
                }
                return _DC;
            }
        }

        /// <summary>
        /// Runs a function and shapes the response. An ObjectResult passes through, any other value
        /// is serialized by JSerialize into the string body, Exception404 gives 404, and any other
        /// exception gives 400 with its message only, without the stack trace the older handlers
        /// add.
        /// </summary>
        private Object TryInvoke(Func<Object> Function)
        {
            try
            {
                object ret = Function.Invoke();
                if (ret is ObjectResult)
                {
                    return ret;
                }
                return JSerialize(ret);
            }
            catch (Exception404 e)
            {
                return StatusCode(404, e.Message);
            }
            catch (Exception e)
            {
                return StatusCode(400, e.Message);
            }
        }
        
        /// <summary>
        /// Normalizes a cell value to UTC. An Unspecified time is only relabeled, so 10:00 stays
        /// 10:00 UTC; a Local time is shifted, so 10:00 at UTC+3 becomes 07:00 UTC; a non-DateTime
        /// gives default(DateTime).
        /// </summary>
        private DateTime ObjectDateTimeKindFix(Object v)
        {
            if (v is DateTime t)
            {
                if (t.Kind == DateTimeKind.Unspecified)
                {
                    return DateTime.SpecifyKind(t, DateTimeKind.Utc);
                }
                else
                {
                    return t.ToUniversalTime();
                }
            }
            return default;
        }

        /// <summary>
        /// Newtonsoft settings for TryInvoke: null members are left out, output is indented, and no
        /// $id/$ref reference markers are written.
        /// </summary>
        private static string JSerialize(Object Obj)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(Obj,
                new Newtonsoft.Json.JsonSerializerSettings
                {
                    PreserveReferencesHandling = Newtonsoft.Json.PreserveReferencesHandling.None,
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                    Formatting = Newtonsoft.Json.Formatting.Indented
                });
        }
        
        /// <summary>
        /// Calls a method reflectively with request parameters matched to its parameters by name,
        /// ignoring case. An unmatched parameter gets Type.Missing so an optional one takes its
        /// default, and a null Params list passes no arguments at all.
        /// </summary>
        private Object InvokeFunc(Object Obj, System.Reflection.MethodInfo Method, JParam[] Params = null)
        {
            object[] prms;
            if (Params != null)
            {
                var parameters = Method.GetParameters();
                prms = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    var p = parameters[i];
                    var v = Params.FirstOrDefault(jp => jp.Name.ToLower() == p.Name.ToLower());
                    if (v is null)
                        prms[i] = System.Type.Missing;
                    else
                    {
                        prms[i] = ConvertParamToType(v.Value, p.ParameterType);
                    }
                }
            }
            else
            {
                prms = null;
            }
            object ret;
            // Only methods whose return type is assignable to Task<object> are awaited through
            // Result; Task<string> and other Task<T> types are not, because generic classes are
            // invariant.
            if (
                Method.ReturnType.IsAssignableTo(typeof(System.Threading.Tasks.Task<Object>))
                )
            {
                try
                {
                    // DoNotWrapExceptions lets the method's own exception escape instead of a
                    // TargetInvocationException, and the AggregateException from Result is
                    // unwrapped to its inner exception.
                    ret = ((System.Threading.Tasks.Task<Object>)Method.Invoke(Obj, System.Reflection.BindingFlags.DoNotWrapExceptions, null, prms, null)).Result;
                }
                catch (AggregateException ae)
                {
                    throw ae.InnerException;
                }
            }
            else
            {
                ret = Method.Invoke(Obj, System.Reflection.BindingFlags.DoNotWrapExceptions, null, prms, null);
            }
            return ret;
        }

        /// <summary>
        /// Command class registered through TdmsApiAttribute as "GetServerURL"; Execute returns the
        /// UI's ClientReferer, which Geturlobject and GetUrl use as the base of their links.
        /// </summary>
        [TdmsApiAttribute("GetServerURL", "")]
        public class GetServerURL : ControllerBase
        {
            protected ServerConfiguration config;
            protected TDMSPermissions SysadminPermissions;
            public TDMSApplication ThisApplication;

            public GetServerURL(TDMSApplication thisApplication, TDMSObject thisObject)
            {
                SysadminPermissions = TDMSPermissions.GetSysadminPermissions(thisApplication.Context);
                ThisApplication = thisApplication;
            }

            public string Execute()
            {
                string clientserverURL = ThisApplication.Context.UI.ClientReferer;
                return clientserverURL;
            }
        }

        /// <summary>
        /// Thrown to make TryInvoke answer 404 with the exception message instead of 400.
        /// </summary>
        public class Exception404 : System.Exception
        {
            public Exception404(string message) : base(message) { }
        }

        /// <summary>
        /// Maps lower-case C# keyword names to types for ExecuteFunc; the keys must stay lower case
        /// because the requested type name is lower-cased before lookup, and "string" is handled
        /// before this table is consulted.
        /// </summary>
        private static readonly Dictionary<string, Type> TypeAliases = new Dictionary<string, Type>
            {
                { "byte", typeof(byte) },
                { "sbyte", typeof(sbyte) },
                { "short", typeof(short) },
                { "ushort", typeof(ushort) },
                { "int", typeof(int) },
                { "uint", typeof(uint) },
                { "long", typeof(long) },
                { "ulong", typeof(ulong) },
                { "float", typeof(float) },
                { "double", typeof(double) },
                { "decimal", typeof(decimal) },
                { "object", typeof(object) },
                { "bool", typeof(bool) },
                { "char", typeof(char) },
        };
    }


}
