/*
 * Passes requests and replies between an updater process and blade processes as files in one
 * shared folder, each named "{bladeId}_{message}.updaterIPC". On the updater side, a request
 * registers a BladeRequest under its blade id and writes a request file. It then blocks on that
 * request's event. On the blade side, a FileSystemWatcher sees the new file and raises
 * IsBladeReadyForUpdate or NotifyBladeFileUpdateFinish, and the handler's reply renames the
 * request file to a response name. The updater's watcher sees that rename, stores the response on
 * the waiting BladeRequest and signals it; the requester then removes the entry and deletes the
 * file. The factory methods choose the side after the constructor has already started the watcher.
 */
using EPNetUtils.Core;
using EPNetUtils.Helper.Log;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;

namespace EPNetUpdaterIPC
{

    public class UpdaterIPC : IDisposable
    {
        const string LogDataPath = @"%ProgramData%\ExampleVendor\Logs\";
        const string UpdaterPath = @"%ProgramFiles%\ExampleVendor\Endpoint Security\TPCommon\Updater\Updater\";
        const string UpdaterDataPath = @"%ProgramData%\ExampleVendor\Endpoint Security\TPCommon\Updater\";
        const string UpdaterIPCFolder = "UpdaterIPC";
        const string UpdaterIPCMainFile = "UpdaterMainFile";
        /// <summary>
        /// The text before this extension must be a blade id and a message joined by exactly one
        /// underscore.
        /// </summary>
        const string _updaterIPCExtension = ".updaterIPC";

        /// <summary>
        /// Message names use hyphens and never underscores, because ParseUpdaterEvent splits the
        /// file name on '_' and expects exactly two parts.
        /// </summary>
        public const string _bladeRequestFileUpdated = "request-file-updated";
        public const string _bladeRequestReady = "request-ready";
        public const string _bladeResponseReady = "response-ready";
        public const string _bladeResponseNotReady = "response-not-ready";  // not ready now, but may be wait some time and become ready
        public const string _bladeResponseNeedRestart = "response-need-restart"; // can not become ready, need restart
        /// <summary>
        /// RegisterBladeRequest writes this as the body of every request file, since nothing else
        /// in this class supplies requestData.
        /// </summary>
        public const string _requestDataStub = "_nodata_";

        public delegate void UpdaterIPCErrorDelegate(Exception e);
        /// <summary>
        /// Raised from the watcher's Error callback, carrying the exception the watcher reported.
        /// </summary>
        public event UpdaterIPCErrorDelegate UpdaterIPCError;

        // called on updater side when NEW request is arrived, can be used if UpdaterIPC created in execute mode
        public delegate void OnNewBladeRequestDelegate(string BladeId, string request);

        // called on blade side and asks if the blade is ready for update 
        //          several requests for same blade not supported on blade side
        public delegate void RequestBladeDelegate();
        /// <summary>
        /// Raised from a thread-pool task started by ProcessWatcherEvent, not on the watcher
        /// callback thread; a handler answers by calling one of the Reply methods.
        /// </summary>
        public event RequestBladeDelegate IsBladeReadyForUpdate;

        // called on blade side and tells the balde file after update is ready 
        //          blade replay with ready/not ready/restart
        //          several requests for same blade not supported on blade side
        public event RequestBladeDelegate NotifyBladeFileUpdateFinish;

        /// <summary>
        /// Set only by ConnectToUpdater. The Reply methods treat a null or empty value as the
        /// updater side, and NewUpdaterMessage compares it with the blade id parsed from each file
        /// name.
        /// </summary>
        string m_bladeId = null;
        /// <summary>
        /// Allows at most one pending request per blade id. TryAdd in RegisterBladeRequest rejects
        /// a second one, and the watcher thread looks entries up here to deliver responses.
        /// </summary>
        ConcurrentDictionary<string, BladeRequest> bladeRequests = new ConcurrentDictionary<string, BladeRequest>();
        UpdaterIPCTelemetry _telemetry = null;
        static string updaterStartedFile;
        /// <summary>
        /// Static, so every instance in the process shares one folder path; each constructor
        /// recomputes it to the same value.
        /// </summary>
        static string updaterIPCPath;

        public Type _source => typeof(UpdaterIPC);

        CallbackLogManager Logger;
        /// <summary>
        /// True sends watcher messages to ProcessBladeResponse; false sends them to
        /// ProcessUpdaterRequest.
        /// </summary>
        bool UpdaterSide = false;

        /// <summary>
        /// Expands the folder paths, creates the IPC folder and starts the watcher. A failure in
        /// folder creation or watcher setup is logged and not thrown, so the returned instance may
        /// have no running watcher.
        /// </summary>
        UpdaterIPC(CallbackLogManager inst)
        {
            InitLogging(inst);

            DataDirectory = Environment.ExpandEnvironmentVariables(UpdaterDataPath);
            UpdaterDirectory = Environment.ExpandEnvironmentVariables(UpdaterPath);
            LogDirectory = Environment.ExpandEnvironmentVariables(LogDataPath);

            updaterIPCPath = Path.Combine(DataDirectory, UpdaterIPCFolder);
            updaterStartedFile = Path.Combine(updaterIPCPath, UpdaterIPCMainFile);

            _telemetry = new UpdaterIPCTelemetry(Logger);

            try
            {
                if (!File.Exists(updaterIPCPath))
                {
                    Directory.CreateDirectory(updaterIPCPath);
                }

                InitFileWatcher();
            }
            catch (Exception e)
            {
                Logger.ErrorFormat(_source, "Errror: Exception in UpdaterIPC ctor: {0}", e);
            }
        }

        /// <summary>
        /// Blade side: the id set here filters incoming request files and names the reply file.
        /// </summary>
        public static UpdaterIPC ConnectToUpdater(CallbackLogManager log_inst, string bladeId)
        {
            UpdaterIPC updIpc = new UpdaterIPC(log_inst);
            updIpc.m_bladeId = bladeId;
            updIpc.UpdaterSide = false;
            return updIpc;
        }

        private void InitLogging(CallbackLogManager inst)
        {
            if (Logger == null)
            {
                Logger = inst;
                Logger.WriteLog(_source, LogLevel.Info, "Updater connect to Logger!");
            }
            else if (Logger == inst)
            {
                Logger.WarnFormat(_source, "Updater RE-connect to SAME Logger!");
            }
            else
            {
                Logger.WarnFormat(_source, "Updater RE-connect to ANOTHER Logger!");
                Logger = inst;
                Logger.WarnFormat(_source, "Updater RE-connect to this NEW Logger!");
            }
        }

        public void PostTelemetry()
        {
            Logger.InfoFormat(_source, "%% before postTelemetry");

            _telemetry.PostTelemetry();

            Logger.InfoFormat(_source, "%% after postTelemetry");
        }


        /// <summary>
        /// Updater side. Returns true only for a response-ready reply within TimeoutSeconds; a
        /// not-ready or need-restart reply, a timeout, a second concurrent request for the same
        /// blade, or any exception all return false.
        /// </summary>
        public bool AskBladeReadyForUpdate(string BladeId, int TimeoutSeconds = 10)
        {
            Logger.InfoFormat(_source, "Request Blade ({0}) for ready for update", BladeId);

            BladeRequest req = null;

            try
            { 
                // If this throws because another request for the blade is pending, req stays null,
                // so the finally block leaves that other request registered.
                req = RegisterBladeRequest(BladeId, _bladeRequestReady);

                // The request file could not be written; its exception is already counted.
                if (req == null)
                {
                    return false;
                }

                // A timeout returns null, which falls to the default case and is not counted in
                // telemetry.
                string response = WaitForBladeResponse(BladeId, TimeoutSeconds);

                switch (response)
                {
                    case _bladeResponseReady:
                        _telemetry.AddResponseReady();
                        return true;
                    case _bladeResponseNotReady:
                        _telemetry.AddResponseNotReady();
                        return false;
                    // Need-restart is counted with the not-ready replies, since telemetry has no
                    // separate counter for it.
                    case _bladeResponseNeedRestart:
                        _telemetry.AddResponseNotReady();
                        return false;
                    default:
                        return false;
                }
            }
            catch (Exception e)
            {
                _telemetry.AddException(e);
                Logger.ErrorFormat(_source, "Exception in AskBladeReadyForUpdate: {0}", e.Message);
                Logger.Error(_source, e);
                return false;
            }
            finally
            {
                // Runs on every path. It removes the dictionary entry and disposes the event, then
                // deletes the file named by lastFileName: the response file if a reply came,
                // otherwise the request file.
                UnregisterBladeRequest(req);
            }
        }

        /// <summary>
        /// Sends the same response-ready message as ReplyBladeReadyAfterUpdate; the updater tells
        /// the two apart only by which request it has pending for this blade.
        /// </summary>
        public bool ReplyBladeReadyForUpdate()
        {
            // m_bladeId is empty on an updater-side instance, so replies are refused there.
            if (String.IsNullOrEmpty(m_bladeId))
            {
                Logger.ErrorFormat(_source, "Error ReplyBladeReadyForUpdate called not from Blade");
                _telemetry.AddError("Error ReplyBladeReadyForUpdate called not from Blade");
                return false;
            }

            return DoBladeResponse(_bladeResponseReady);
        }

        public bool ReplyBladeNotReadyForUpdate()
        {
            if (String.IsNullOrEmpty(m_bladeId))
            {
                Logger.ErrorFormat(_source, "Error ReplyBladeNotReadyForUpdate called not from Blade");
                return false;
            }

            return DoBladeResponse(_bladeResponseNotReady);
        }

        public bool ReplyBladeReadyAfterUpdate()
        {
            if (String.IsNullOrEmpty(m_bladeId))
            {
                Logger.ErrorFormat(_source, "Error ReplyBladeReadyAfterUpdate called not from Blade");
                return false;
            }

            return DoBladeResponse(_bladeResponseReady);
        }

        public bool ReplyBladeNotReadyAfterUpdate()
        {
            if (String.IsNullOrEmpty(m_bladeId))
            {
                Logger.ErrorFormat(_source, "Error ReplyBladeNotReadyAfterUpdate called not from Blade");
                _telemetry.AddError("Error ReplyBladeNotReadyAfterUpdate called not from Blade");
                return false;
            }

            return DoBladeResponse(_bladeResponseNotReady);
        }

        /// <summary>
        /// Answers by renaming instead of writing a new file, so the updater's watcher receives a
        /// Renamed event carrying the response name. For blade id "fw" answering ready,
        /// "fw_request-ready.updaterIPC" becomes "fw_response-ready.updaterIPC".
        /// </summary>
        private bool DoBladeResponse(string response)
        {
            try
            {
                Logger.InfoFormat(_source, "Response to updater: {0}", response);

                // The wildcard matches both request kinds. Zero files (nothing pending) and two or
                // more files both fail below.
                var files = Directory.GetFiles(updaterIPCPath, m_bladeId + "_request*" + _updaterIPCExtension);

                if (files.Length != 1)
                {
                    Logger.ErrorFormat(_source, "IPC Blade request file cound is not 1! ({0})", files.Length);

                    foreach (var file in files)
                    {
                        Logger.ErrorFormat(_source, "request file: ({0})", file);
                    }

                    _telemetry.AddError("Error too many requests!!!");
                    return false;
                }

                string responseFileName = BuildBladeRequestFileName(m_bladeId, response);

                // A response file left from an earlier exchange would make File.Move fail, so it
                // is removed first.
                if (File.Exists(responseFileName))
                {
                    File.Delete(responseFileName);
                }

                File.Move(files[0], responseFileName);

                return true;
            }
            catch (Exception e)
            {

                Logger.ErrorFormat(_source, "Error exception in ReplyBladeReadyForUpdate: ", e.Message);
                Logger.Error(_source, e);
                _telemetry.AddException(e);
            }

            return false;
        }

        /// <summary>
        /// Follows the same exchange as AskBladeReadyForUpdate but sends the file-updated request;
        /// replies are not counted in telemetry, only exceptions.
        /// </summary>
        public bool TellBladeFileUpdateFinish(string BladeId, int TimeoutSeconds = 10)
        {
            Logger.InfoFormat(_source, "Tell Blade ({0}) update finish", BladeId);

            BladeRequest req = null;

            try
            {
                req = RegisterBladeRequest(BladeId, _bladeRequestFileUpdated);

                // As in AskBladeReadyForUpdate, a failed request file write returns false here
                // without counting an exception a second time.
                if (req == null)
                {
                    return false;
                }

                string response = WaitForBladeResponse(BladeId, TimeoutSeconds);

                switch (response)
                {
                    case _bladeResponseReady:
                        return true;
                    case _bladeResponseNotReady:
                        return false;
                    case _bladeResponseNeedRestart:
                        return false;
                    default:
                        return false;
                }
            }
            catch (Exception e)
            {
                Logger.ErrorFormat(_source, "Exception in AskBladeReadyForUpdate: {0}", e.Message);
                Logger.Error(_source, e);
                _telemetry.AddException(e);
                return false;
            }
            finally
            {
                UnregisterBladeRequest(req);
            }
        }

        void UnregisterBladeRequest(BladeRequest req)
        {
            if (req == null)
            {
                return;
            }

            BladeRequest remReq;
            // Keyed by blade id. A missing entry is logged and counted, and then the event is not
            // disposed and no file is deleted.
            bool res = bladeRequests.TryRemove(req.bladeId, out remReq);
            if (!res)
            {
                Logger.ErrorFormat(_source, "Error: Attempt to unregister nonexisting request: {0}", req.bladeId);
                _telemetry.AddError("Error: Attempt to unregister nonexisting request");
                return;
            }

            req.Dispose();

            DeleteBladeRequestFile(req);
        }

        void DeleteBladeRequestFile(BladeRequest req)
        {
            File.Delete(req.lastFileName);
        }

        /// <summary>
        /// Registers before writing the file, so the entry already exists when the blade's reply
        /// comes back through the watcher. Throws if the id already has a pending request. Returns
        /// null, with the entry removed and disposed, if the file cannot be written.
        /// </summary>
        BladeRequest RegisterBladeRequest(string bladeId, string request)
        {
            BladeRequest req = new BladeRequest(bladeId, request, _requestDataStub);
            bool res = bladeRequests.TryAdd(bladeId, req);
            if (!res)
            {
                throw new Exception("Error: Attempt to create several blade request same time");
            }

            if (CreateBladeRequestFile(req))
            {
                return req;
            }

            // remove non created request
            bladeRequests.TryRemove(bladeId, out req);
            req.Dispose();

            return null;
        }

        /// <summary>
        /// Throws if no request is registered for the id. Otherwise it waits up to timeoutSeconds *
        /// 1000 ms (10 gives 10000 ms) and returns either null on timeout or the message the
        /// watcher stored.
        /// </summary>
        string WaitForBladeResponse(string bladeId, int timeoutSeconds)
        {
            BladeRequest req = null;
            bool res = bladeRequests.TryGetValue(bladeId, out req);
            if (!res)
            {
                Logger.ErrorFormat(_source, "Error wait for blade response - not registered request");
                throw new Exception("Error wait for blade response - not registered request");
            }

            res = req.responseEvent.Wait(timeoutSeconds * 1000);
            if (!res)
            {
                Logger.WarnFormat(_source, "Warning: Blade '{0}' not response in {1} seconds", bladeId, timeoutSeconds);
                return null;
            }

            Logger.InfoFormat(_source, "Blade {0} response: {1}", bladeId, req.response);
            return req.response;
        }


        bool CreateBladeRequestFile(BladeRequest req)
        {
            try
            {
                // Set before writing so that unregistering can delete the file; the whole message
                // is carried in this name.
                req.lastFileName = BuildBladeRequestFileName(req.bladeId, req.request);

                File.WriteAllText(req.lastFileName, req.requestData);

                return true;
            }
            catch (Exception e)
            {
                Logger.ErrorFormat(_source, "Exception in CreateBladeRequest: {0}", e.Message);
                Logger.Error(_source, e);
                _telemetry.AddException(e);
            }

            return false;
        }

        /// <summary>
        /// For "fw" and "request-ready", this gives "fw_request-ready.updaterIPC" inside the IPC
        /// folder.
        /// </summary>
        string BuildBladeRequestFileName(string bladeId, string bladeRequest)
        {
            string fileName = String.Format("{0}_{1}{2}", bladeId, bladeRequest, _updaterIPCExtension);
            return Path.Combine(updaterIPCPath, fileName);
        }

        /// <summary>
        /// Updater side: with no blade id set, the Reply methods are refused and every watcher
        /// message is treated as a possible response.
        /// </summary>
        public static UpdaterIPC CreateUpdaterIPC(CallbackLogManager log_inst)
        {
            UpdaterIPC updIpc = new UpdaterIPC(log_inst);
            updIpc.UpdaterSide = true;
            return updIpc;
        }

        public string DataDirectory { get; private set;  }
        public string UpdaterDirectory { get; private set; }
        public string LogDirectory { get; private set; }

        FileSystemWatcher fileWatcher;

        public void Dispose()
        {
            fileWatcher?.Dispose();
        }

        /// <summary>
        /// Watches only the IPC folder itself, not its subfolders. Settings are applied between
        /// BeginInit and EndInit.
        /// </summary>
        private void InitFileWatcher()
        {
            Logger.InfoFormat(_source, "Set File watcher to: {0}", updaterIPCPath);

            fileWatcher = new FileSystemWatcher();
            fileWatcher.BeginInit();
            fileWatcher.Path = updaterIPCPath;

            // FileName notifications cover creation, deletion and renaming; the blade's reply
            // reaches the updater as a rename.
            fileWatcher.NotifyFilter = NotifyFilters.FileName;

            fileWatcher.Changed += new FileSystemEventHandler(IPCPathChanged);
            fileWatcher.Created += new FileSystemEventHandler(IPCPathCreated);
            fileWatcher.Deleted += new FileSystemEventHandler(IPCPathDeleted);
            fileWatcher.Renamed += new RenamedEventHandler(IPCPathRenamed);
            fileWatcher.Error += IPCPathError;

            // Every name passes this filter; ProcessWatcherEvent checks the extension instead.
            fileWatcher.Filter = "*.*";

            fileWatcher.IncludeSubdirectories = false;
            fileWatcher.EnableRaisingEvents = true;

            fileWatcher.EndInit();
            Logger.InfoFormat(_source, "File watcher initialized");
        }

        /// <summary>
        /// Passes the watcher's exception to UpdaterIPCError subscribers; the watcher is not
        /// restarted here.
        /// </summary>
        private void IPCPathError(object sender, ErrorEventArgs e)
        {
            Logger.ErrorFormat(_source, "File watcher Error: '{0}' ", e.GetException().Message);
            Logger.Error(_source, e.GetException());

            UpdaterIPCError?.Invoke(e.GetException());
        }

        private void IPCPathChanged(object sender, FileSystemEventArgs e)
        {
            Logger.InfoFormat(_source, "file changed: '{0}', change type: {1} ", e.FullPath, e.ChangeType.ToString());
            ProcessWatcherEvent(e.FullPath);
        }

        private void IPCPathRenamed(object sender, RenamedEventArgs e)
        {
            Logger.InfoFormat(_source, "file renamed from '{0}' to '{1}'", e.OldFullPath, e.FullPath);
            ProcessWatcherEvent(e.FullPath);
        }

        private void IPCPathDeleted(object sender, FileSystemEventArgs e)
        {
            // Only logged, since removing a file delivers no message.
            Logger.InfoFormat(_source, "file deleted: '{0}' ", e.FullPath);
        }

        private void IPCPathCreated(object sender, FileSystemEventArgs e)
        {
            Logger.InfoFormat(_source, "file created: '{0}' ", e.FullPath);
            ProcessWatcherEvent(e.FullPath);
        }

        /// <summary>
        /// Runs on the watcher callback thread for created, renamed and changed files. It parses
        /// the name and reads the body, using "Exception" as the body if the read fails. It then
        /// hands off to a thread-pool task, so handlers that rename files do not run inside the
        /// watcher callback.
        /// </summary>
        private void ProcessWatcherEvent(string fullPath)
        {
            if (!IsUpdaterFile(fullPath))
            {
                Logger.InfoFormat(_source, "Not updater IPC file, ignoring' ", fullPath);
                return;
            }

            string bladeId = null;
            string message = null;
            // The return value is ignored. A malformed name leaves both values null; the updater
            // side drops it because null is not a response message, and a blade side with a set id
            // treats it as another blade's file.
            ParseUpdaterEvent(fullPath, out bladeId, out message);

            string data = "";
            try
            {
                data = File.ReadAllText(fullPath);
            }
            catch (Exception e)
            {
                Logger.WarnFormat(_source, "Exception reading request/response data: ", e.Message);
                Logger.Warn(_source, e);
                data = "Exception";
            }

            Task.Run(() => { NewUpdaterMessage(bladeId, message, fullPath, data); });
        }

        private void NewUpdaterMessage(string bladeId, string message, string fullPath, string data)
        {
            if (UpdaterSide)
            {
                ProcessBladeResponse(bladeId, message, fullPath, data);
            }
            else
            {
                if (m_bladeId != bladeId)
                {
                    Logger.WarnFormat(_source, "Not our Blade, ignoring");
                    return;
                }

                ProcessUpdaterRequest(message, fullPath);
            }
        }

        /// <summary>
        /// Only response names are handled; the updater's own request files, also seen by its
        /// watcher, fall through here. The event is set last, so the waiting thread reads the
        /// response and lastFileName only after they are stored.
        /// </summary>
        private void ProcessBladeResponse(string bladeId, string message, string fullPath, string data)
        {
            if (message == _bladeResponseNeedRestart ||
                message == _bladeResponseNotReady ||
                message == _bladeResponseReady)
            {
                BladeRequest req = null;
                bool res = bladeRequests.TryGetValue(bladeId, out req);
                if (!res)
                {
                    Logger.ErrorFormat(_source, "Error: blade request not found for response: {0} : {1}", bladeId, message);
                    return;
                }

                // lastFileName now points at the renamed response file, which is what
                // UnregisterBladeRequest deletes.
                req.response = message;
                req.lastFileName = fullPath;
                req.responseData = data;
                req.responseEvent.Set();
            }
        }

        private void ProcessUpdaterRequest(string message, string fullPath)
        {
            switch (message)
            {
                case _bladeRequestReady: IsBladeReadyForUpdate(); break;
                case _bladeRequestFileUpdated: NotifyBladeFileUpdateFinish(); break;
                default: Logger.ErrorFormat(_source, "Error: unknown updater request: {0}", message); break;
            }
        }

        /// <summary>
        /// Splits the name without its extension on '_'. "fw_response-ready" gives bladeId "fw" and
        /// message "response-ready". "my_blade_request-ready" has three parts and is rejected, as
        /// is "_request-ready", whose first part is empty.
        /// </summary>
        private bool ParseUpdaterEvent(string fullPath, out string bladeId, out string message)
        {
            var fileName = Path.GetFileNameWithoutExtension(fullPath);
            string[] nameParts = fileName.Split(new char[] { '_' });
            bladeId = null;
            message = null;

            if (nameParts.Length != 2)
            {
                Logger.ErrorFormat(_source, "request created wrong param: '{0}'", fullPath);
                return false;
            }

            if (String.IsNullOrEmpty(nameParts[0]) || String.IsNullOrEmpty(nameParts[1]))
            {
                Logger.ErrorFormat(_source, "Error IPC: request created wrong param: '{0}'", fullPath);
                return false;
            }
            
            bladeId = nameParts[0];
            message = nameParts[1];

            return true;
        }

        private bool IsUpdaterFile(string fullPath)
        {
            string ext = Path.GetExtension(fullPath);
            // Compared case-insensitively, so ".UPDATERIPC" also passes.
            if (String.Compare(ext, _updaterIPCExtension, true) != 0)
            {
                Logger.WarnFormat(_source, "File '{2}' extension '{0}' is not our '{1}'", ext, _updaterIPCExtension, fullPath);
                return false;
            }

            return true;
        }
    }

}
