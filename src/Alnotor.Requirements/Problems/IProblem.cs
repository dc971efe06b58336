/*
 * Contract for one environment check: Check reports, Fix repairs, and NeedFix tells whether repair
 * applies.
 */
using System.Collections.Generic;

namespace Alnotor.Requirements.Problems
{
    public interface IProblem
    {
        CheckResult Check(Dictionary<string, object> param);
        CheckResult Fix(Dictionary<string, object> param);

        bool NeedFix();
    }



}
