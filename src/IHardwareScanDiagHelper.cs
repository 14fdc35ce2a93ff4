using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.ShimLayer;
using System.Collections.Generic;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.Data;

namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags
{
    /// <summary>
    /// Handler for HardwareScan Diagnostics 
    /// to Enumerate and Execute the integrated Diagnostics
    /// </summary>
    public interface IHardwareScanDiagHelper
    {
        /// <summary>
        /// Shared contract used by the adaptors for device numbering, file output and error
        /// mapping.
        /// </summary>
        HardwareScanningInfo ScanningData
        {
            get; set;
        }
        
        /// <summary>
        /// Write iDiag response to file
        /// </summary>
        void WriteIdiagResponseToFile(string fileName, string content, bool iscleanupRequired = false);
        
        /// <summary>
        /// Reset deice mapping counter and dictionary to enumerate device sequence
        /// </summary>
        void ResetDeviceMapping();
        /// <summary>
        /// Maps device id to its enumeration index; ResetDeviceMapping must run before each
        /// enumeration.
        /// </summary>
        Dictionary<string, int> DeviceIndexMapping { get; set; }
        int DeviceCounter { get; set; }

        /// <summary>
        /// Uploads the ADS client logs on Diagnostics execution failure
        /// </summary>
        void UploadDebugLogsOnFailure();

        /// <summary>
        /// Gets the progress response.
        /// </summary>
        /// <param name="diagsRunningInfo">The diags running information.</param>
        /// <param name="currentProgress">The current progress.</param>
        /// <param name="hwDiagsError">The HW diags error.</param>
        MessageResponse GetProgressResponse(DiagsRunningInformation diagsRunningInfo, DiagnosticProgress currentProgress, ErrorDetails hwDiagsError);


        /// <summary>
        /// Maps the shim error code.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        ErrorDetails MapShimErrorCode(ShimErrorCode errorCode);

        ICentralDataStore DataStore { get; }
        string ProgramDataDir { get; }
        IPolicyManager PolicyManager { get; }
    }
}
