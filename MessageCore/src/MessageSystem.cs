/*
 * Runs a TCP listener and one receive thread per connection, and each connection becomes a session
 * keyed by a new GUID. Both sides send a ModuleAnnouncement with their module name and namespaces.
 * The first one received marks the session announced and queues a connect on every registered
 * module. Other frames go to the local module whose namespaces contain the name's prefix, and that
 * module's ProcessMessages runs them. Sends go to a given session, to whatever handles a
 * namespace, or to every session. A failed read or write closes the session and queues
 * disconnects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CoreUtil;
using ProtoBuf;

namespace MessageCore
{
    /// <summary>
    /// Messaging between server processes over TCP. Each frame is a length, the message name and
    /// the message's protobuf bytes. A message is routed by the first part of its name, before the
    /// first '.', to the module that handles that namespace.
    /// </summary>
    public class MessageSystem
    {
        private class Session
        {
            public string Id;
            public TcpClient Client;
            public BinaryWriter Writer;
            // Our own module name for this session; null names the first registered module
            public string LocalModuleName;
            public string PeerModuleName;
            public string[] PeerNamespaces = new string[0];
            /// <summary>
            /// Only the receive thread sets this, on the peer's first announcement. Connect waits
            /// on it, and only announced sessions produce connect and disconnect callbacks.
            /// </summary>
            public ManualResetEventSlim Announced = new ManualResetEventSlim(false);
            /// <summary>
            /// Closed is read and written only under the sessions lock. This makes CloseSession do
            /// its work once, even when the receive thread and a failed Send both close the
            /// session.
            /// </summary>
            public bool Closed;
        }

        public static readonly TimeSpan c_connectTimeout = TimeSpan.FromSeconds(10);

        private TcpListener listener;
        /// <summary>
        /// The lock on this dictionary also guards each Session's Closed flag.
        /// </summary>
        private Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        /// <summary>
        /// Readers take copies of the modules through GetModules, so they can iterate without
        /// holding this lock.
        /// </summary>
        private List<MessageModule> modules = new List<MessageModule>();

        public MessageSystem(int _listenPort)
        {
            // IPAddress.Any listens on every interface. Start throws from the constructor when the
            // port cannot be bound.
            listener = new TcpListener(IPAddress.Any, _listenPort);
            listener.Start();

            // The background thread does not keep the process alive on its own.
            var acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "MessageSystemAccept" };
            acceptThread.Start();
        }

        public void RegisterModule(MessageModule _module)
        {
            lock (modules)
            {
                modules.Add(_module);
            }

            // The new module hears of every session that is already open
            foreach (var session in GetSessions().Where(item => item.Announced.IsSet))
            {
                _module.QueueConnect(session.Id, session.PeerModuleName);
            }
            // Every open session is announced again, so peers learn the new module's namespaces
            // and can route to it.
            AnnounceToAll();
        }

        public void UnregisterModule(MessageModule _module)
        {
            lock (modules)
            {
                modules.Remove(_module);
            }
            // Peers are re-announced without the removed module's namespaces, so they stop routing
            // them here.
            AnnounceToAll();
        }

        /// <summary>
        /// Opens a session to the MessageSystem listening at the address, as the named module, and
        /// returns its id once the other side has announced its module.
        /// </summary>
        public string Connect(string _host, int _port, string _moduleName)
        {
            var client = new TcpClient();
            // Connect blocks, and a socket error passes out to the caller.
            client.Connect(_host, _port);

            // StartSession sends our announcement and starts the receive thread, which sets
            // Announced when the peer's announcement arrives.
            var session = StartSession(client, _moduleName);
            // Example: a peer that accepts the TCP connection but never announces is closed after
            // 10 s. No disconnect is queued because it was never announced, and ShardsException is
            // thrown.
            if (!session.Announced.Wait(c_connectTimeout))
            {
                CloseSession(session);
                throw new ShardsException("[MessageSystem::Connect] No answer from " + _host + ":" + _port);
            }
            return session.Id;
        }

        public void DisconnectModule(string _sessionId, string _moduleName)
        {
            // An unknown id does nothing. Closing an announced session queues a disconnect on
            // every local module.
            var session = GetSession(_sessionId);
            if (session != null)
            {
                CloseSession(session);
            }
        }

        public string GetIPAddressForSession(string _sessionId)
        {
            var session = GetSession(_sessionId);
            if (session == null)
            {
                return null;
            }
            try
            {
                // A session closed after the lookup can make this throw ObjectDisposedException,
                // which gives null just as an unknown id does.
                return ((IPEndPoint)session.Client.Client.RemoteEndPoint).Address.ToString();
            }
            catch (ObjectDisposedException)
            {
                return null;
            }
        }

        public T DeserializeData<T>(byte[] _data)
        {
            // Null data is read as an empty stream, which protobuf-net turns into an object with
            // default field values.
            using (var stream = new MemoryStream(_data ?? new byte[0]))
            {
                return Serializer.Deserialize<T>(stream);
            }
        }

        public void SerializeAndSendMessage(string _sessionId, string _messageName, object _message, int _priority = 0, MessageProcessingOptions _options = MessageProcessingOptions.None)
        {
            // A message for an unknown or already closed session id is logged as a warning and
            // dropped.
            var session = GetSession(_sessionId);
            if (session == null)
            {
                ShardEngineDebug.DebugLog(TraceEventType.Warning, "[MessageSystem::SerializeAndSendMessage] Unknown session: " + _sessionId + ", Message: " + _messageName);
                return;
            }
            Send(session, _messageName, Serialize(_message));
        }

        /// <summary>
        /// Sends to the local module that handles the message's namespace, else to the session
        /// whose peer announced that namespace.
        /// </summary>
        public void SerializeAndSendMessage(string _messageName, object _message, int _priority, MessageProcessingOptions _options)
        {
            // Example: "Abc.Def" has the namespace "Abc", and a name with no dot is its own
            // namespace.
            string messageNamespace = GetNamespace(_messageName);
            byte[] data = Serialize(_message);

            var module = FindModule(messageNamespace);
            if (module != null)
            {
                // A null SessionId marks a local message. It never touches the network but is
                // still serialized, so handlers deserialize local and remote messages the same
                // way.
                module.QueueMessage(new IncomingMessage() { SessionId = null, Message = new Message() { Name = _messageName, Data = data } });
                return;
            }

            // When several peers announced the namespace, the one picked follows the dictionary's
            // order.
            var session = GetSessions().FirstOrDefault(item => item.PeerNamespaces.Contains(messageNamespace));
            if (session == null)
            {
                ShardEngineDebug.DebugLog(TraceEventType.Warning, "[MessageSystem::SerializeAndSendMessage] No module handles message: " + _messageName);
                return;
            }
            Send(session, _messageName, data);
        }

        public void SerializeAndBroadcastMessage(string _messageName, object _message)
        {
            byte[] data = Serialize(_message);
            // The broadcast goes to the snapshot, including sessions not yet announced. A session
            // that fails mid-broadcast is closed, and the others still receive the message.
            foreach (var session in GetSessions())
            {
                Send(session, _messageName, data);
            }
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    // Accepted sessions pass no local name, so they announce as the first
                    // registered module.
                    StartSession(listener.AcceptTcpClient(), null);
                }
            }
            catch (Exception e)
            {
                // Any exception ends the loop, and no further connections are accepted after that.
                ShardEngineDebug.DebugLog(TraceEventType.Error, "[MessageSystem::AcceptLoop] Stopped accepting connections: " + e.Message);
            }
        }

        private Session StartSession(TcpClient _client, string _localModuleName)
        {
            // NoDelay turns off Nagle's algorithm, so small frames are sent at once instead of
            // being held back.
            _client.NoDelay = true;
            var session = new Session()
            {
                Id = Guid.NewGuid().ToString(),
                Client = _client,
                Writer = new BinaryWriter(_client.GetStream(), Encoding.UTF8),
                LocalModuleName = _localModuleName
            };
            // The session is registered before the announcement and the receive thread. GetSession
            // finds it as soon as a frame arrives, and a failed first send can remove it.
            lock (sessions)
            {
                sessions[session.Id] = session;
            }

            Announce(session);

            var receiveThread = new Thread(() => ReceiveLoop(session)) { IsBackground = true, Name = "MessageSystemReceive" };
            receiveThread.Start();
            return session;
        }

        private void ReceiveLoop(Session _session)
        {
            try
            {
                var reader = new BinaryReader(_session.Client.GetStream(), Encoding.UTF8);
                while (true)
                {
                    // A frame is a length-prefixed UTF-8 name, an Int32 data length, and then the
                    // data. Example: name "A.B" with 5 data bytes is 1 + 3 + 4 + 5 = 13 bytes.
                    string name = reader.ReadString();
                    // A negative length makes ReadBytes throw, which ends the loop and closes the
                    // session.
                    byte[] data = reader.ReadBytes(reader.ReadInt32());

                    if (name == ModuleAnnouncement.c_messageName)
                    {
                        var announcement = DeserializeData<ModuleAnnouncement>(data);
                        _session.PeerModuleName = announcement.ModuleName;
                        _session.PeerNamespaces = announcement.Namespaces ?? new string[0];
                        // Later announcements only update the peer's name and namespaces. Connect
                        // callbacks are queued once per session.
                        if (!_session.Announced.IsSet)
                        {
                            _session.Announced.Set();
                            foreach (var module in GetModules())
                            {
                                module.QueueConnect(_session.Id, _session.PeerModuleName);
                            }
                        }
                        continue;
                    }

                    // Announcements never reach modules. Any other frame goes to the first local
                    // module listing its prefix, and frames no module handles are logged and
                    // dropped.
                    var target = FindModule(GetNamespace(name));
                    if (target != null)
                    {
                        target.QueueMessage(new IncomingMessage() { SessionId = _session.Id, Message = new Message() { Name = name, Data = data } });
                    }
                    else
                    {
                        ShardEngineDebug.DebugLog(TraceEventType.Warning, "[MessageSystem::ReceiveLoop] No module handles message: " + name);
                    }
                }
            }
            catch (Exception)
            {
                // The peer closed the connection or it broke
            }
            // This is reached when the stream ends or breaks. If another thread already closed the
            // session, CloseSession returns at its Closed check.
            CloseSession(_session);
        }

        private void CloseSession(Session _session)
        {
            lock (sessions)
            {
                // Checking and setting Closed under the lock makes a second close return here.
                if (_session.Closed)
                {
                    return;
                }
                _session.Closed = true;
                sessions.Remove(_session.Id);
            }

            // Closing the client ends a pending read on the receive thread. That thread then calls
            // CloseSession again and returns early.
            _session.Client.Close();

            // Disconnects are queued only for announced sessions, matching connects, which are
            // queued only after an announcement.
            if (_session.Announced.IsSet)
            {
                foreach (var module in GetModules())
                {
                    module.QueueDisconnect(_session.Id, _session.PeerModuleName);
                }
            }
        }

        private void Announce(Session _session)
        {
            var modulesNow = GetModules();
            var announcement = new ModuleAnnouncement()
            {
                ModuleName = _session.LocalModuleName ?? modulesNow.Select(item => item.Name).FirstOrDefault() ?? "",
                Namespaces = modulesNow.SelectMany(item => item.Namespaces).Distinct().ToArray()
            };
            // A failed send here closes the session like any other send.
            Send(_session, ModuleAnnouncement.c_messageName, Serialize(announcement));
        }

        private void AnnounceToAll()
        {
            foreach (var session in GetSessions())
            {
                Announce(session);
            }
        }

        private void Send(Session _session, string _messageName, byte[] _data)
        {
            try
            {
                // Locking on the writer keeps frames sent from different threads from interleaving
                // on the stream.
                lock (_session.Writer)
                {
                    _session.Writer.Write(_messageName);
                    _session.Writer.Write(_data.Length);
                    _session.Writer.Write(_data);
                    _session.Writer.Flush();
                }
            }
            catch (Exception e)
            {
                // Any write failure is treated as a lost session.
                ShardEngineDebug.DebugLog(TraceEventType.Warning, "[MessageSystem::Send] Session " + _session.Id + " lost while sending " + _messageName + ": " + e.Message);
                CloseSession(_session);
            }
        }

        private static byte[] Serialize(object _message)
        {
            using (var stream = new MemoryStream())
            {
                // NonGeneric serializes by the object's runtime type, so _message must be a type
                // protobuf-net can serialize.
                Serializer.NonGeneric.Serialize(stream, _message);
                return stream.ToArray();
            }
        }

        private static string GetNamespace(string _messageName)
        {
            int dot = _messageName.IndexOf('.');
            // Example: "Abc.Def.Ghi" gives "Abc", and "Abc" gives "Abc".
            return dot < 0 ? _messageName : _messageName.Substring(0, dot);
        }

        private MessageModule FindModule(string _namespace)
        {
            // When two modules share a namespace, the one registered first gets the message.
            return GetModules().FirstOrDefault(item => item.Namespaces.Contains(_namespace));
        }

        private List<MessageModule> GetModules()
        {
            lock (modules)
            {
                return modules.ToList();
            }
        }

        private Session GetSession(string _sessionId)
        {
            Session session = null;
            lock (sessions)
            {
                if (_sessionId != null)
                {
                    // A null id is treated as unknown, because TryGetValue would throw on a null
                    // key.
                    sessions.TryGetValue(_sessionId, out session);
                }
            }
            return session;
        }

        private List<Session> GetSessions()
        {
            lock (sessions)
            {
                return sessions.Values.ToList();
            }
        }
    }
}
