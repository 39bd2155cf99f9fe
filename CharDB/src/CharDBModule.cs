/*
 * Serves character and shared-state requests from region ("gameplay") modules and the cluster
 * control module, on top of the storage and backup cycle owned by a BackupManager. Instantiate
 * builds the single instance, registers its message handlers, loads the stored global variables,
 * then starts a dedicated thread whose loop alternates ProcessMessages with backupManager.Update
 * until shutdown. Global variables are guarded by per-record locks that regions request, write and
 * release in order, and accepted writes collect in a pending list that SwapGlobalVarUpdateList
 * hands over under a lock. Characters can also be moved between clusters through a shared transfer
 * table reached over Npgsql.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using CoreUtil;
using MessageCore;
using ShardsMessages.CharDBToClusterControl;
using ShardsMessages.CharDBToRegion;
using ShardsMessages.GlobalMessages;
using ShardsMessages.RegionToCharDB;
using ShardsMessages.SharedCharDBMessages;
using System.Threading;
using System.IO;
using System.Linq;
using Npgsql;

namespace CharDB
{
    /// <summary>
    /// Handlers run on the module thread started in Instantiate. The pending global variable list
    /// is the only state here that is guarded by a lock.
    /// </summary>
    public class CharDBModule : MessageModule
    {
        /// <summary>
        /// Combined with Settings.LogPath in CreateCharDBTracer to give the main log file path.
        /// </summary>
        string logFileName = "CharDB.log";
        SourceLevels initialLogFileLevel = SourceLevels.Information;
        SourceLevels initialConsoleLevel = SourceLevels.Information;

        /// <summary>
        /// Handed to the base MessageModule constructor together with the module name "chardb".
        /// </summary>
        private static List<string> charDBNamespaces = new List<string>() { "CharDB", "Global" };

        /// <summary>
        /// Set by Instantiate and cleared by DestroyInstance. BroadcastBackupRequest sends through
        /// this instance's MessageSystem.
        /// </summary>
        public static CharDBModule ServerInstance = null;

        /// <summary>
        /// Read for the log path, the cluster id and the character transfer switch, connection
        /// string and SSL flag. The constructor assigns it before building the tracers, which read
        /// LogPath.
        /// </summary>
        public CharDBSettings Settings;

        /// <summary>
        /// Keyed by the session id of each connected gameplay module. Entries are added in
        /// OnModuleConnect and removed in OnModuleDisconnect. The handshake fills in RegionAddress,
        /// and a partial shutdown request sets PendingShutdown.
        /// </summary>
        Dictionary<string, GameplayModuleInfo> gameplayModules = new Dictionary<string, GameplayModuleInfo>();

        public int GameplayModuleCount { get { return gameplayModules.Count; } }
		/// <summary>
		/// Builds a new dictionary on every read, mapping session id to region address. The address
		/// stays unset until that region's handshake arrives.
		/// </summary>
		public Dictionary<string, string> GameplayModuleAddresses { get { return this.gameplayModules.ToDictionary(item => item.Key, item => item.Value.RegionAddress); } }

        /// <summary>
        /// Parsed from the last backup tag in storage. If TryParse fails, for example because the
        /// tag is not a number, the value stays 0. This value is sent to cluster control in the
        /// handshake.
        /// </summary>
        public ulong CharDBTimeStamp
        {
            get
            {
                ulong timestamp = 0;

                // The bool result is ignored because a failed parse already leaves timestamp at 0.
                ulong.TryParse(backupManager.CharDBStorage.GetLastBackupTag(), out timestamp);

                return timestamp;
            }
        }

        /// <summary>
        /// Maps a record name to its index in PendingGlobalVarWrites. A second write to the same
        /// record before the next swap overwrites that slot instead of adding a row, so each record
        /// appears at most once per swap and the last value wins.
        /// </summary>
        Dictionary<string, int> PendingGlobalVarWritesLookup = new Dictionary<string, int>();
        /// <summary>
        /// Accepted global variable writes and deletions waiting to be picked up through
        /// SwapGlobalVarUpdateList. A RecordData of null marks a deletion. The list and its lookup
        /// are only touched inside lock blocks on this list.
        /// </summary>
        List<GlobalVarRecord> PendingGlobalVarWrites = new List<GlobalVarRecord>();

        /// <summary>
        /// One region's request for exclusive write access to a single global variable record,
        /// identified by the requesting session and the region's transaction id.
        /// </summary>
        private class GlobalVarLock
        {
            public string SessionId;
            public string TransactionId;

            /// <summary>
            /// RequestTime is set when the request arrives and LockTime when it is granted. The
            /// handoff in HandleGlobalVarWriteMessage compares RequestTime with RequestTimeout, and
            /// the write log reports the time since LockTime.
            /// </summary>
            public DateTime RequestTime;
            public DateTime LockTime;
            /// <summary>
            /// The timeouts are only checked for queued requests when the lock is handed on. A held
            /// lock is never expired here; it is released when its region disconnects.
            /// </summary>
            public readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
            public readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(30);

            /// <summary>
            /// Formats the lock for the verbose lock and write log lines.
            /// </summary>
            public override string ToString()
            {
                return "[GlobalVarLock - SessionId: " + (SessionId != null ? SessionId : "null")
                    + ", TransactionId: " + (TransactionId != null ? TransactionId : null)
                    + ", RequestTime: " + RequestTime.ToShortTimeString()
                    + ", LockTime: " + LockTime.ToShortTimeString()
                    + "]";
            }
        }
        /// <summary>
        /// State of one named global variable: its current bytes, the lock holder if any, and the
        /// requests waiting in arrival order. Data is null for a record that was locked before it
        /// was ever written.
        /// </summary>
        private class GlobalVarEntry
        {
            public byte[] Data;
            public GlobalVarLock CurLock;
            public Queue<GlobalVarLock> PendingLocks = new Queue<GlobalVarLock>();
        }
        /// <summary>
        /// Loaded from storage in Initialize. Entries are added by lock requests and removed by
        /// deletions or failed first writes. An entry can be re-added by the lock handoff when a
        /// queued region takes the lock.
        /// </summary>
        private Dictionary<string, GlobalVarEntry> GlobalVars;

        /// <summary>
        /// Owns the storage, the object and character id counters and the backup cycle. Its Update
        /// runs once per loop of ThreadProc, and its shutdown state decides when ThreadProc ends.
        /// </summary>
        BackupManager backupManager = new BackupManager();

        /// <summary>
        /// Character id mapped to the name it was created with. An entry lives from the create
        /// request until the first character update, which supplies the player object id needed for
        /// the header broadcast.
        /// </summary>
        private Dictionary<ulong, string> pendingCreates = new Dictionary<ulong, string>();

		/// <summary>
		/// User id mapped to the number of characters the last char list request found for that
		/// user. RetrieveCharacter responses report this count as used slots, or 0 for a user whose
		/// list was never requested.
		/// </summary>
		private Dictionary<string, int> _usedCharacterSlotCache = new Dictionary<string, int>();

        /// <summary>
        /// Initialize refuses to run when this is true.
        /// </summary>
        bool isRemote = false;
        /// <summary>
        /// Session of the connected cluster control module, or null. Shutdown notices are only sent
        /// while it is set.
        /// </summary>
        string clusterControlSessionId = null;

        /// <summary>
        /// Order matters here. Handlers are registered and GlobalVars is loaded in Initialize
        /// before the thread starts, because the thread immediately begins processing messages and
        /// the connect handlers use GlobalVars. The module is registered with the message system
        /// last.
        /// </summary>
        public static void Instantiate(MessageSystem _messageSystem, bool _isRemote, CharDBSettings _settings)
        {
            ServerInstance = new CharDBModule(_messageSystem, false, _settings);

            ServerInstance.Initialize();

            var modThread = new Thread(ServerInstance.ThreadProc);
            modThread.Start();

            _messageSystem.RegisterModule(ServerInstance);
        }

        /// <summary>
        /// Clearing is allowed when there is no instance or its shutdown has completed. ThreadProc
        /// sets ShutdownComplete at its end, including after a fatal exception.
        /// </summary>
        public static void DestroyInstance()
        {
            if (ServerInstance != null && ServerInstance.ShutdownState.ShutdownComplete == false)
            {
                throw new ShardsException("[CharDBModule::DestroyInstance] You must first complete the shutdown process!");
            }

            ServerInstance = null;
        }

        /// <summary>
        /// Settings is assigned before the trace modules are created because both tracers build
        /// their log file paths from Settings.LogPath.
        /// </summary>
        private CharDBModule(MessageSystem _messageSystem, bool _isRemote, CharDBSettings _settings) : base(_messageSystem, "chardb", charDBNamespaces)
        {
            this.Settings = _settings;
            isRemote = _isRemote;

            ShardEngineDebug.AddTraceModule("chardb", CreateCharDBTracer());
            // Registered under the scope name that the character transfer code opens with
            // DebugLogScope, so transfer entries go to their own log file.
            ShardEngineDebug.AddTraceModule("CharacterTransferLog", CreateCharacterTransferTracer());
        }

        /// <summary>
        /// Registers one handler per message type, then rebuilds GlobalVars from storage. Every
        /// entry loaded here starts with no lock and an empty queue.
        /// </summary>
        public void Initialize()
        {
            using (var logScope = new DebugLogScope("chardb"))
            {
                if (isRemote)
                {
                    throw new Exception("[CharDBModule::Initialize] Remote CharDB module can not be run from within Unity client");
                }
                this.RegisterHandler(PanicMessage.MessageName, HandlePanicMessage);
                this.RegisterHandler(RequestCharListMessage.MessageName, HandleRequestCharListMessage);
                this.RegisterHandler(CreateCharacterMessage.MessageName, HandleCreateCharacterMessage);
                this.RegisterHandler(DeleteCharacterMessage.MessageName, HandleDeleteCharacterMessage);
                this.RegisterHandler(ShutdownRequestMessage.MessageName, HandleShutdownRequestMessage);

                this.RegisterHandler(ShardsMessages.RegionToCharDB.RegionHandshakeMessage.MessageName, HandleRegionHandshakeMessage);
                this.RegisterHandler(RequestObjectIdBlockMessage.MessageName, HandleRequestObjectIdBlockMessage);
                this.RegisterHandler(RetrieveCharacterMessage.MessageName, HandleRetrieveCharacterMessage);
                this.RegisterHandler(UpdateCharacterMessage.MessageName, HandleUpdateCharacterMessage);
                this.RegisterHandler(BackupRequestMessage.MessageName, HandleBackupRequestMessage);
                this.RegisterHandler(BackupCompleteMessage.MessageName, HandleBackupCompleteMessage);
                this.RegisterHandler(GlobalVarLockRequestMessage.MessageName, HandleGlobalVarLockRequestMessage);
                this.RegisterHandler(GlobalVarWriteMessage.MessageName, HandleGlobalVarWriteMessage);
                this.RegisterHandler(RequestCharactersForUserID.MessageName, HandleRequestCharactersForUserID);

                this.RegisterHandler(InitiateCharacterTransfer.MessageName, HandleInitiateCharacterTransfer);

                this.RegisterHandler(SaveItemToStorageMessage.MessageName, HandleSaveItemToStorageMessage);
                this.RegisterHandler(RetrieveItemFromStorageRequestMessage.MessageName, HandleRetrieveItemFromStorageRequestMessage);
                this.RegisterHandler(UpdateCharacterNameMessage.MessageName, HandleUpdateCharacterNameMessage);

                ShardEngineDebug.DebugLog(TraceEventType.Information, "[CharDBModule::Initialize] Loading chardb backup file with timestamp of: " + backupManager.CharDBStorage.GetLastBackupTag());

                GlobalVars = backupManager.CharDBStorage.GetAllGlobalVarRecords().ToDictionary(item => item.Key, item => new GlobalVarEntry() { Data = item.Value });

                // Materialized with ToArray so the loop below can remove entries from GlobalVars
                // without changing the collection the query is still enumerating.
                var deleteGlobalVars = GlobalVars.Where(item => item.Value.Data == null).ToArray();

                // A stored record with null data is removed from memory and from storage, so a
                // region never receives it at connect time.
                foreach (var pair in deleteGlobalVars)
                {
                    ShardEngineDebug.DebugLog(TraceEventType.Warning, "[CharDBModule::Initialize] Deleting invalid global var record. RecordName: " + pair.Key);
                    GlobalVars.Remove(pair.Key);
                    backupManager.CharDBStorage.DeleteGlobalVarRecord(pair.Key);
                }
            }
        }

        /// <summary>
        /// Runs in two phases. The first loop runs until a shutdown is requested or the backup
        /// manager finishes on its own. The second loop tells the backup manager to shut down and
        /// keeps serving messages until it reports completion. After that, cluster control is told
        /// and the module unregisters. Any exception ends the loop, broadcasts a panic and marks
        /// the shutdown as failed. ShutdownComplete is set on both paths.
        /// </summary>
        public void ThreadProc()
        {
            using (var logScope = new DebugLogScope("chardb"))
            {
                try
                {
                    while (ShutdownState.ShouldShutdown == false && backupManager.ShutdownState.ShutdownComplete == false)
                    {
                        ProcessMessages();

                        backupManager.Update();
                        // Sleeps one millisecond per pass so the polling loop does not occupy a
                        // core.
                        Thread.Sleep(1);
                    }
                    ShardEngineDebug.DebugLog(TraceEventType.Information, "[CharDB::ThreadProc] Beginning shutdown");

                    // From this point the backup manager is asked to wind down, and
                    // ProcessMessages keeps running. Regions' BackupCompleteMessage replies
                    // therefore still reach backupManager through HandleBackupCompleteMessage
                    // while it finishes.
                    backupManager.ShutdownState.ShouldShutdown = true;

                    while (backupManager.ShutdownState.ShutdownComplete == false)
                    {
                        ProcessMessages();

                        backupManager.Update();
                        Thread.Sleep(1);
                    }
                    if (clusterControlSessionId != null)
                    {
                        // ShouldRestart repeats the value that RequestShutdown stored, so cluster
                        // control can tell a restart from a stop.
                        messageSystem.SerializeAndSendMessage(clusterControlSessionId, ShutdownCompleteMessage.MessageName, new ShutdownCompleteMessage() { ShouldRestart = this.ShutdownState.ShouldRestart });
                    }
                    messageSystem.UnregisterModule(this);
                }
                catch (Exception e)
                {
                    ShardEngineDebug.DebugLog(TraceEventType.Error, "[CharDBModule] Fatal exception occured. Broadcasting Panic Message.");
                    ShardEngineDebug.LogException(e);

                    // Every other module receives a panic. If this module receives one,
                    // HandlePanicMessage throws, and the exception lands in this same handler.
                    messageSystem.SerializeAndBroadcastMessage(ShardsMessages.GlobalMessages.PanicMessage.MessageName, new ShardsMessages.GlobalMessages.PanicMessage() { Reason = "CharDB experienced a fatal error." });
                    ShutdownState.ShouldShutdown = true;
                    ShutdownState.ShutdownComplete = true;
                    ShutdownState.Error = true;
                    ShutdownState.LastError = e.Message;
                }

                ShardEngineDebug.DebugLog(TraceEventType.Information, "[CharDB::ThreadProc] Shutdown complete");
                ShutdownState.ShutdownComplete = true;
            }
        }

        /// <summary>
        /// A region connecting during shutdown is disconnected at once. Otherwise it is registered
        /// and sent two snapshots: every global variable record, and the cached character headers.
        /// Cluster control instead receives the chardb timestamp in a handshake.
        /// </summary>
        protected override void OnModuleConnect(string _sessionId, string _moduleName)
        {
            if (_moduleName == "gameplay")
            {
                if (ShutdownState.ShouldShutdown == true)
                {
                    messageSystem.DisconnectModule(_sessionId, "gameplay");
                    ShardEngineDebug.DebugLog(TraceEventType.Error, "[CharDBModule::OnModuleConnect] Region attempted to connect while we are shutting down. SessionId: " + _sessionId);
                    return;
                }
                // Registered before the snapshots are sent, so later broadcasts such as header and
                // global variable updates include this session.
                gameplayModules[_sessionId] = new GameplayModuleInfo();

                // No update message is sent when there are no records. Entries that are locked but
                // were never written go out with null data.
                if (GlobalVars.Count > 0)
                {
                    messageSystem.SerializeAndSendMessage(_sessionId, GlobalVarUpdateMessage.MessageName, new GlobalVarUpdateMessage()
                    {
                        Records = GlobalVars.Select(item => new GlobalVarRecord() { RecordName = item.Key, RecordData = item.Value.Data }).ToArray()
                    });
                }

                SendCharacterHeaderFullUpdate(_sessionId);
            }
            else if (_moduleName == "clusterControl")
            {
                clusterControlSessionId = _sessionId;

                messageSystem.SerializeAndSendMessage(_sessionId, ShardsMessages.CharDBToClusterControl.CharDBHandshakeMessage.MessageName, new ShardsMessages.CharDBToClusterControl.CharDBHandshakeMessage { CharDBTimeStamp = this.CharDBTimeStamp });
            }
        }

        /// <summary>
        /// The region is removed from gameplayModules before its locks are released. As a result,
        /// the lock handoff in HandleGlobalVarWriteMessage sees the region as gone and skips any
        /// requests it still had queued.
        /// </summary>
        protected override void OnModuleDisconnect(string _sessionId, string _moduleName)
        {
            if (_moduleName == "gameplay")
            {
                ShardEngineDebug.DebugLog(TraceEventType.Information, "[CharDB][OnModuleDisconnect] Gameplay module disconnected: " + _sessionId);
                gameplayModules.Remove(_sessionId);
                // A lock the region still holds is released as its failed write would release it,
                // so the requests queued behind it go on.
                foreach (var heldName in GlobalVars.Where(item => item.Value.CurLock != null && item.Value.CurLock.SessionId == _sessionId).Select(item => item.Key).ToList())
                {
                    // The loop runs over a ToList copy because the write handler can remove
                    // entries from GlobalVars. Each release is a serialized GlobalVarWriteMessage
                    // with Success false, under the disconnecting session id, so the handler's
                    // owner check accepts it.
                    using (var stream = new MemoryStream())
                    {
                        ProtoBuf.Serializer.Serialize(stream, new GlobalVarWriteMessage() { RecordName = heldName, Success = false });
                        HandleGlobalVarWriteMessage(new IncomingMessage() { SessionId = _sessionId, Message = new Message() { Name = GlobalVarWriteMessage.MessageName, Data = stream.ToArray() } });
                    }
                }
            }
            else if (_moduleName == "clusterControl")
            {
                ShardEngineDebug.DebugLog(TraceEventType.Information, "[CharDB][OnModuleDisconnect] clusterControl module disconnected: " + _sessionId);
                clusterControlSessionId = null;
            }
        }

        /// <summary>
        /// A handshake from a session that is not a registered gameplay module is ignored.
        /// </summary>
        public void HandleRegionHandshakeMessage(IncomingMessage _message)
        {
            var msg = messageSystem.DeserializeData<RegionHandshakeMessage>(_message.Message.Data);
            if (gameplayModules.ContainsKey(_message.SessionId))
            {
                gameplayModules[_message.SessionId].RegionAddress = msg.RegionAddress;
            }
        }

        /// <summary>
        /// Each request gets the start id from backupManager.NextObjectId together with the fixed
        /// block size BackupManager.c_objectIdBlockSize.
        /// </summary>
        public void HandleRequestObjectIdBlockMessage(IncomingMessage _message)
        {
            messageSystem.SerializeAndSendMessage(_message.SessionId, AssignObjectIdsMessage.MessageName,
                new AssignObjectIdsMessage()
                {
                    StartObjectId = backupManager.NextObjectId,
                    BlockSize = BackupManager.c_objectIdBlockSize
                });
        }

        /// <summary>
        /// Throwing from the handler instead of returning takes the module down through
        /// ThreadProc's catch path, which logs, broadcasts a panic and marks the shutdown as an
        /// error.
        /// </summary>
        public void HandlePanicMessage(IncomingMessage _message)
        {
            var panicMessage = messageSystem.DeserializeData<PanicMessage>(_message.Message.Data);

            ShardEngineDebug.DebugLog(TraceEventType.Error, "[CharDBModule] Panic message recieved. Exiting. Reason: " + panicMessage.Reason);
            throw new ShardsException("Panic message recieved. Exiting. Reason: " + panicMessage.Reason);
        }

        /// <summary>
        /// When transfers are enabled, characters sent from other clusters are imported first, so
        /// they appear in the list built here. The list size is also stored as the user's used slot
        /// count. For example, three headers cache 3 for that user.
        /// </summary>
        public void HandleRequestCharListMessage(IncomingMessage _message)
        {
            var charListRequestMessage = messageSystem.DeserializeData<RequestCharListMessage>(_message.Message.Data);
            ShardEngineDebug.DebugLog(TraceEventType.Verbose, "[CharDB::HandleRequestCharListMessage] Retrieving char list for UserId: " + charListRequestMessage.UserId);
            if (Settings.CharacterTransferEnabled)
            {
                ReceiveCharacterTransfers(charListRequestMessage.UserId);
            }
            var charHeaders = backupManager.RetrieveCharacterList(charListRequestMessage.UserId);
            if (_usedCharacterSlotCache.ContainsKey(charListRequestMessage.UserId))
            {
                _usedCharacterSlotCache[charListRequestMessage.UserId] = charHeaders.Count;
            }
            else
            {
                _usedCharacterSlotCache.Add(charListRequestMessage.UserId, charHeaders.Count);
            }
            // Converts the storage headers into the shared message header type, field by field.
            var charListResponseMessage = new CharListMessage()
            {
                UserId = charListRequestMessage.UserId,
                Characters = charHeaders.Select(item => new ShardsMessages.SharedCharDBMessages.CharacterHeader()
                {
                    CharacterId = item.CharacterId,
                    CharacterName = item.CharacterName,
                    IsImmortal = item.IsImmortal,
                    RegionAddress = item.RegionAddress,
                    CharacterHeaderData = item.CharacterHeaderData
                }).ToArray()
            };
            messageSystem.SerializeAndSendMessage(_message.SessionId, CharListMessage.MessageName, charListResponseMessage);
        }

        /// <summary>
        /// The character id comes from backupManager. The name is parked in pendingCreates, because
        /// the header broadcast to regions needs the player object id, which only arrives with the
        /// first UpdateCharacterMessage for this id.
        /// </summary>
        public void HandleCreateCharacterMessage(IncomingMessage _message)
        {
            var createCharMessage = messageSystem.DeserializeData<CreateCharacterMessage>(_message.Message.Data);
            ulong charId = backupManager.CreateCharacter(createCharMessage.UserId, createCharMessage.CharacterName, createCharMessage.IsImmortal);
            var responseMessage = new CreateCharacterResponseMessage()
            {
                UserId = createCharMessage.UserId,
                CharacterId = charId
            };
            messageSystem.SerializeAndSendMessage(_message.SessionId, CreateCharacterResponseMessage.MessageName, responseMessage);
            pendingCreates.Add(charId, createCharMessage.CharacterName);
        }

        public void HandleDeleteCharacterMessage(IncomingMessage _message)
        {
            var deleteMessage = messageSystem.DeserializeData<DeleteCharacterMessage>(_message.Message.Data);
            DeleteCharacter(deleteMessage.UserId, deleteMessage.CharacterId);
        }

        /// <summary>
        /// Shared by the delete handler and outgoing transfers. The response, with the storage
        /// result as Success, goes to every connected region and not just the one that asked.
        /// </summary>
        private void DeleteCharacter(string _userId, ulong _characterId)
        {
            bool success = backupManager.DeleteCharacter(_userId, _characterId);

            var deleteResponseMessage = new DeleteCharacterResponseMessage()
            {
                UserId = _userId,
                CharacterId = _characterId,
                Success = success
            };

            foreach (var gameplayModule in gameplayModules)
            {
                messageSystem.SerializeAndSendMessage(gameplayModule.Key, DeleteCharacterResponseMessage.MessageName, deleteResponseMessage);
            }
        }

        /// <summary>
        /// The new name is always stored. The header update goes to regions only when the character
        /// already has a nonzero player object id. A freshly created or just-received character has
        /// 0 until its first update.
        /// </summary>
        public void HandleUpdateCharacterNameMessage(IncomingMessage _message)
        {
            var updateMsg = messageSystem.DeserializeData<UpdateCharacterNameMessage>(_message.Message.Data);

            backupManager.UpdateCharacterName(updateMsg.CharacterId, updateMsg.Name);
			
            ulong playerObjectId = backupManager.RetrievePlayerObjectId(updateMsg.CharacterId);
            if (playerObjectId != 0)
            {
                SendCharacterHeaderUpdate(updateMsg.UserId, updateMsg.Name, playerObjectId);
            }
        }

        /// <summary>
        /// When storage returns no bytes, the character is deleted for the requesting user. The
        /// response is still sent, with null data. PendingRemap carries the flag that storage
        /// reports for this character.
        /// </summary>
        public void HandleRetrieveCharacterMessage(IncomingMessage _message)
        {
            var retrieveMessage = messageSystem.DeserializeData<RetrieveCharacterMessage>(_message.Message.Data);
            ShardEngineDebug.DebugLog(TraceEventType.Verbose, "[CharDB::HandleRetrieveCharacterMessage] Retrieving character with CharacterId: " + retrieveMessage.CharacterId);
            var pendingRemap = false;
            var bytes = backupManager.RetrieveCharacter(retrieveMessage.CharacterId, out pendingRemap);
            if (bytes == null)
            {
                backupManager.DeleteCharacter(retrieveMessage.UserId, retrieveMessage.CharacterId);
            }
            var responseMessage = new RetrieveCharacterResponseMessage()
            {
                UserId = retrieveMessage.UserId,
                CharacterId = retrieveMessage.CharacterId,
                CharacterData = bytes,
                PendingRemap = pendingRemap,
                UsedCharacterSlots = _usedCharacterSlotCache.ContainsKey(retrieveMessage.UserId) ? _usedCharacterSlotCache[retrieveMessage.UserId] : 0
            };
            messageSystem.SerializeAndSendMessage(_message.SessionId, RetrieveCharacterResponseMessage.MessageName, responseMessage);
        }

        /// <summary>
        /// Stores every field of the update. If the character was created through
        /// HandleCreateCharacterMessage and this is its first update, the header with its creation
        /// name and the new player object id is broadcast once. The pending entry is then removed.
        /// </summary>
        public void HandleUpdateCharacterMessage(IncomingMessage _message)
        {
            var updateMessage = messageSystem.DeserializeData<UpdateCharacterMessage>(_message.Message.Data);
            ShardEngineDebug.DebugLog(TraceEventType.Information, "[CharDB::HandleUpdateCharacterMessage] Updating character with CharacterId: " + updateMessage.CharacterId);
            backupManager.UpdateCharacter(updateMessage.UserId, updateMessage.CharacterId, updateMessage.CurrentRegionAddress, updateMessage.PlayerObjectId, updateMessage.CharacterData, updateMessage.CharacterHeaderData, updateMessage.WorldSyncBackup);

            string name;
            if (pendingCreates.TryGetValue(updateMessage.CharacterId, out name))
            {
                SendCharacterHeaderUpdate(updateMessage.UserId, name, updateMessage.PlayerObjectId);
                pendingCreates.Remove(updateMessage.CharacterId);
            }
        }

        public void HandleRequestCharactersForUserID(IncomingMessage _message)
        {
            var requestCharsForUserIdMessage = messageSystem.DeserializeData<RequestCharactersForUserID>(_message.Message.Data);
            ShardEngineDebug.DebugLog(TraceEventType.Verbose, "[CharDB::HandleRequestCharactersForUserID] Retrieving char list for UserId: " + requestCharsForUserIdMessage.UserId);
            var charHeaders = backupManager.RetrieveCharacterList(requestCharsForUserIdMessage.UserId);
            var characterCount = 0;
            // A null list is treated as zero characters, so the response carries two empty arrays.
            if (charHeaders == null)
            {
                ShardEngineDebug.DebugLog(TraceEventType.Verbose, "[CharDB::HandleRequestCharactersForUserID] no entry found for UserId: " + requestCharsForUserIdMessage.UserId);
            }
            else
            {
                characterCount = charHeaders.Count;
            }
            // The two arrays are parallel: index i in each belongs to the same character.
            // LuaRequestId is echoed so the requester can match the reply.
            var characterNames = new string[characterCount];
            var characterIds = new ulong[characterCount];
            for (int i = 0; i < characterCount; i++)
            {
                characterNames[i] = charHeaders[i].CharacterName;
                characterIds[i] = charHeaders[i].CharacterId;
            }

            messageSystem.SerializeAndSendMessage(_message.SessionId, ResponseCharactersForUserID.MessageName,
                new ResponseCharactersForUserID()
                {
                    CharacterNames = characterNames,
                    CharacterIds = characterIds,
                    LuaRequestId = requestCharsForUserIdMessage.LuaRequestId
                });
        }

        /// <summary>
        /// Copies a character into the transfer table of the PostgreSQL database, addressed to
        /// another cluster, then deletes it here unless noDelete is set.
        /// </summary>
        public void HandleInitiateCharacterTransfer(IncomingMessage _message)
        {
            var transferMessage = messageSystem.DeserializeData<InitiateCharacterTransfer>(_message.Message.Data);
            using (new DebugLogScope("CharacterTransferLog"))
            {
                if (!Settings.CharacterTransferEnabled)
                {
                    ShardEngineDebug.DebugLog(TraceEventType.Warning, "[CharDB::Transfer] Character transfers are disabled. CharacterId: " + transferMessage.characterID);
                    return;
                }
                // Read straight from storage, which gives the fields that are copied into the
                // transfer row.
                CharacterRecord record = backupManager.CharDBStorage.RetrieveCharacterRecord(transferMessage.characterID);
                // The user's list leaves out other users' characters and those deleted since the
                // last backup.
                if (record == null || !backupManager.RetrieveCharacterList(transferMessage.userID).Any(item => item.CharacterId == transferMessage.characterID))
                {
                    ShardEngineDebug.DebugLog(TraceEventType.Error, "[CharDB::Transfer] Character not found for this user. CharacterId: " + transferMessage.characterID + ", UserId: " + transferMessage.userID);
                    return;
                }
                bool pendingRemap;
                // The character data sent is what RetrieveCharacter returns, which replaces the
                // record's stored bytes before the insert.
                record.CharacterData = backupManager.RetrieveCharacter(transferMessage.characterID, out pendingRemap);
                using (var connection = OpenCharacterTransferConnection())
                using (var command = new NpgsqlCommand("INSERT INTO CharacterTransfer (DestinationClusterId, SourceClusterId, Premium, TransferTime, CharacterId, UserId, CharacterName, RegionAddress, IsImmortal, PlayerObjectId, CharacterData, CharacterHeaderData) " +
                    "VALUES (@destination, @source, @premium, @time, @characterId, @userId, @name, @region, @immortal, @playerObjectId, @data, @headerData)", connection))
                {
                    // Each row names the cluster it goes to and the cluster it came from.
                    // ReceiveCharacterTransfers on the destination selects by DestinationClusterId
                    // and user id.
                    command.Parameters.AddWithValue("destination", transferMessage.toClusterID);
                    command.Parameters.AddWithValue("source", Settings.ClusterId);
                    command.Parameters.AddWithValue("premium", transferMessage.premium);
                    command.Parameters.AddWithValue("time", DateTime.UtcNow);
                    command.Parameters.AddWithValue("characterId", record.CharacterId);
                    command.Parameters.AddWithValue("userId", record.UserId);
                    // Null references are passed as DBNull.Value, because the nullable text and
                    // bytea columns need a database null, not a C# null.
                    command.Parameters.AddWithValue("name", (object)record.CharacterName ?? DBNull.Value);
                    command.Parameters.AddWithValue("region", (object)record.RegionAddress ?? DBNull.Value);
                    command.Parameters.AddWithValue("immortal", record.IsImmortal);
                    command.Parameters.AddWithValue("playerObjectId", record.PlayerObjectId);
                    command.Parameters.AddWithValue("data", (object)record.CharacterData ?? DBNull.Value);
                    command.Parameters.AddWithValue("headerData", (object)record.CharacterHeaderData ?? DBNull.Value);
                    command.ExecuteNonQuery();
                }
                ShardEngineDebug.DebugLog(TraceEventType.Information, "[CharDB::Transfer] Character sent. CharacterId: " + transferMessage.characterID + ", UserId: " + record.UserId + ", ToClusterId: " + transferMessage.toClusterID + ", NoDelete: " + transferMessage.noDelete);
                // Deletion only runs after the insert returns. If ExecuteNonQuery throws, the
                // character stays on this cluster. With noDelete set, a copy is sent and the
                // original is kept.
                if (!transferMessage.noDelete)
                {
                    DeleteCharacter(transferMessage.userID, transferMessage.characterID);
                }
            }
        }

        /// <summary>
        /// Takes in the characters that other clusters sent to this cluster for the user: each gets
        /// the next character id and player object id 0, so the region remaps it.
        /// </summary>
        private void ReceiveCharacterTransfers(string _userId)
        {
            using (new DebugLogScope("CharacterTransferLog"))
            {
                // Rows are read in TransferId order, so characters are imported in the order they
                // were inserted.
                using (var connection = OpenCharacterTransferConnection())
                {
                    // All rows are collected and the reader is closed before any other command
                    // runs, because the same connection is reused for the DELETE statements below.
                    var transfers = new List<KeyValuePair<long, CharacterRecord>>();
                    using (var command = new NpgsqlCommand("SELECT TransferId, CharacterName, IsImmortal, CharacterData, CharacterHeaderData FROM CharacterTransfer WHERE DestinationClusterId = @cluster AND UserId = @userId ORDER BY TransferId", connection))
                    {
                        command.Parameters.AddWithValue("cluster", Settings.ClusterId);
                        command.Parameters.AddWithValue("userId", _userId);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Only the name, immortal flag and data columns are taken over.
                                // The row's character id and player object id are not read, so
                                // PlayerObjectId keeps its default of 0.
                                transfers.Add(new KeyValuePair<long, CharacterRecord>(reader.GetInt64(0), new CharacterRecord() { UserId = _userId, CharacterName = reader[1] as string, IsImmortal = reader.GetBoolean(2), CharacterData = reader[3] as byte[], CharacterHeaderData = reader[4] as byte[] }));
                            }
                        }
                    }
                    // Each row is created locally before its transfer row is deleted. If creation
                    // throws, the row is left in the table and is picked up again by the user's
                    // next list request.
                    foreach (var transfer in transfers)
                    {
                        // Every imported character takes the current next id and then advances the
                        // counter, so two transfers in one batch never share an id.
                        transfer.Value.CharacterId = (long)backupManager.GetNextCharacterId();
                        backupManager.IncrementNextCharacterId();
                        backupManager.CharDBStorage.CreateCharacterFromCharacterRecord(transfer.Value);
                        using (var command = new NpgsqlCommand("DELETE FROM CharacterTransfer WHERE TransferId = @transferId", connection))
                        {
                            command.Parameters.AddWithValue("transferId", transfer.Key);
                            command.ExecuteNonQuery();
                        }
                        ShardEngineDebug.DebugLog(TraceEventType.Information, "[CharDB::Transfer] Character received. CharacterId: " + transfer.Value.CharacterId + ", UserId: " + _userId);
                    }
                    if (transfers.Count > 0)
                    {
                        // The new rows reach the save copies with this backup.
                        backupManager.BackupRequested = true;
                    }
                }
            }
        }

        /// <summary>
        /// Opens a new connection for each call, so the caller owns it and must dispose it. SSL is
        /// forced to Require when the setting asks for it. The transfer table is created on first
        /// use, and the IF NOT EXISTS clause makes later calls a no-op.
        /// </summary>
        private NpgsqlConnection OpenCharacterTransferConnection()
        {
            var builder = new NpgsqlConnectionStringBuilder(Settings.CharacterTransferPostgresConnectionString);
            if (Settings.CharacterTransferSSL)
            {
                builder.SslMode = SslMode.Require;
            }
            var connection = new NpgsqlConnection(builder.ConnectionString);
            connection.Open();
            using (var command = new NpgsqlCommand("CREATE TABLE IF NOT EXISTS CharacterTransfer (TransferId bigserial PRIMARY KEY, DestinationClusterId text NOT NULL, SourceClusterId text NOT NULL, Premium boolean NOT NULL, TransferTime timestamptz NOT NULL, " +
                "CharacterId bigint NOT NULL, UserId text NOT NULL, CharacterName text, RegionAddress text, IsImmortal boolean NOT NULL, PlayerObjectId bigint NOT NULL, CharacterData bytea, CharacterHeaderData bytea)", connection))
            {
                command.ExecuteNonQuery();
            }
            return connection;
        }

        /// <summary>
        /// Writes the item under its storage key and replies with Success true. RequestIdentifier
        /// and RequestObject are echoed so the region can match the reply to its request.
        /// </summary>
        public void HandleSaveItemToStorageMessage(IncomingMessage _message)
        {
            var saveItemToStorageMessage = messageSystem.DeserializeData<SaveItemToStorageMessage>(_message.Message.Data);
            backupManager.CharDBStorage.WriteItemStorageRecord(saveItemToStorageMessage.StorageKey, saveItemToStorageMessage.ObjectId, saveItemToStorageMessage.ObjectHeader, saveItemToStorageMessage.ObjectData);

            messageSystem.SerializeAndSendMessage(_message.SessionId, SaveItemToStorageResponseMessage.MessageName,
                new SaveItemToStorageResponseMessage()
                {
                    RequestIdentifier = saveItemToStorageMessage.RequestIdentifier,
                    RequestObject = saveItemToStorageMessage.RequestObject,
                    Success = true
                });
        }

        /// <summary>
        /// HeaderOnly is passed through to storage, which fills the header and data out parameters.
        /// The destination container and location are echoed back unchanged so the region knows
        /// where to place the item.
        /// </summary>
        public void HandleRetrieveItemFromStorageRequestMessage(IncomingMessage _message)
        {
            var retrieveItemFromStorageRequestMessage = messageSystem.DeserializeData<RetrieveItemFromStorageRequestMessage>(_message.Message.Data);

            byte[] objectHeader = null;
            byte[] objectData = null;
            var objectId = backupManager.CharDBStorage.RetrieveItemStorageRecord(retrieveItemFromStorageRequestMessage.StorageKey, retrieveItemFromStorageRequestMessage.HeaderOnly, out objectHeader, out objectData);

            messageSystem.SerializeAndSendMessage(_message.SessionId, RetrieveItemFromStorageResponseMessage.MessageName,
                new RetrieveItemFromStorageResponseMessage()
                {
                    RequestIdentifier = retrieveItemFromStorageRequestMessage.RequestIdentifier,
                    RequestObject = retrieveItemFromStorageRequestMessage.RequestObject,
                    StorageKey = retrieveItemFromStorageRequestMessage.StorageKey,
                    ObjectId = objectId,
                    ObjectHeader = objectHeader,
                    ObjectData = objectData,
                    DestinationContainer = retrieveItemFromStorageRequestMessage.DestinationContainer,
                    DestinationLocation = retrieveItemFromStorageRequestMessage.DestinationLocation
                });
        }

        /// <summary>
        /// Only raises the flag. The backup itself is started from backupManager.Update on the
        /// module thread.
        /// </summary>
        public void HandleBackupRequestMessage(IncomingMessage _message)
        {
            ShardEngineDebug.DebugLog(TraceEventType.Verbose, "[CharDB::HandleBackupRequestMessage] Manual backup requested");
            backupManager.BackupRequested = true;
        }

        /// <summary>
        /// The completion is reported together with the sending session, so the backup manager can
        /// tell which region finished.
        /// </summary>
        public void HandleBackupCompleteMessage(IncomingMessage _message)
        {
            var backupMessage = messageSystem.DeserializeData<BackupCompleteMessage>(_message.Message.Data);
            ShardEngineDebug.DebugLog(TraceEventType.Verbose, "[CharDB::HandleBackupCompleteMessage] Gameplay backup complete BackupTag: " + backupMessage.BackupTag+" Region: "+backupMessage.RegionName);
            backupManager.OnGameplayBackupComplete(_message.SessionId, backupMessage.BackupTag);
        }

        /// <summary>
        /// A Complete request shuts down this module and, through the backup broadcast, every
        /// region. Any other type marks only the sending region, which then gets ShutdownOnComplete
        /// on the next backup request.
        /// </summary>
        public void HandleShutdownRequestMessage(IncomingMessage _message)
        {
            var shutdownMessage = messageSystem.DeserializeData<ShutdownRequestMessage>(_message.Message.Data);
            ShardEngineDebug.DebugLog(TraceEventType.Information, "[CharDB::ShutdownRequestMessage] Gameplay requesting shutdown Type: "+shutdownMessage.RequestType);
            
            if (shutdownMessage.RequestType == ShutdownRequestMessage.ShutdownType.Complete)
            {
                RequestShutdown(shutdownMessage.ShouldRestart);
            }
            else
            {
                gameplayModules[_message.SessionId].PendingShutdown = true;
            }
        }

        /// <summary>
        /// Three outcomes. If the record does not exist, an entry with null data is created and the
        /// lock is granted. If the record exists and is free, the lock is granted. If it is held,
        /// the request is queued, and no reply is sent until the handoff in
        /// HandleGlobalVarWriteMessage reaches it. For example, two regions asking for the same
        /// free record get the grant first and second respectively, in arrival order.
        /// </summary>
        public void HandleGlobalVarLockRequestMessage(IncomingMessage _message)
        {
            var lockRequestMessage = messageSystem.DeserializeData<GlobalVarLockRequestMessage>(_message.Message.Data);

            var varLock = new GlobalVarLock()
            {
                SessionId = _message.SessionId,
                TransactionId = lockRequestMessage.TransactionId,
                RequestTime = DateTime.UtcNow
            };
            bool lockAquired = false;

            if (!GlobalVars.ContainsKey(lockRequestMessage.RecordName))
            {
                varLock.LockTime = DateTime.UtcNow;
                GlobalVars[lockRequestMessage.RecordName] = new GlobalVarEntry() { CurLock = varLock };
                lockAquired = true;
            }
            else
            {
                var globalVar = GlobalVars[lockRequestMessage.RecordName];

                if (globalVar.CurLock == null)
                {
                    varLock.LockTime = DateTime.UtcNow;
                    globalVar.CurLock = varLock;
                    lockAquired = true;
                }
                else
                {
                    globalVar.PendingLocks.Enqueue(varLock);
                    lockAquired = false;
                }
            }

            ShardEngineDebug.DebugLog(TraceEventType.Verbose, "[CharDBModule::HandleGlobalVarLockRequestMessage] " + lockRequestMessage.RecordName + ", " + varLock.ToString() + " Achieved: " + lockAquired.ToString());

            // A queued request gets no reply here. Its grant, if any, is sent later from the write
            // handler.
            if (lockAquired)
            {
                messageSystem.SerializeAndSendMessage(_message.SessionId, GlobalVarLockGrantedMessage.MessageName, new GlobalVarLockGrantedMessage()
                {
                    RecordName = lockRequestMessage.RecordName,
                    TransactionId = lockRequestMessage.TransactionId
                });
            }
        }

        /// <summary>
        /// Releases the caller's lock on a record and applies its outcome. Successful data is
        /// stored, queued for persistence and broadcast. Successful null data deletes the record. A
        /// failure keeps the old value, but drops an entry that was never written. The lock then
        /// passes to the first queued request that has not timed out and whose region is still
        /// connected.
        /// </summary>
        public void HandleGlobalVarWriteMessage(IncomingMessage _message)
        {
            var globalVarWriteMessage = messageSystem.DeserializeData<GlobalVarWriteMessage>(_message.Message.Data);

            bool writeSuccess = false;

            GlobalVarEntry entry;
            GlobalVars.TryGetValue(globalVarWriteMessage.RecordName, out entry);

            // Only the session that currently holds the lock may write or release. Anything else
            // is logged and ignored, and the queue is left untouched.
            if (entry != null && entry.CurLock != null && entry.CurLock.SessionId == _message.SessionId)
            {
                writeSuccess = globalVarWriteMessage.Success;

                if (writeSuccess)
                {
                    if (globalVarWriteMessage.RecordData != null)
                    {
                        entry.Data = globalVarWriteMessage.RecordData;

                        lock (PendingGlobalVarWrites)
                        {
                            // Coalesces with a write already pending for this record. For example,
                            // writes of A=1 and then A=2 before a swap leave one pending record
                            // A=2.
                            if (PendingGlobalVarWritesLookup.ContainsKey(globalVarWriteMessage.RecordName))
                            {
                                PendingGlobalVarWrites[PendingGlobalVarWritesLookup[globalVarWriteMessage.RecordName]].RecordData = globalVarWriteMessage.RecordData;
                            }
                            else
                            {
                                PendingGlobalVarWrites.Add(new GlobalVarRecord()
                                {
                                    RecordData = globalVarWriteMessage.RecordData,
                                    RecordName = globalVarWriteMessage.RecordName
                                });
                                PendingGlobalVarWritesLookup[globalVarWriteMessage.RecordName] = PendingGlobalVarWrites.Count - 1;
                            }
                        }

                        var updateMessage = new GlobalVarUpdateMessage();
                        updateMessage.Records = new GlobalVarRecord[] { new GlobalVarRecord()
                        {
                            RecordData = globalVarWriteMessage.RecordData,
                            RecordName = globalVarWriteMessage.RecordName
                        }};

                        // The writer is left out. Only the other connected regions receive the new
                        // value.
                        var recipients = gameplayModules.Keys.Where(sessionId => sessionId != _message.SessionId);

                        if (recipients.Any())
                        {
                            foreach (var id in recipients)
                            {
                                messageSystem.SerializeAndSendMessage(id, GlobalVarUpdateMessage.MessageName, updateMessage);
                            }
                        }
                    }
                    else
                    {
                        // The record is dropped from the dictionary, and the entry's data is
                        // cleared, so if the handoff below re-inserts this entry for a queued
                        // region, it carries no old value.
                        GlobalVars.Remove(globalVarWriteMessage.RecordName);
                        entry.Data = null;

                        lock (PendingGlobalVarWrites)
                        {
                            if (PendingGlobalVarWritesLookup.ContainsKey(globalVarWriteMessage.RecordName))
                            {
                                // A pending record with null data tells the consumer of the
                                // pending list to delete the stored record.
                                PendingGlobalVarWrites[PendingGlobalVarWritesLookup[globalVarWriteMessage.RecordName]].RecordData = null;
                            }
                            else
                            {
                                PendingGlobalVarWrites.Add(new GlobalVarRecord()
                                {
                                    RecordData = null,
                                    RecordName = globalVarWriteMessage.RecordName
                                });
                                PendingGlobalVarWritesLookup[globalVarWriteMessage.RecordName] = PendingGlobalVarWrites.Count - 1;
                            }
                        }

                        var updateMessage = new GlobalVarUpdateMessage();
                        updateMessage.Records = new GlobalVarRecord[] { new GlobalVarRecord()
                        {
                            RecordData = null,
                            RecordName = globalVarWriteMessage.RecordName
                        }};

                        var recipients = gameplayModules.Keys.Where(sessionId => sessionId != _message.SessionId);

                        if (recipients.Any())
                        {
                            foreach (var id in recipients)
                            {
                                messageSystem.SerializeAndSendMessage(id, GlobalVarUpdateMessage.MessageName, updateMessage);
                            }
                        }
                    }
                }
                else if (entry.Data == null)
                {
                    GlobalVars.Remove(globalVarWriteMessage.RecordName);
                }

                ShardEngineDebug.DebugLog(TraceEventType.Verbose, "[CharDBModule::HandleGlobalVarWriteMessage] " + globalVarWriteMessage.RecordName + ", Success: " + writeSuccess.ToString() + ", WriteDelay: " + (DateTime.UtcNow - entry.CurLock.LockTime).ToString());
            }
            else
            {
                ShardEngineDebug.DebugLog(TraceEventType.Error, "[CharDBModule::HandleGlobalVarWriteMessage] Write attempt without a valid lock." + globalVarWriteMessage.RecordName);
                return;
            }

            entry.CurLock = null;
            GlobalVarLock nextLock = null;
            // The loop keeps dequeuing until one request is granted or the queue is empty. An
            // expired request is only logged and dropped. For example, a request queued 40 seconds
            // before the release is past its 30 second RequestTimeout and is skipped.
            while (entry.CurLock == null && entry.PendingLocks.Count > 0)
            {
                nextLock = entry.PendingLocks.Dequeue();

                if (DateTime.UtcNow > (nextLock.RequestTime + nextLock.RequestTimeout))
                {
                    ShardEngineDebug.DebugLog(TraceEventType.Information, "[CharDBModule::HandleGlobalVarWriteMessage] Pending Lock Request Timeout: " + globalVarWriteMessage.RecordName + ", RequestDelay: " + (DateTime.UtcNow - nextLock.RequestTime));
                }
                else if (!gameplayModules.Any(item => item.Key == nextLock.SessionId))
                {
                    ShardEngineDebug.DebugLog(TraceEventType.Information, "[CharDBModule::HandleGlobalVarWriteMessage] Pending Lock Request Failed: " + globalVarWriteMessage.RecordName + ", Region No Longer Connected");
                    continue;
                }
                else
                {
                    nextLock.LockTime = DateTime.UtcNow;
                    entry.CurLock = nextLock;
                    // An entry dropped above is held again while a region holds its lock
                    GlobalVars[globalVarWriteMessage.RecordName] = entry;

                    ShardEngineDebug.DebugLog(TraceEventType.Verbose, "[CharDBModule::HandleGlobalVarWriteMessage] Next lock granted: " + globalVarWriteMessage.RecordName + ", " + nextLock.ToString());
                    messageSystem.SerializeAndSendMessage(nextLock.SessionId, GlobalVarLockGrantedMessage.MessageName, new GlobalVarLockGrantedMessage()
                    {
                        RecordName = globalVarWriteMessage.RecordName,
                        TransactionId = nextLock.TransactionId
                    });
                }
            }
        }

        /// <summary>
        /// Only the first call has an effect. It requests a final backup, which reaches every
        /// region with ShutdownOnComplete set, and it tells cluster control that shutdown has
        /// started.
        /// </summary>
        public void RequestShutdown(bool _shouldRestart)
        {
            if (ShutdownState.ShouldShutdown == false)
            {
                ShutdownState.ShouldShutdown = true;
                ShutdownState.ShouldRestart = _shouldRestart;

                backupManager.BackupRequested = true;

                if (clusterControlSessionId != null)
                {
                    messageSystem.SerializeAndSendMessage(clusterControlSessionId, ShutdownInitiatedMessage.MessageName, new ShutdownInitiatedMessage());
                }
            }
        }

        /// <summary>
        /// Sends one start message to each connected region. ShutdownOnComplete is true when this
        /// module is shutting down or when that region asked for its own shutdown.
        /// </summary>
        public void BroadcastBackupRequest(string _backupTag, StartBackupMessage.RequestedBackupType _backupType)
        {
            foreach (var gameplayModule in gameplayModules)
            {
                ServerInstance.MessageSystem.SerializeAndSendMessage(gameplayModule.Key, StartBackupMessage.MessageName, new StartBackupMessage()
                {
                    BackupTag = _backupTag,
                    BackupType = _backupType,
                    ShutdownOnComplete = ShutdownState.ShouldShutdown || gameplayModule.Value.PendingShutdown,
                    ShouldRestart = ShutdownState.ShouldRestart
                });
            }
        }

        /// <summary>
        /// Writes at the initial console and file levels to the chardb log file under
        /// Settings.LogPath.
        /// </summary>
        TraceModule CreateCharDBTracer()
        {
            return new TraceModule("chardb")
                    .AddDebugConsoleListener(initialConsoleLevel)
                    .AddDebugLogFileListener(Path.Combine(Settings.LogPath, logFileName), initialLogFileLevel);
        }

        /// <summary>
        /// Same listener setup as the chardb tracer, but the file is CharacterTransfer.log.
        /// </summary>
        internal TraceModule CreateCharacterTransferTracer()
        {
            return new TraceModule("chardb")
                    .AddDebugConsoleListener(initialConsoleLevel)
                    .AddDebugLogFileListener(Path.Combine(Settings.LogPath, "CharacterTransfer.log"), initialLogFileLevel);
        }

        /// <summary>
        /// Each connected region receives its own one-entry update carrying the user id, name and
        /// player object id.
        /// </summary>
        private void SendCharacterHeaderUpdate(string _userId, string _characterName, ulong _playerObjectId)
        {
            var updateEntry = new CachedCharacterHeader()
            {
                UserId = _userId,
                CharacterName = _characterName,
                PlayerObjectId = _playerObjectId
            };
            foreach (var sessionId in gameplayModules.Keys)
            {
                this.messageSystem.SerializeAndSendMessage(sessionId, CachedCharHeaderUpdateMessage.MessageName,
                    new CachedCharHeaderUpdateMessage()
                    {
                        HeaderUpdates = new CachedCharacterHeader[] { updateEntry }
                    });
            }
        }

        /// <summary>
        /// Sent to one newly connected region. Characters with a player object id of 0 are left
        /// out. The key of each pair from storage is sent as the UserId, and no message is sent
        /// when nothing qualifies.
        /// </summary>
        private void SendCharacterHeaderFullUpdate(string _regionSessionId)
        {
            var characters = backupManager.CharDBStorage.RetrieveAllCharacters();

            var cachedEntries = new List<CachedCharacterHeader>();
            foreach (var character in characters)
            {
                if (character.Value.PlayerObjectId > 0)
                {
                    cachedEntries.Add(new CachedCharacterHeader()
                    {
                        UserId = character.Key,
                        PlayerObjectId = character.Value.PlayerObjectId,
                        CharacterName = character.Value.CharacterName
                    });
                }
            }

            if (cachedEntries.Count > 0)
            {
                messageSystem.SerializeAndSendMessage(_regionSessionId, CachedCharHeaderUpdateMessage.MessageName,
                    new CachedCharHeaderUpdateMessage()
                    {
                        HeaderUpdates = cachedEntries.ToArray()
                    });
            }
        }

        /// <summary>
        /// The caller passes in a list and receives the pending writes. Its old list is cleared and
        /// becomes the new pending list. The lookup is cleared as well, because its indices refer
        /// to the list that was handed out. This must happen under the same lock as the write
        /// handler's additions, or a write could land in the list that was just handed out.
        /// </summary>
        public void SwapGlobalVarUpdateList(ref List<GlobalVarRecord> freshList)
        {
            lock (PendingGlobalVarWrites)
            {
                var tmp = freshList;
                freshList = PendingGlobalVarWrites;
                PendingGlobalVarWrites = tmp;
                tmp.Clear();
                PendingGlobalVarWritesLookup.Clear();
            }
        }
    }
}
