using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags.Helper
{
    /// <summary>
    /// Validates the host's requests and forms the commands the message router hands on. A form
    /// method returns null for a request it cannot form; the caller then answers InvalidRequest.
    /// </summary>
    public static class HardwareDiagsPluginUtility
    {
        public static BaseCommand? ValidateAndFormEnumerationRequest(SystemInfoRequest request)
        {
            if (!HasRequestId(request?.RequestDetails))
            {
                return null;
            }
            return new BaseCommand
            {
                MessageId = HardwareDiagsCommandTable.DoEnumerationCommand.MessageID,
                Command = HardwareDiagsCommandTable.DoEnumerationCommand.Command,
                Arguments = new EnumerationRequestArgs
                {
                    RequestDetails = request.RequestDetails,
                    EnumerationType = request.EnumerationType,
                    Language = request.Language
                }
            };
        }

        public static BaseCommand? ValidateAndFormRunTestRequest(RunTestRequest request)
        {
            if (!HasRequestId(request?.RequestDetails))
            {
                return null;
            }
            return new BaseCommand
            {
                MessageId = HardwareDiagsCommandTable.RunTestCommand.MessageID,
                Command = HardwareDiagsCommandTable.RunTestCommand.Command,
                Arguments = new RunTestArgs
                {
                    RequestDetails = request.RequestDetails,
                    Language = request.Language,
                    SelectedDevices = request.SelectedDevices,
                    systemInformation = request.systemInformation,
                    ParentHandle = request.ParentHandle,
                    ProcessId = request.ProcessId
                }
            };
        }

        public static BaseCommand? GetCommandFromCancelJobMessage(RequestDetails request)
        {
            if (request == null)
            {
                return null;
            }
            return new BaseCommand
            {
                MessageId = HardwareDiagsCommandTable.CancelJobCommand.MessageID,
                Command = HardwareDiagsCommandTable.CancelJobCommand.Command,
                Arguments = new CancelJobArgs { Request = request }
            };
        }

        /// <summary>A cancel is valid when it is the cancel command and names the request to cancel by id.</summary>
        public static bool IsValidCancelJobRequest(BaseCommand request)
            => request.MessageId == HardwareDiagsCommandTable.CancelJobCommand.MessageID
               && request.Command == HardwareDiagsCommandTable.CancelJobCommand.Command
               && HasRequestId((request.Arguments as CancelJobArgs)?.Request);

        public static bool IsCancelRequestSourceIsPartofListner(List<RequestDetails> listeners, RequestDetails request)
            => listeners != null && listeners.Any(listener => listener.RequestId == request.RequestId);

        public static BaseCommand? GetTerminateMessageFromTerminateApiMessage(TerminateSessionRequest request)
        {
            if (request == null)
            {
                return null;
            }
            return new BaseCommand
            {
                MessageId = HardwareDiagsCommandTable.TerminateCommand.MessageID,
                Command = HardwareDiagsCommandTable.TerminateCommand.Command,
                Arguments = new TerminateSessionArgs(request)
            };
        }

        /// <summary>
        /// A terminate that names its request may go on when nothing is being listened to, or when
        /// that request is one of the current listeners.
        /// </summary>
        public static bool CheckTerminateSessionRequestCanContinue(RequestDetails request, List<RequestDetails> listeners)
            => HasRequestId(request) && (listeners == null || listeners.Count == 0 || IsCancelRequestSourceIsPartofListner(listeners, request));

        /// <summary>An app-crash request is valid when it names its request and its start is a date.</summary>
        public static bool IsValidAppCrashRequest(BaseCommand request)
            => request.Arguments is GetAppCrashRequest appCrashRequest
               && HasRequestId(appCrashRequest.RequestDetails)
               && DateTime.TryParse(appCrashRequest.SearchFromDateTime, out _);

        public static bool IsValidBSODRequest(BaseCommand request)
            => request.Arguments is BsodRequestArgs bsodRequest && HasRequestId(bsodRequest.RequestDetails);

        private static bool HasRequestId(RequestDetails? requestDetails) => !string.IsNullOrEmpty(requestDetails?.RequestId);
    }
}
