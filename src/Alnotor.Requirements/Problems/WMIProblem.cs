/*
 * Check only tries to read the hardware id through WinMachineHardwareId.Value() and turns any
 * exception into an error; the value itself is discarded. Fix does nothing and NeedFix returns
 * false, so this problem only reports.
 */
using System;

namespace Alnotor.Requirements.Problems
{
    public class WMIProblem : IProblem
    {
        public CheckResult Check(System.Collections.Generic.Dictionary<string, object> param)
        {
            CheckResult res = new CheckResult();
            try 
            {
                WinMachineHardwareId.Value();
            }
            catch(Exception)
            {
               res.ProcessMessage("Ошибка получения идентификатора компьютера через систему WMI.", CheckResult.MessageType.Error);
            }
            return res;
        }

        public CheckResult Fix(System.Collections.Generic.Dictionary<string, object> param)
        {
            // There is no repair, so Fix always returns an empty result.
            return new CheckResult();
        }

        public bool NeedFix()
        {
            return false;
        }
    }
}
