/*
 * Holds scan state for the diagnostics plugin: the current request and its sources, the latest
 * response, status objects, flags, events and the cancellation token source. Most properties wrap
 * a backing field whose getter and setter take one static lock, so every instance shares that
 * lock. The lock covers only reading or replacing a reference, not changes made inside a returned
 * list or object. ScriptList, FinalProgressReceived, ScanReadinessCheckEvent and
 * DiagRunningInformation are auto-properties with no locking.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Torritix.SupportAssist.Client.DiagsHelper.HwDiags;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.Helper;

namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags.Data
{
    public class HardwareScanningInfo : IHardwareScanningInfo
    {
        /// <summary>
        /// Both status objects start as new instances, so their getters return non-null until a
        /// caller assigns null.
        /// </summary>
        SystemInformation _systemInformation = new SystemInformation();
        BsodScanInfoStatus _bsodScanInfoStatus = new BsodScanInfoStatus();
        BaseCommand _scanRequest;
        MessageResponse _recentResponseData;
        List<RequestDetails> _requestSources = new List<RequestDetails>();
        EEnumerationType _enumerationType;
        bool _isIdiagInitialized;
        CancellationTokenSource _cancelTokenSource;

        /// <summary>
        /// Used as lock object for all synchronization requests within this class.
        /// </summary>
        private static object SyncObject { get; } = new object();
        /// <summary>
        /// The event is static, so every instance's FinalProgressReceived starts out as this same
        /// event. It is created non-signalled, and as an AutoResetEvent it releases one waiter per
        /// Set and then resets.
        /// </summary>
        private static readonly AutoResetEvent finalProgressReceivedEvent = new AutoResetEvent(false);
        public List<string> ScriptList { get; set; }

        public bool IsIdiagInitialized
        {
            get
            {
                lock (SyncObject)
                {
                    return _isIdiagInitialized;
                }
            }
            set
            {
                lock (SyncObject)
                {
                    _isIdiagInitialized = value;
                }
            }
        }

        public BsodScanInfoStatus BsodScanInfoStatus {

            get
            {
                lock (SyncObject)
                {
                    return _bsodScanInfoStatus;
                }
            }
            set
            {
                lock (SyncObject)
                {
                    _bsodScanInfoStatus = value;
                }
            }
        }

        public SystemInformation SystemInformation
        {
            get
            {
                lock (SyncObject)
                {
                    return _systemInformation;
                }
            }
            set
            {
                lock (SyncObject)
                {
                    _systemInformation = value;
                }
            }
        }

        public EEnumerationType EnumerationType
        {
            get
            {
                lock (SyncObject)
                {
                    return _enumerationType;
                }
            }
            set
            {
                lock (SyncObject)
                {
                    _enumerationType = value;
                }
            }
        }

        public BaseCommand ScanRequest {
            get {
                lock (SyncObject)
                {
                    return _scanRequest;
                }
            }
            set
            {
                lock (SyncObject)
                {
                    _scanRequest = value;
                }
            }
        }
        /// <summary>
        /// The getter returns the live list, so any caller that adds to it does so outside the
        /// lock.
        /// </summary>
        public List<RequestDetails> RequestSources {
            get {
                lock (SyncObject)
                {
                    return _requestSources;
                }
            }
            set
            {
                lock (SyncObject)
                {
                    _requestSources = value;
                }
            }
        }
        /// <summary>
        /// Assigning this property replaces the event for this instance only; other instances keep
        /// the shared static one.
        /// </summary>
        public AutoResetEvent FinalProgressReceived { get; set; }=finalProgressReceivedEvent;

        public MessageResponse RecentResponseData
        {
            get
            {
                lock (SyncObject)
                {
                    return _recentResponseData;
                }
            }
            set
            {
                lock (SyncObject)
                {
                    _recentResponseData = value;
                }
            }
        }

        /// <summary>
        /// Reads ScanRequest once, so a concurrent set cannot make the checks see different
        /// requests.
        /// </summary>
        public bool IsEnumerationRequested
        {
            get
            {
                var scanRequest = ScanRequest;
                // Returns true only when both MessageId and Command match DoEnumerationCommand; a
                // null request gives false.
                return scanRequest != null && scanRequest.MessageId.Equals(HardwareDiagsCommandTable.DoEnumerationCommand.MessageID) && scanRequest.Command.Equals(HardwareDiagsCommandTable.DoEnumerationCommand.Command);
            }
        }

        /// <summary>
        /// Holds the source itself, not a token. Setting null is how handlers mark that nothing can
        /// be cancelled, and assigning a new source neither cancels nor disposes the old one.
        /// </summary>
        public CancellationTokenSource CancellationToken
        {
            get
            {
                lock (SyncObject)
                {
                    return _cancelTokenSource;
                }

            }
            set
            {
                lock (SyncObject)
                {
                    _cancelTokenSource = value;
                }
            }
        }

        public AutoResetEvent ScanReadinessCheckEvent {
            get;
            set;
        }

        public DiagsRunningInformation DiagRunningInformation { 
            get; 
            set; 
        }
    }
}
