/*
 * Singleton loaded on first access from TestScript.xml beside the executing assembly; a missing or
 * unreadable file gives an instance without handlers. OnActionBegin finds the first handler whose
 * ActionIdOrName equals the action's id or name. It counts the run and executes that handler's
 * script through CommandExecutorHelper.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace Alnotor.Diagnostics.Script
{
  public class TestScript
  {
    private static TestScript _instance;

    private static string _scriptFileName;

    public static TestScript Instance
    {
      get
      {
        if (_instance == null)
        {
          _instance = Load();
        }

        return _instance;
      }
    }

    private OnActionHandler[] _handlers = new OnActionHandler[0];

    private TestScript()
    {
    }

    public OnActionHandler[] Handlers
    {
      get { return _handlers; }
      set { _handlers = value; }
    }

    /// <summary>
    /// Only the first matching handler is considered: once it reaches its StopCounter, the loop
    /// breaks without trying later matches. Example: StopCounter 3 runs the script on the first
    /// three matches only, and 0 means no limit.
    /// </summary>
    public void OnActionBegin(string id, string name)
    {
      foreach (OnActionHandler h in _handlers)
      {
        if (h.ActionIdOrName == id || h.ActionIdOrName == name)
        {
          if (h.StopCounter > 0)
          {
            if (h.RunCounter >= h.StopCounter)
              break;
          }

          h.RunCounter++;
          CommandExecutorHelper.Instance.Run(h.SmartScript);
          return;
        }
      }
    }

    private static string GetScriptFileName()
    {
      if (_scriptFileName == null)
      {
        string assemblyPath = Assembly.GetExecutingAssembly().Location;
        if (!string.IsNullOrEmpty(assemblyPath))
        {
          assemblyPath = Path.GetDirectoryName(assemblyPath);
        }

        _scriptFileName = Path.Combine(assemblyPath, "TestScript.xml");
      }

      return _scriptFileName;
    }

    public static TestScript Load()
    {
      XmlSerializer xs = new XmlSerializer(typeof(TestScript));
      if (!File.Exists(GetScriptFileName()))
      {
        return new TestScript();
      }

      try
      {
        using (FileStream fs = new FileStream(GetScriptFileName(), FileMode.Open))
        using (XmlReader reader = XmlReader.Create(fs, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
        {
          return xs.Deserialize(reader) as TestScript;
        }
      }
      catch (Exception)
      {
        return new TestScript();
      }
    }
  }
}
