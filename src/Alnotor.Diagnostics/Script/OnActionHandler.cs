/*
 * One script rule, read by XmlSerializer as part of TestScript. When an action whose id or name
 * equals ActionIdOrName begins, SmartScript runs. RunCounter counts those runs, and a positive
 * StopCounter caps them.
 */
namespace Alnotor.Diagnostics.Script
{
  public class OnActionHandler
  {
    private string _actionIdOrName;

    private string _smartScript;

    private int _stopCounter;
    private int _runCounter;

    #region Properties

    public string ActionIdOrName
    {
      get { return _actionIdOrName; }
      set { _actionIdOrName = value; }
    }

    public string SmartScript
    {
      get { return _smartScript; }
      set { _smartScript = value; }
    }

    public int StopCounter
    {
      get { return _stopCounter; }
      set { _stopCounter = value; }
    }

    public int RunCounter
    {
      get { return _runCounter; }
      set { _runCounter = value; }
    }

    #endregion
  }
}
