using System;
using Alnotor.Diagnostics.Script;

namespace Alnotor.Diagnostics
{
  /// <summary>
  /// Класс содержит методы, которые вызываются из основной программы
  /// И используется для диагностики скорости выполнения методов
  /// </summary>
  public static class ExternalInterface
  {
    private static ICoreUtils _coreUtils;

    /// <summary>
    /// Может быть вызвано стартовым модулем программы
    /// После окончания ожидания действия; запускает обработчики тестового сценария
    /// </summary>
    /// <param name="id">ID действия</param>
    /// <param name="name">Имя действия</param>
    /// <param name="className">Класс, конечного метода</param>
    public static void OnActionEndWait(string id, string name, string className)
    {
      try
      {
        TestScript.Instance.OnActionBegin(id, name);
      }
      catch (Exception)
      {
      }
    }
    /// <summary>
    /// Может быть вызвано ядром Alnotor - делегатов
    /// При каждом запуске делегата
    /// </summary>
    /// <param name="id">ID делегата</param>
    /// <param name="name">Имя делегата</param>
    /// <param name="className">Класс, конечного метода</param>
    public static void OnActionBegin(string id, string name, string className)
    {
      try
      {
        ActionPerformanceProfiler.Begin(id, name, className);
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Может быть вызвано ядром Alnotor - делегатов
    /// При каждом конце запуска делегата
    /// </summary>
    /// <param name="id">ID делегата</param>
    public static void OnActionEnd(string id)
    {
      try
      {
        ActionPerformanceProfiler.End(id);
      }
      catch (Exception)
      {
      }
    }

    public static ICoreUtils CoreUtils
    {
      get { return _coreUtils; }
      set { _coreUtils = value; }
    }


  }
}
