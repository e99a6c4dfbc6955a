/*
 * Holds the state of one pending updater-to-blade exchange. The updater thread writes the request
 * fields, and the watcher thread fills in the response fields and signals the event.
 */
using System;
using System.Threading;

namespace EPNetUpdaterIPC
{
    class BladeRequest : IDisposable
    {
        public string bladeId;
        public string request;
        public string response;
        public string requestData;
        /// <summary>
        /// A new event is created for each request, so it never needs resetting.
        /// </summary>
        public ManualResetEventSlim responseEvent;
        internal string lastFileName;
        internal string responseData;

        public BladeRequest(string bladeId, string request, string data = UpdaterIPC._requestDataStub)
        {
            this.request = request;
            this.bladeId = bladeId;
            response = null;
            requestData = data;
            responseEvent = new ManualResetEventSlim();
        }

        public void Dispose()
        {
            responseEvent.Dispose();
        }
    }
}
