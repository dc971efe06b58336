/*
 * Names four local server states, each with an explicit integer value from zero to three.
 */
using Alnotor.Infrastructure;
using Alnotor.Requirements.Web;
using System.ServiceProcess;

namespace Alnotor.MobileSMARTS.ServerAdmin
{
    public enum LocalServerStatus
    {
        NotInstalled = 0,
        Stoped = 1,
        Started = 2,
        WebServiceError = 3
    }
}
