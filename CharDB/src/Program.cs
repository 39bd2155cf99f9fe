/*
 * Reads the one config-file argument into settings, opens a MessageSystem on the listen port and
 * creates the CharDB module on it. It logs the port through the "chardb" trace module, then polls
 * every 100 ms until the module's shutdown state reports completion. The exit code is 1 for a
 * wrong argument count or a shutdown that recorded an error, else 0.
 */
using System;
using System.Diagnostics;
using System.Threading;
using CoreUtil;
using CoreUtil.XML.ClusterConfig;
using MessageCore;

namespace CharDB
{
    /// <summary>
    /// Starts the CharDB server: one argument, the cluster config file. It runs until the CharDB
    /// module has shut down.
    /// </summary>
    public class Program
    {
        public static int Main(string[] _args)
        {
            if (_args.Length != 1)
            {
                Console.Error.WriteLine("Usage: CharDB <cluster config file>");
                return 1;
            }

            CharDBSettings settings = CharDBSettings.CreateFromConfig(ClusterConfig.Load(_args[0]));

            MessageSystem messageSystem = new MessageSystem(settings.ListenPort);
            CharDBModule.Instantiate(messageSystem, false, settings);

            using (new DebugLogScope("chardb"))
            {
                ShardEngineDebug.DebugLog(TraceEventType.Information, "[CharDB::Main] Listening on port " + settings.ListenPort);
            }

            while (!CharDBModule.ServerInstance.ShutdownState.ShutdownComplete)
            {
                Thread.Sleep(100);
            }

            // Error is read before DestroyInstance so that the exit code comes from the instance
            // that just ran.
            bool error = CharDBModule.ServerInstance.ShutdownState.Error;
            CharDBModule.DestroyInstance();
            return error ? 1 : 0;
        }
    }
}
