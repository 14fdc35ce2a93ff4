/*
 * Runs the idle timer that ends a hardware-diagnostics session. InitializeTimer stores the scan
 * helper and starts a timer from the seconds given in TerminateSessionArgs. StopTerminateTimer
 * cancels the timer when a new request arrives. On expiry, the timer stops itself, raises the
 * DisposeHardwareAgent event on the plugin agent in the background, and then notifies
 * OnSessionTerminated subscribers with TERMINATETIMEOUT.
 */
using Torritix.Client.Framework.Common;
using Torritix.SupportAssist.Client.Diagnostics;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.Utilities;
using System.Runtime.Versioning;
using System.Timers;

namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags
{
    [SupportedOSPlatform("windows")]
    public class TerminateHelper : ITerminateHelper
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(TerminateHelper));
        private System.Timers.Timer _stepTimer;
        private readonly object _timerLock = new object();
        private IHardwareScanDiagHelper Helper { get; set; }

        /// <summary>
        /// Raised on the timer's thread after the dispose event has been queued, so subscribers may
        /// run before or after the agent's dispose handlers.
        /// </summary>
        public event EventHandler<TerminateReason> OnSessionTerminated;

        public TerminateHelper() { }

        /// <summary>
        /// Initializes timer for the diag plugin
        /// </summary>
        /// <returns></returns>
        public bool InitializeTimer(IHardwareScanDiagHelper hardwareScanDiagHelper, IArguments terminateRequestArgs)
        {
            // The arguments must be TerminateSessionArgs; the timeout in seconds is read straight
            // from them.
            var terminateRequest = terminateRequestArgs as TerminateSessionArgs; 
            Helper = hardwareScanDiagHelper;
            StartTimer(terminateRequest.TimeOutInSecs);
            return true;
        }

        /// <summary>
        /// To stop the existing timer and start new time
        /// </summary>
        /// <returns></returns>
        public bool StopTerminateTimer()
        {
            Logger.Debug("New request came hence stopping the timer of Agent termination");
            StopTimer();
            return true;
        }

        /// <summary>
        /// For example 300 seconds give an interval of 300000 ms.
        /// </summary>
        private void StartTimer(int timeoutInSeconds)
        {
            Logger.Debug("starting termination timer with wait period in seconds" + timeoutInSeconds.ToString());
            // A new timer object replaces the field each time; AutoReset is left at its default of
            // true, so expiry handling stops the timer to make it fire once.
            _stepTimer = new System.Timers.Timer();
            _stepTimer.Interval = TimeSpan.FromSeconds(timeoutInSeconds).TotalMilliseconds;
            _stepTimer.Elapsed += OnTimerElapsed;
            _stepTimer.Enabled = true;
            _stepTimer.Start();
        }

        /// <summary>
        /// Unhooking and disposing means a stopped timer cannot raise the dispose event later; the
        /// lock and the null check guard repeat and concurrent calls.
        /// </summary>
        private void StopTimer()
        {
            Logger.Debug("Stopping Terminate agent timer");
            lock (_timerLock)
            {
                if (_stepTimer != null)
                {
                    _stepTimer.Enabled = false;
                    _stepTimer.Stop();
                    _stepTimer.Elapsed -= OnTimerElapsed;
                    _stepTimer.Dispose();
                    _stepTimer = null;
                }
            }
        }

        /// <summary>
        /// Proceed with proceduring Agent closing activities
        /// </summary>
        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            Logger.Debug("terminate timer has elapsed checking if any scan is running.");
            // Stopping first makes the timeout fire once; a repeat elapse would otherwise dispose
            // the agent again after each interval.
            StopTimer();
            EventManagerArgs eventArgs = new EventManagerArgs(null) { EventName = "DisposeHardwareAgent", Tag = "DisposeHardwareDiags" };
            // The dispose event is raised on the thread pool so this elapsed handler can go on to
            // notify subscribers without waiting for disposal.
            Task.Run(() =>
            {
                HardwareDiags.PluginAgent.RaiseEvent("DisposeHardwareAgent", this, eventArgs, false);
            });
            Logger.Info("Hardware diagnostics termination event raised.");
            OnSessionTerminated?.Invoke(this, TerminateReason.TERMINATETIMEOUT);
        }
    }
}
