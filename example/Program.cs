/*
 * Runs an updater and a blade named A1 in one process. The blade answers both requests as ready.
 * The updater asks A1, then tells it the file update finished, printing each result, and finally
 * posts its telemetry before both are disposed.
 */
using EPNetUpdaterIPC;
using EPNetUtils.Helper.Log;
using System;

namespace Example
{
    class Program
    {
        static void Main()
        {
            var log = new CallbackLogManager(Console.WriteLine);

            UpdaterIPC updater = UpdaterIPC.CreateUpdaterIPC(log);
            UpdaterIPC blade = UpdaterIPC.ConnectToUpdater(log, "A1");
            blade.IsBladeReadyForUpdate += () => blade.ReplyBladeReadyForUpdate();
            blade.NotifyBladeFileUpdateFinish += () => blade.ReplyBladeReadyAfterUpdate();

            Console.WriteLine("Ask A1 ready for update: {0}", updater.AskBladeReadyForUpdate("A1"));
            Console.WriteLine("Tell A1 file update finish: {0}", updater.TellBladeFileUpdateFinish("A1"));
            updater.PostTelemetry();

            blade.Dispose();
            updater.Dispose();
        }
    }
}
