/*
 * Singleton that runs a script string. Commands are separated by ';' and parameters by ','; the
 * first parameter names the command, case-insensitively, as scan, enterstring, presskey or sleep.
 * Unknown names are ignored. Keystrokes are synthesized through coredll keybd_event, and scans go
 * through ExternalInterface.CoreUtils. Run counts its calls and requests a memory printout
 * periodically.
 */
using System.Threading;
using System.Runtime.InteropServices;

namespace Alnotor.Diagnostics.Script
{
  class CommandExecutorHelper
  {
    private const string SCAN_ACTION_COMMAND = "scan";
    private const string ENTER_STRING_ACTION_COMMAND = "enterstring";
    private const string PRESS_KEY_ACTION_COMMAND = "presskey";
    private const string SLEEP_ACTION_COMMAND = "sleep";

    private static CommandExecutorHelper _instance;

    private int _totalCallCounter;

    public static CommandExecutorHelper Instance
    {
      get
      {
        if (_instance == null)
          _instance = new CommandExecutorHelper();

        return _instance;
      }
    }

    private CommandExecutorHelper()
    {
    }

    /// <summary>
    /// Example: "scan,123;sleep,500" scans 123 and then waits 500 ms. Commands run in order on the
    /// calling thread.
    /// </summary>
    public void Run(string scriptCommand)
    {
      var splittedCommand = scriptCommand.Split(';');
      
      foreach(var cmd in splittedCommand)
        RunCommand(cmd);

      _totalCallCounter++;

      // Remainder 1 triggers on calls 1, 6, 11 and so on.
      if (_totalCallCounter % 5 == 1)
      {
        ExternalInterface.CoreUtils.PrintMemory("Command count: " + _totalCallCounter);
      }
    }

    private void RunCommand(string commandStr)
    {
      var splittedParams = commandStr.Split(',');

      // Lowercased so "Scan" and "SCAN" match; an empty segment, as after a trailing ';', gives ""
      // and matches no command.
      string cmd = splittedParams[0].ToLower();

      if (cmd == SCAN_ACTION_COMMAND)
      {
        RunSimpleScan(splittedParams);
      }
      else
      if (cmd == ENTER_STRING_ACTION_COMMAND)
      {
        RunEnterString(splittedParams);
      }
      else
      if (cmd == PRESS_KEY_ACTION_COMMAND)
      {
        RunPressKey(splittedParams);
      }
      else
      if (cmd == SLEEP_ACTION_COMMAND)
      {
        RunSleep(splittedParams);
      }
    }

    /// <summary>
    /// Uses the second parameter as the barcode, or else the next one from BarcodesToScan. That can
    /// be "", which is still passed to PerformScan.
    /// </summary>
    private void RunSimpleScan(string[] parameters)
    {
      if (ExternalInterface.CoreUtils == null)
        return;

      string barcode = "";
      if (parameters.Length >= 2)
        barcode = parameters[1];

      if (string.IsNullOrEmpty(barcode))
        barcode = BarcodesToScan.Instance.GetNextBarcode();
      
        ExternalInterface.CoreUtils.PerformScan(barcode);
    }

    /// <summary>
    /// Types each character as a key press and release. Text cannot contain ',' because parameters
    /// are split on it.
    /// </summary>
    private void RunEnterString(string[] parameters)
    {
      if (parameters.Length <= 1)
        return;
      string str = parameters[1];
      if (string.IsNullOrEmpty(str))
        return;

      foreach (char c in str)
      {
        SendChar(c);
      }
    }

    [DllImport("coredll.dll")]
    public static extern void keybd_event(byte bVk, byte bScan, int dwFlags, int dwExtraInfo);

    public const int KEYEVENTF_EXTENDEDKEY = 0x0001;
    public const int KEYEVENTF_KEYUP = 0x0002; //Key up flag
    public const int KEYEVENTF_UNICODE = 0x0004;
    public const int KEYEVENTF_SCANCODE = 0x0008;

    [DllImport("coredll.dll", CharSet = CharSet.Unicode)]
    public static extern short VkKeyScan(char ch);

    public const byte VK_SHIFT = 0x10;

    private void SendChar(char c)
    {
      short key = VkKeyScan(c); // virtual key in the low byte, 0x100: with Shift
      bool shift = (key & 0x100) != 0;
      // Shift is pressed before the key and released after it when VkKeyScan sets 0x100; for
      // example, 'A' gives 0x141, which is Shift plus virtual key 0x41.
      if (shift)
        keybd_event(VK_SHIFT, 0, 0, 0);
       keybd_event((byte)key, 0, 0, 0);
      keybd_event((byte)key, 0, KEYEVENTF_KEYUP, 0);
      if (shift)
        keybd_event(VK_SHIFT, 0, KEYEVENTF_KEYUP, 0);
    }

    /// <summary>
    /// The parameter is a decimal virtual-key code truncated to a byte, so 269 acts as 13. A
    /// non-number makes int.Parse throw out of Run.
    /// </summary>
    private void RunPressKey(string[] parameters)
    {
      if (parameters.Length <= 1)
        return;
      string str = parameters[1];

      if (string.IsNullOrEmpty(str))
        return;

      int code = int.Parse(str);

      keybd_event((byte)code, 0, 0, 0); 
      keybd_event((byte)code, 0, KEYEVENTF_KEYUP, 0); 
    }

    /// <summary>
    /// Waits the given number of milliseconds, blocking the caller of Run; a non-number makes
    /// int.Parse throw.
    /// </summary>
    private void RunSleep(string[] parameters)
    {
      if (parameters.Length <= 1)
        return;
      string str = parameters[1];
      if (string.IsNullOrEmpty(str))
        return;

      Thread.Sleep(int.Parse(str));
    }
  }
}
