// Stand-in of the host server's extension API, data layer and logging.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Tdms.Api
{
  [AttributeUsage(AttributeTargets.Class)]
  public class TdmsApiAttribute : Attribute
  {
    public TdmsApiAttribute(string name, string description)
    {
      Name = name;
    }

    public string Name { get; }
  }

  public class ServerConfiguration { }
}

namespace Tdms.Data
{
  public class DataContext
  {
    private readonly TdmsServer server;

    internal DataContext(TdmsServer server)
    {
      this.server = server;
      Schema = new DataSchema(server);
    }

    public bool IsCheckPermissions { get; set; } = true;
    public IEnumerable<TDMSObject> Objects => server.Objects.ToList();
    public DataSchema Schema { get; }
  }

  public class DataSchema
  {
    private readonly TdmsServer server;

    internal DataSchema(TdmsServer server)
    {
      this.server = server;
    }

    // The text of the script; "" when there is no such script
    public bool TryGetScriptTextByOwner(string owner, out string text)
    {
      text = server.Scripts.FirstOrDefault(s => s.SysName == owner)?.Text ?? "";
      return text != "";
    }
  }
}

namespace Tdms.Log
{
  public interface ILogger
  {
    void Debug(string message);
    void Info(string message);
  }

  public static class LogManager
  {
    public static ILogger GetLogger(string name) => new ConsoleLogger(name);

    private class ConsoleLogger : ILogger
    {
      private readonly string name;

      public ConsoleLogger(string name)
      {
        this.name = name;
      }

      public void Debug(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} DEBUG {name}: {message}");
      public void Info(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} INFO {name}: {message}");
    }
  }
}
