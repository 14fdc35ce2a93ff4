/*
 * Terminate-timer contract: initialized with the scan helper and request arguments, stopped on
 * demand, raising session-terminated events with a reason.
 */
using Torritix.SupportAssist.Client.DomainModel;
using System;

namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags
{
    public interface ITerminateHelper
    {        
        event EventHandler<TerminateReason> OnSessionTerminated;
        bool InitializeTimer(IHardwareScanDiagHelper hardwareScanDiagHelper, DomainModel.IArguments terminateRequestArgs);

        bool StopTerminateTimer();
    }
}
