/*
 * Accumulates outcome counts and the latest exception from IPC exchanges, and sends them as one
 * telemetry event when PostTelemetry is called. Nothing here resets the counters, so each post
 * reports totals since construction.
 */
using EPNetUtils.Helper.Log;
using System;

namespace EPNetUpdaterIPC
{
    public class UpdaterIPCTelemetry
    {
        public enum UpdaterIPCTelemetryType
        {
            UpdaterIPCTelemetryId = 122011
        }

        /// <summary>
        /// Starts true and is only ever cleared, by a not-ready reply, an error or an exception.
        /// </summary>
        private bool _ipcUpdateSuccess = true;
        private string _ipcResultMessage = "";
        private Exception _exceptionInIPC = null;
        private volatile int numBladeNotReady;
        private int numBladeReady;
        private int numErrors;

        CallbackLogManager Logger;

        Type _source = typeof(UpdaterIPCTelemetry);

        public UpdaterIPCTelemetry(CallbackLogManager log)
        {
            // Init telemetry
            _ipcResultMessage = "";
            _ipcUpdateSuccess = true;
            numBladeNotReady = 0;
            numBladeReady = 0;
            numErrors = 0;
            Logger = log;
        }

        internal void AddResponseReady()
        {
            System.Threading.Interlocked.Increment(ref numBladeReady);
        }

        /// <summary>
        /// Also used for need-restart replies, so DataNum2 counts both kinds.
        /// </summary>
        internal void AddResponseNotReady()
        {
            _ipcUpdateSuccess = false;
            System.Threading.Interlocked.Increment(ref numBladeNotReady);
        }

        internal void AddError(string message)
        {
            _ipcUpdateSuccess = false;
            System.Threading.Interlocked.Increment(ref numErrors);
        }

        /// <summary>
        /// Keeps only the latest exception, overwriting earlier ones, and does not increment
        /// numErrors.
        /// </summary>
        internal void AddException(Exception e)
        {
            _ipcUpdateSuccess = false;
            _exceptionInIPC = e;
            _ipcResultMessage = e.Message + "\n\n" + e.ToString();
        }

        internal void PostTelemetry()
        {
            Logger.InfoFormat(_source, "%% before postTelemetry");
            // DataString4 carries the success flag as "True" or "False". DataString3 and
            // DataString5 both hold the latest exception's message and full text, and are empty if
            // none occurred.
            Telemetry.EPTelemetry.Instance.PostTelemetry(
            EventType: UpdaterIPCTelemetryType.UpdaterIPCTelemetryId,
            DataString1: String.Empty,
            DataString2: String.Empty,
            DataString3: _exceptionInIPC == null ? "" : _exceptionInIPC.Message + "\n\n" + _exceptionInIPC.ToString(),                      // error description
            DataString4: _ipcUpdateSuccess.ToString(),                        // Success                      
            DataString5: _ipcResultMessage,                        // IPC Error message
            DataString6: String.Empty,
            DataString7: String.Empty,
            DataNum1: numBladeReady,                // ready
            DataNum2: numBladeNotReady,             // not ready
            DataNum3: numErrors,    // errors
            DataNum4: 0,
            DataNum5: 0,
            DataNum6: 0,
            DataNum7: 0,
            DataNum8: 0,
            DataMessageText: String.Empty
            );
            Logger.InfoFormat(_source, "%% after postTelemetry");
        }

    }
}
