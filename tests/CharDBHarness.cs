using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CharDB;
using MessageCore;
using ShardsMessages.CharDBToClusterControl;
using ShardsMessages.CharDBToRegion;
using ShardsMessages.RegionToCharDB;
using ShardsMessages.SharedCharDBMessages;
using Xunit;

// The CharDB keeps its files in the working folder, so the tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShardsServer.Tests
{
    /// <summary>
    /// Runs the CharDB through its Program in a temporary working folder, on a free port.
    /// </summary>
    public class CharDBHarness : IDisposable
    {
        public static readonly TimeSpan c_timeout = TimeSpan.FromSeconds(20);

        public string Folder;
        public int Port;
        public Thread MainThread;
        public int ExitCode = -1;

        public CharDBHarness(string _folder = null, string _clusterId = "test", string _extraConfig = "")
        {
            Folder = _folder ?? Directory.CreateTempSubdirectory("chardb").FullName;
            Directory.SetCurrentDirectory(Folder);
            Port = FreePort();
            string configPath = Path.Combine(Folder, "ClusterConfig.xml");
            File.WriteAllText(configPath, "<ClusterConfig><ClusterId>" + _clusterId + "</ClusterId><ServerIndex>" + (Port - 3050) +
                "</ServerIndex><LogPath>logs</LogPath><BackupFrequency>0</BackupFrequency>" + _extraConfig + "</ClusterConfig>");

            MainThread = new Thread(() => ExitCode = CharDB.Program.Main(new[] { configPath })) { IsBackground = true };
            MainThread.Start();
            WaitUntilServing(Port);
        }

        /// <summary>
        /// The module registers after ServerInstance is set; its handshake shows it is serving.
        /// </summary>
        public static void WaitUntilServing(int _port)
        {
            Wait(() => CharDBModule.ServerInstance != null, "CharDB start");
            using (var probe = new Peer("clusterControl", _port, CharDBHandshakeMessage.MessageName))
            {
                probe.Receive<CharDBHandshakeMessage>(CharDBHandshakeMessage.MessageName);
            }
        }

        private List<Peer> peers = new List<Peer>();

        public Peer Connect(string _moduleName, params string[] _expected)
        {
            var peer = new Peer(_moduleName, Port, _expected);
            peers.Add(peer);
            // Messages of other sessions reach a region only once the module has taken in its connect
            Wait(() => AllRegionsKnown() || CharDBModule.ServerInstance.ShutdownState.ShouldShutdown, "the region to be known");
            return peer;
        }

        /// <summary>
        /// Whether the CharDB counts just the regions connected here that have not left.
        /// </summary>
        private bool AllRegionsKnown()
        {
            return CharDBModule.ServerInstance.GameplayModuleCount == peers.Count(item => item.Name == "gameplay" && !item.Disposed);
        }

        /// <summary>
        /// Ends the CharDB with a complete shutdown request, as cluster control would.
        /// </summary>
        public void Stop()
        {
            if (MainThread.IsAlive)
            {
                // A region that left must be gone before the final backup, which waits for each region
                Wait(AllRegionsKnown, "regions to leave");
                using (var control = Connect("clusterControl"))
                {
                    control.Send(ShutdownRequestMessage.MessageName, new ShutdownRequestMessage() { RequestType = ShutdownRequestMessage.ShutdownType.Complete });
                    Assert.True(MainThread.Join(c_timeout), "CharDB did not end");
                }
            }
        }

        public void Dispose()
        {
            Stop();
        }

        public static void Wait(Func<bool> _condition, string _what)
        {
            var end = DateTime.UtcNow + c_timeout;
            while (!_condition())
            {
                Assert.True(DateTime.UtcNow < end, "Timed out waiting for " + _what);
                Thread.Sleep(10);
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// A region or cluster control as the CharDB sees it: a MessageCore module connected over TCP
    /// that records the messages it expects. As a region does, a "gameplay" peer answers each
    /// StartBackup with BackupComplete unless AnswerBackups is off.
    /// </summary>
    public class Peer : MessageModule, IDisposable
    {
        public string SessionId;
        public bool Disposed;
        public volatile bool AnswerBackups = true;
        private HashSet<string> expected = new HashSet<string>();
        private BlockingCollection<Message> received = new BlockingCollection<Message>();
        private volatile bool running = true;

        /// <summary>
        /// _expected names what the CharDB sends as soon as the session opens.
        /// </summary>
        public Peer(string _moduleName, int _port, params string[] _expected) : base(new MessageSystem(0), _moduleName, new List<string>() { "Gameplay", "SharedCharDB", "ClusterControl", "Global" })
        {
            RegisterHandler(StartBackupMessage.MessageName, Record);
            Expect(_expected);
            messageSystem.RegisterModule(this);
            SessionId = messageSystem.Connect("127.0.0.1", _port, _moduleName);
            new Thread(() => { while (running) { ProcessMessages(); Thread.Sleep(1); } }) { IsBackground = true }.Start();
        }

        public void Expect(params string[] _names)
        {
            foreach (var name in _names)
            {
                lock (expected)
                {
                    expected.Add(name);
                }
                RegisterHandler(name, Record);
            }
        }

        private void Record(IncomingMessage _message)
        {
            if (_message.Message.Name == StartBackupMessage.MessageName && Name == "gameplay" && AnswerBackups)
            {
                var start = messageSystem.DeserializeData<StartBackupMessage>(_message.Message.Data);
                Send(BackupCompleteMessage.MessageName, new BackupCompleteMessage() { BackupTag = start.BackupTag, RegionName = "region1" });
            }
            lock (expected)
            {
                if (expected.Contains(_message.Message.Name))
                {
                    received.Add(_message.Message);
                }
            }
        }

        public void Send(string _name, object _message)
        {
            messageSystem.SerializeAndSendMessage(SessionId, _name, _message);
        }

        /// <summary>
        /// The next expected message, which must have the given name.
        /// </summary>
        public T Receive<T>(string _name)
        {
            Message message;
            Assert.True(received.TryTake(out message, CharDBHarness.c_timeout), "Timed out waiting for " + _name);
            Assert.Equal(_name, message.Name);
            return messageSystem.DeserializeData<T>(message.Data);
        }

        public void Dispose()
        {
            running = false;
            Disposed = true;
            messageSystem.DisconnectModule(SessionId, Name);
        }
    }
}
