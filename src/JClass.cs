/*
 * Data shapes of the JSON API, with no logic of their own. JRequest gathers the inputs a call may
 * carry, and the other classes describe objects, files, versions, users, roles, permissions,
 * object types, locks and events in requests and replies. They nest: JObject holds arrays of
 * JAttribute, JFile and JVersion, and JAttribute holds JTableRow rows whose cells are JAttribute
 * again. JUser holds classifiers, groups and attributes. Fields absent from the JSON leave
 * reference properties null and value properties at their defaults.
 */
using System;
using System.ComponentModel;
using Microsoft.AspNetCore.Mvc;

namespace TDMSAPI.JClass
{
  /// <summary>
  /// One request type serves every call, so which members matter depends on the caller; members not
  /// sent stay null, and TFlag stays false.
  /// </summary>
  public class JRequest
  {
    public string Mode { get; set; }
    public string Submode { get; set; }
    public bool TFlag { get; set; }
    public JObject TObject { get; set; }
    public JObject[] TObjects { get; set; }
    public JParam[] Parameters { get; set; }
    public JCondition[] TConditions { get; set; }
    public JMail TMail { get; set; }
    public string[] Locktypes { get; set; }
    public JUser TUser { get; set; }
    public JUser[] TUsers { get; set; }
    public JAPIEventFilter[] APIEventFilters { get; set; }
  }

  public class JObject
  {
    /// <summary>
    /// ReadOnly(true) only marks the property for metadata; its setter stays public, so code can
    /// still assign it.
    /// </summary>
    [ReadOnly(true)] public string GUID { get; set; }
    [ReadOnly(true)] public string ObjectGuid { get; set; }
    [ReadOnly(true)] public string ObjectDefName { get; set; }
    [ReadOnly(true)] public string Parent { get; set; }
    /// <summary>
    /// Nullable, so a request that leaves it out can be told apart from one that sends false.
    /// </summary>
    [ReadOnly(true)] public bool? ActiveVersion { get; set; }
    public string Description { get; set; }
    public string StatusName { get; set; }
    public string VersionName { get; set; }
    public string VersionDescription { get; set; }
    [ReadOnly(true)] public JAttribute[] TAttributes { get; set; }
    [ReadOnly(true)] public JFile[] TFiles { get; set; }
    [ReadOnly(true)] public JVersion[] TVersions { get; set; }
  }

  public class JObjects
  {
    public JObject[] TObjects { get; set; }
  }

  public class JContent
  {
    public JShortObject[] TContent { get; set; }
  }

  public class JShortObject
  {
    public string Description { get; set; }
    public string GUID { get; set; }
    public string ObjectDefName { get; set; }
    public string StatusName { get; set; }
    /// <summary>
    /// Plain bool here, unlike JObject.ActiveVersion, so a missing value reads as false.
    /// </summary>
    public bool ActiveVersion { get; set; }
    public bool Primary { get; set; }
  }

  public class JVersion
  {
    public string VersionDescription { get; set; }
    public string VersionName { get; set; }
    public string GUID { get; set; }
    /// <summary>
    /// Times are strings in these shapes, so their format is set by the code that fills them.
    /// </summary>
    public string VersionCreateTime { get; set; }
  }

  public class JAttribute
  {
    public string SysName { get; set; }
    /// <summary>
    /// Typed as object: System.Text.Json deserializes a JSON value into such a property as a
    /// JsonElement, not as a string or number, so code that reads it must handle that.
    /// </summary>
    public object Value { get; set; }
    public string Type { get; set; }
    /// <summary>
    /// Filled for table attributes; each row's cells are JAttribute again, so tables nest through
    /// JTableRow.
    /// </summary>
    public JTableRow[] TTableRows { get; set; }
  }

  public class JTableRow
  {
    public JAttribute[] TAttributes { get; set; }
  }

  public class JFile
  {
    public string FileName { get; set; }
    public string FileDefName { get; set; }
    public string WorkFileName { get; set; }
    public string UploadUser { get; set; }
    public string CreateTime { get; set; }
    public string ModifyTime { get; set; }
    public string UploadTime { get; set; }
    public string Handle { get; set; }
    /// <summary>
    /// An MVC action result that holds the bytes, content type and download name; System.Text.Json
    /// writes its byte array as base64.
    /// </summary>
    public FileContentResult FileContent { get; set; }
  }

  public class JParam
  {
    public string Name { get; set; }
    public string Value { get; set; }
    public string Type { get; set; }
  }

  public class JCondition
  {
    public string Type { get; set; }
    public string Value { get; set; }
    public string SysName { get; set; }
  }

  public class JMail
  {
    public string Subject { get; set; }
    public string Body { get; set; }
    public string[] To { get; set; }
    public string[] AttachmentObjects { get; set; }
  }

  public class JUser
  {
    public string SysName { get; set; }
    public string Description { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string MiddleName { get; set; }
    public string Login { get; set; }
    public string Mail { get; set; }
    public string Phone { get; set; }
    public string Password { get; set; }
    /// <summary>
    /// Nullable so that leaving it out differs from sending false.
    /// </summary>
    public bool? AllowLogin { get; set; }
    /// <summary>
    /// Plain int: when it is absent from the JSON it reads as 0.
    /// </summary>
    public int AuthType { get; set; }
    public JClassifier DepartmentClassifier { get; set; }
    public JClassifier PositionClassifier { get; set; }
    public JGroup[] Groups { get; set; }
    public JAttribute[] TAttributes { get; set; }
  }

  public class JClassifier
  {
    public string Description { get; set; }
    public string Code { get; set; }
    public string SysName { get; set; }
  }

  public class JGroup
  {
    public string SysName { get; set; }
    public string Description { get; set; }
  }

  public class JRole
  {
    public string Description { get; set; }
    public string SysName { get; set; }
    public string User { get; set; }
    public string Group { get; set; }
  }

  public class JPermission
  {
    public string SysName { get; set; }
    public string Value { get; set; }
  }

  public class JObjectDef
  {
    public JFileDef[] FileDefs { get; set; }
    public JStatus[] Statuses { get; set; }
  }

  public class JFileDef
  {
    public string Description { get; set; }
    public string Extensions { get; set; }
    public string Sysname { get; set; }
  }

  public class JStatus
  {
    public string Description { get; set; }
    public string SysName { get; set; }
  }

  public class JAPIEventFilter
  {
    public string Type { get; set; }
    /// <summary>
    /// From and Before default to DateTime.MinValue when the JSON omits them.
    /// </summary>
    public DateTime From { get; set; }
    public DateTime Before { get; set; }
  }

  public class JAPIEvent
  {
    public DateTime Time { get; set; }
    public string Type { get; set; }
    public string Message { get; set; }
    public JObject TObject { get; set; }
  }

  public class Lockstatus
  {
    public bool Locked { get; set; }
    public string LockUser { get; set; }
    public string LockTime { get; set; }
  }
}
