// Stand-in of the host server's database: the sample configuration that fills the store at start.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Tdms
{
  internal static class SampleConfiguration
  {
    public const string RootFolder = "{0B5E6C1A-7F3D-4E2B-9A8C-1D2E3F4A5B6C}";
    public const string SampleDocument = "{4A28D5FE-A03E-4102-AC64-656C2074060E}";

    public static void Fill(TdmsServer server)
    {
      server.ApplicationName = "Архив документов (пример)";

      // Object types
      var folder = new TDMSObjectDef
      {
        SysName = "O_FOLDER", Description = "Папка", AttributeDefs = new TDMSAttributeDef[0],
        FileDefs = new TDMSFileDefs(new List<TDMSFileDef>()), Statuses = new TDMSStatuses(new List<TDMSStatus>())
      };
      var document = new TDMSObjectDef
      {
        SysName = "O_DOCUMENT", Description = "Документ",
        AttributeDefs = new[]
        {
          new TDMSAttributeDef("A_NAME", TDMSDataType.tdmString),
          new TDMSAttributeDef("A_NOTE", TDMSDataType.tdmMemo),
          new TDMSAttributeDef("A_PAGES", TDMSDataType.tdmInteger),
          new TDMSAttributeDef("A_WEIGHT", TDMSDataType.tdmDouble),
          new TDMSAttributeDef("A_SIGNED", TDMSDataType.tdmBoolean),
          new TDMSAttributeDef("A_DATE", TDMSDataType.tdmDateTime),
          new TDMSAttributeDef("A_BASE_DOC", TDMSDataType.tdmObjectTypeTable),
          new TDMSAttributeDef("A_AUTHOR", TDMSDataType.tdmUserTypeTable),
          new TDMSAttributeDef("A_DEPARTMENT", TDMSDataType.tdmClassifier),
          new TDMSAttributeDef("A_REFERENCES", TDMSDataType.tdmObjectTypeTableMultiple,
            new TDMSAttributeDef("A_REF_DOC", TDMSDataType.tdmObjectTypeTable), new TDMSAttributeDef("A_REF_NOTE", TDMSDataType.tdmString))
        },
        FileDefs = new TDMSFileDefs(new List<TDMSFileDef>
        {
          new TDMSFileDef { SysName = "F_TEXT", Description = "Текстовый файл", Extensions = "*.txt" },
          new TDMSFileDef { SysName = "F_PDF", Description = "Документ PDF", Extensions = "*.pdf" }
        }),
        Statuses = new TDMSStatuses(new List<TDMSStatus>
        {
          new TDMSStatus { SysName = "S_DRAFT", Description = "В работе" },
          new TDMSStatus { SysName = "S_APPROVED", Description = "Утвержден" }
        })
      };
      server.ObjectDefs.AddRange(new[] { folder, document });

      // Classifiers, groups and users; the first user is the system administrator
      server.Classifiers.AddRange(new[]
      {
        new TDMSClassifier { SysName = "POS_ENGINEER", Description = "Инженер", Code = "01" },
        new TDMSClassifier { SysName = "POS_CHIEF", Description = "Начальник отдела", Code = "02" },
        new TDMSClassifier { SysName = "DEP_DESIGN", Description = "Конструкторский отдел", Code = "10" },
        new TDMSClassifier { SysName = "DEP_ARCHIVE", Description = "Отдел архива", Code = "20" }
      });
      var engineers = new TDMSGroup { SysName = "GROUP_ENGINEERS", Description = "Инженеры" };
      var archivists = new TDMSGroup { SysName = "GROUP_ARCHIVE", Description = "Архивариусы" };
      server.Groups.AddRange(new[] { engineers, archivists });
      server.UserAttributeDefs.Add(new TDMSAttributeDef("A_USER_TABNUM", TDMSDataType.tdmString));

      var admin = User(server, "SYSADMIN", "sysadmin", "sysadmin", "Администратор", "Системный", "Администратор системы");
      admin.Type = "tdmSysAdmin";
      var test = User(server, "USER_TEST", "testuser", "<password>", "Тест", "Тестов", "Тестов Тест");
      test.MiddleName = "Тестович";
      test.Mail = "testuser@example.org";
      test.Department = server.Classifiers[2];
      test.Position = server.Classifiers[0];
      test.Groups.Add(engineers);
      test.Attributes["A_USER_TABNUM"].Value = "0042";
      var ivanov = User(server, "USER_IVANOV", "ivanov", "ivanov", "Иван", "Иванов", "Иванов Иван");
      ivanov.Department = server.Classifiers[3];
      ivanov.Position = server.Classifiers[1];
      ivanov.Groups.Add(engineers);
      ivanov.Groups.Add(archivists);
      server.WindowsAccount = admin.SysName;

      // Objects: the root folder and a document with a main file
      var root = new TDMSObject(server, folder, RootFolder) { Description = "Корневая папка" };
      var sample = new TDMSObject(server, document, SampleDocument) { Description = "Пример документа", StatusName = "S_DRAFT", Parent = root };
      sample.Files.Add("F_TEXT", "sample.txt", Encoding.UTF8.GetBytes("Пример содержимого файла"), "sample.txt");

      // Roles on the root folder: one for a user, one for a group
      var editor = new TDMSRoleDef
      {
        SysName = "ROLE_EDITOR", Description = "Редактор",
        Permissions = new TDMSPermissions { View = TDMSAllowType.tdmAllow, Edit = TDMSAllowType.tdmAllow, EditFiles = TDMSAllowType.tdmAllow }
      };
      var reader = new TDMSRoleDef { SysName = "ROLE_READER", Description = "Читатель", Permissions = new TDMSPermissions { View = TDMSAllowType.tdmAllow } };
      root.RoleList.Add(new TDMSRole { RoleDef = editor, User = test });
      root.RoleList.Add(new TDMSRole { RoleDef = reader, Group = engineers });

      // Scripts
      server.Scripts.Add(new TDMSScript
      {
        SysName = "SCRIPT_GLOBAL",
        Text = "' Обработчики событий объектов\nSub Object_BeforeCreate(Obj, Parent, Cancel)\nSub Object_Created(Obj, Parent, Cancel)",
        Functions = new Dictionary<string, Func<TDMSApplication, object[], object>>
        {
          // A new object starts in the first status of its type
          ["Object_BeforeCreate"] = (app, args) => ((TDMSObject)args[0]).StatusName = ((TDMSObject)args[0]).ObjectDef.Statuses.FirstOrDefault()?.SysName,
          // An object created without a description is named after its type and handle
          ["Object_Created"] = (app, args) =>
          {
            var o = (TDMSObject)args[0];
            if (o.Description == "") o.Description = o.ObjectDef.Description + " " + o.Handle;
            return null;
          }
        }
      });
      server.Scripts.Add(new TDMSScript
      {
        SysName = "SCRIPT_API",
        Text = "' Функции для API\nextern Sum(A, B)\nextern Notify(EventType, Message, ObjectGuid)\nFunction Hidden(A)",
        Functions = new Dictionary<string, Func<TDMSApplication, object[], object>>
        {
          ["Sum"] = (app, args) => Convert.ToInt64(args[0]) + Convert.ToInt64(args[1]),
          // Adds an API event to the journal and answers its description
          ["Notify"] = (app, args) =>
          {
            string description = $"AE[{args[0]}]{args[1]}";
            app.Server.Record(TDMSEventType.tdmEventScript, description, app.GetObjectByGUID(args[2] as string));
            return description;
          },
          ["Hidden"] = (app, args) => args[0]
        }
      });

      // Named queries
      server.Queries["QUERY_lock_status"] = () => TDMSQuery.Of(q => server.Objects.Where(o => o.GUID == (string)q.Parameters["GUID"]),
        ("GUID", o => o.GUID),
        ("LockUser", o => o.Locks.Values.Select(l => l.User.SysName).FirstOrDefault() ?? ""),
        ("LockTime", o => o.Locks.Values.Select(l => l.Time.ToString()).FirstOrDefault() ?? ""));
      server.Queries["Q_API_StdEvents"] = () => Events(server, (q, e) =>
        (int)e.Type == Convert.ToInt32(q.Parameters["etype"]) && e.ObjectDefName == (string)q.Parameters["otype"]);
      server.Queries["Q_API_APIEvents"] = () => Events(server, (q, e) => TDMSQuery.Like(e.Description, (string)q.Parameters["descr"]));
      server.Queries["Q_DOCUMENTS_BY_STATUS"] = () => TDMSQuery.Of(
        q => server.Objects.Where(o => o.ActiveVersion && o.ObjectDefName == "O_DOCUMENT" && o.StatusName == (string)q.Parameters["STATUS"]),
        ("Description", o => o.Description), ("GUID", o => o.GUID), ("StatusName", o => o.StatusName));
    }

    private static TDMSUser User(TdmsServer server, string sysName, string login, string password, string firstName, string lastName, string description)
    {
      var user = server.NewUser(sysName);
      user.Login = login;
      user.FirstName = firstName;
      user.LastName = lastName;
      user.Description = description;
      user.ChangePassword(password);
      return user;
    }

    // Journal records within the parameters "from" and "before" that pass the filter
    private static TDMSQuery Events(TdmsServer server, Func<TDMSQuery, TDMSJournalRecord, bool> filter) => TDMSQuery.Of(
      q => server.Journal.Where(e => e.Time >= Utc(q.Parameters["from"]) && e.Time < Utc(q.Parameters["before"]) && filter(q, e)),
      ("Time", e => e.Time), ("Message", e => e.Description), ("ObjectGuid", e => e.ObjectGuid), ("GUID", e => e.GUID), ("ObjectDefName", e => e.ObjectDefName));

    private static DateTime Utc(object value)
    {
      var time = Convert.ToDateTime(value);
      return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time;
    }
  }
}
