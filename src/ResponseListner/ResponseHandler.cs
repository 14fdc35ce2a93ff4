using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;

namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags.ResponseListner
{
    /// <summary>Hands the plugin's responses to whoever listens for them (the plugin's entry class).</summary>
    public class ResponseHandler
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(ResponseHandler));

        public event EventHandler<MessageResponse>? OnProgressStatusMessageReceive;

        public void SendProgressMessage(MessageResponse message) => OnProgressStatusMessageReceive?.Invoke(this, message);

        /// <summary>Sends the final (100%) response carrying the error to the given request sources.</summary>
        public void SendErrorMessageToInternalClient(BaseCommand request, ErrorDetails error, List<RequestDetails> requestSources)
        {
            Logger.Error($"Sending error {error.ErrorNumber} for {request?.MessageId}/{request?.Command}: {error.Description}");
            SendProgressMessage(new MessageResponse { Progress = 100, ErrorDetails = error, RequestDetails = requestSources });
        }
    }
}
