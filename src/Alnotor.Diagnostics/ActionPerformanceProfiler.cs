using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Alnotor.Diagnostics
{
  /// <summary>
  /// Класс собирает статистическую информацию по вызовам заданных функций
  /// </summary>
  public static class ActionPerformanceProfiler
  {
    private static Dictionary<string, ActionPerformanceInfo> _data = new Dictionary<string, ActionPerformanceInfo>();
    private static string _logFileName;


    /// <summary>
    /// Начать выполнение делегата
    /// По окончании выполнения (End) увеличивается кол-во вызовов
    /// и вычисляется текущее, суммарное и среднее время выполнения делегата
    /// </summary>
    /// <param name="id">ID делегата. Может использоваться вместо 'name'. нужен для дополнительной идентификации делегата</param>
    /// <param name="name">Уникальное имя делегата</param>
    /// <param name="className">Имя класса, чей метод является делегатом</param>
    public static void Begin(string id, string name, string className)
    {
      lock (_data)
      {
        ActionPerformanceInfo info = null;
        if (_data.ContainsKey(id))
        {
          info = _data[id];
        }
        else
        {
          info = new ActionPerformanceInfo { CallCount = 0, ClassName = className, Id = id, Name = name, TotalTime = 0 };
          _data[id] = info;
        }

        info.Begin();
      }
    }

    /// <summary>
    /// Окончание выполнения делегата
    /// </summary>
    /// <param name="id">ID делегата</param>
    public static void End(string id)
    {
      lock (_data)
      {
        if (!_data.ContainsKey(id)) return;
        ActionPerformanceInfo info = _data[id];
        if(info.End())
        {
          LogToCsvFile(info);
        }
      }
    }

    private static string GetLogFileName()
    {
      if (_logFileName == null)
      {
        string assemblyPath = Assembly.GetExecutingAssembly().Location;
        if (!string.IsNullOrEmpty(assemblyPath))
        {
          assemblyPath = Path.GetDirectoryName(assemblyPath);
        }

        _logFileName = Path.Combine(assemblyPath, "ActionDiagnostics.csv");
      }

      return _logFileName;
    }

    private static void LogToCsvFile(ActionPerformanceInfo info)
    {
      bool createFile = !File.Exists(GetLogFileName());
      using (StreamWriter writer = new StreamWriter(GetLogFileName(), true))
      {
        if (createFile)
        {
          writer.WriteLine(ActionPerformanceInfo.GetCsvHeader());
        }

        writer.WriteLine(info.GetCsvString());
      }
    }
  }
}
