/*
 * Accumulates timing statistics for one profiled action. Begin records the start tick and
 * wall-clock time. End turns LastTime from that start tick into elapsed milliseconds, then adds it
 * to TotalTime and CallCount. Between Begin and End, LastTime holds the raw start tick rather than
 * a duration. ToString and GetCsvString format the accumulated figures, and the CSV columns follow
 * GetCsvHeader in the same order.
 */
using System;
using System.Text;

namespace Alnotor.Diagnostics
{
  public class ActionPerformanceInfo
  {
    private string _id;

    private string _name;

    private string _className;


    private long _callCount;

    private long _totalTime;

    /// <summary>
    /// Holds the start tick while a call is in progress and the elapsed milliseconds after End.
    /// </summary>
    private long _lastTime;

    #region Properties

    /// <summary>
    /// ID делегата, заданное при вызове ActionPerformanceProfiler.Begin
    /// </summary>
    public string Id
    {
      get { return _id; }
      set { _id = value; }
    }

    /// <summary>
    /// Имя делегата, заданное при вызове ActionPerformanceProfiler.Begin
    /// </summary>
    public string Name
    {
      get { return _name; }
      set { _name = value; }
    }

    /// <summary>
    /// Имя класса, выполняющего действие
    /// </summary>
    public string ClassName
    {
      get { return _className; }
      set { _className = value; }
    }

    /// <summary>
    /// Полное кол-во вызовов делегата
    /// </summary>
    public long CallCount
    {
      get { return _callCount; }
      set { _callCount = value; }
    }

    /// <summary>
    /// Полное время выполнения делегата
    /// </summary>
    public long TotalTime
    {
      get { return _totalTime; }
      set { _totalTime = value; }
    }

    /// <summary>
    /// Время выполнения текущего вызова делегата
    /// </summary>
    public long LastTime
    {
      get { return _lastTime; }
      set { _lastTime = value; }
    }

    public long AvgTime
    {
      // Integer average truncated toward zero: TotalTime 10 with CallCount 3 gives 3, and zero
      // calls gives 0 instead of dividing by zero.
      get { return CallCount == 0 ? 0 : (long)((double)TotalTime / CallCount); }
    }
    #endregion

    /// <summary>
    /// Set by Begin and cleared by End, so an End without a new Begin returns false and changes no
    /// totals.
    /// </summary>
    private bool _started;

    private DateTime _beginDate;

    private  DateTime _endDate;

    /// <summary>
    /// Calling Begin again before End restarts the timing; the earlier start is dropped and not
    /// counted.
    /// </summary>
    public void Begin()
    {
      LastTime = Environment.TickCount;
      _started = true;
      _beginDate = DateTime.Now;
    }

    /// <summary>
    /// Returns true only when a started call was closed; ActionPerformanceProfiler writes a CSV row
    /// only in that case.
    /// </summary>
    public bool End()
    {
      if (!_started)
        return false;

      LastTime = Environment.TickCount - (int)LastTime; // int arithmetic stays right across the tick counter wrap
      // Example: start tick 1000 and end tick 1250 give LastTime 250, which is added to the
      // running total.
      TotalTime += LastTime;
      CallCount++;
      _started = false;

      _endDate = DateTime.Now;
      return true;
    }

    public override string ToString()
    {
      // Shows Id in place of Name when Name is null or empty.
      return string.Format("DIAGNOSTICS ACTION: '{0}'-{1}. Last call = {2}. Total call count = {3}. Total time = {4}. Avg Time = {5}",
        (string.IsNullOrEmpty(Name)) ? Id : Name, ClassName, LastTime, CallCount, TotalTime, AvgTime);
    }

    /// <summary>
    /// Begin and end times are those of the last completed call; every field, including the last,
    /// is followed by ';', matching the header.
    /// </summary>
    public string GetCsvString()
    {
      StringBuilder sb = new StringBuilder();
      sb.Append(FormatDateTime(_beginDate)).Append(";");
      sb.Append(FormatDateTime(_endDate)).Append(";");
      sb.Append(Id).Append(";");
      sb.Append(Name).Append(";");
      sb.Append(ClassName).Append(";");
      sb.Append(LastTime).Append(";");
      sb.Append(CallCount).Append(";");
      sb.Append(TotalTime).Append(";");
      sb.Append(AvgTime).Append(";");

      return sb.ToString();
    }

    public static string GetCsvHeader()
    {
      return "Начало;Конец;ИД;Имя;Класс;Тек. время;Кол-во;Сум. время;Сред.Время;";
    }

    /// <summary>
    /// Day.Month.Year Hour:Minute:Second, padded to two digits, so day 5, month 3 and hour 9 become
    /// 05, 03 and 09; D2 is only a minimum width, so the year keeps all its digits.
    /// </summary>
    private static string FormatDateTime(DateTime dt)
    {
      return string.Format("{0:D2}.{1:D2}.{2:D2} {3:D2}:{4:D2}:{5:D2}", dt.Day, dt.Month, dt.Year, dt.Hour, dt.Minute, dt.Second);
    }
  }
}
