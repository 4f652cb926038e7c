// Stand-in of the host server's users, groups, classifiers, roles and permissions.
using System.Collections.Generic;
using System.Linq;

namespace Tdms
{
  public enum TDMSAuthType { tdmAuthTDMS, tdmAuthWindows }

  public enum TDMSAllowType { tdmNone, tdmAllow }

  public class TDMSUser : TDMSTextProperties
  {
    internal string Password = "";

    internal TDMSUser(TdmsServer server, string sysName)
    {
      SysName = sysName;
      Attributes = new TDMSAttributes(server.UserAttributeDefs.Select(d => new TDMSAttribute(server, d)).ToList());
    }

    public string SysName { get; }
    public string Type { get; internal set; } = "tdmUser";
    public string Description { get => Get(); set => Set(value); }
    public string FirstName { get => Get(); set => Set(value); }
    public string LastName { get => Get(); set => Set(value); }
    public string MiddleName { get => Get(); set => Set(value); }
    public string Login { get => Get(); set => Set(value); }
    public string Mail { get => Get(); set => Set(value); }
    public string Phone { get => Get(); set => Set(value); }
    public bool AllowLogin { get; set; } = true;
    public TDMSAuthType AuthType { get; set; }
    public TDMSClassifier Department { get; set; }
    public TDMSClassifier Position { get; set; }
    public TDMSClassifier DepartmentClassifier => Department;
    public TDMSClassifier PositionClassifier => Position;
    public TDMSGroups Groups { get; } = new TDMSGroups(new List<TDMSGroup>());
    public TDMSAttributes Attributes { get; }

    public void ChangePassword(string password) => Password = password ?? "";
  }

  public class TDMSGroup
  {
    public string SysName { get; init; }
    public string Description { get; init; }
  }

  public class TDMSClassifier
  {
    public string SysName { get; init; }
    public string Description { get; init; }
    public string Code { get; init; }
    public string SysId => SysName;
    public TDMSClassifier InternalObject => this;
  }

  public class TDMSRoleDef
  {
    public string SysName { get; init; }
    public string Description { get; init; }
    public TDMSPermissions Permissions { get; init; }
  }

  public class TDMSRole
  {
    public TDMSRoleDef RoleDef { get; init; }
    public string Description => RoleDef.Description;
    public TDMSUser User { get; init; }
    public TDMSGroup Group { get; init; }
  }

  public class TDMSPermissions
  {
    public TDMSAllowType View { get; init; }
    public TDMSAllowType Edit { get; init; }
    public TDMSAllowType EditFiles { get; init; }
    public TDMSAllowType EditContent { get; init; }

    public static TDMSPermissions GetSysadminPermissions(TDMSContext context) => new TDMSPermissions
    {
      View = TDMSAllowType.tdmAllow, Edit = TDMSAllowType.tdmAllow, EditFiles = TDMSAllowType.tdmAllow, EditContent = TDMSAllowType.tdmAllow
    };
  }
}
