using System;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using CharDB.SQLite;
using STShardsMessages = ShardsMessages.CharDBToRegion;

namespace CharDB
{
	// Simple structure for holding information for updates on the region modules
	public class GameplayModuleInfo
	{
		public bool PendingShutdown;
		public string RegionAddress; // Just in case we need to disambiguate them later
	}

    /// <summary>
    /// Handles the processing of backup up cache data to disk,
    /// as well as the cached data itself.
    /// </summary>
    public class BackupManager
    {
        /********************** Public Data ****************/
		/// <summary>
		/// Per-ObjectId reservation block size. Sets the number of ObjectIds reserved by a server on each request. 
		/// </summary>
		public static readonly uint c_objectIdBlockSize = 10000;

        public enum BackupState
        {
            WAITING,
            ACTIVE_WAITING_FOR_GAMPLAY,
            ACTIVE_COMMIT_CHARACTER_UPDATES,
            ACTIVE_COMMIT_GLOBALVARS,
			ACTIVE_COMMIT_CHARACTER_CREATES_AND_DELETES,
        }

		public CoreUtil.ThreadShutdownState ShutdownState = new CoreUtil.ThreadShutdownState();

        public ICharDBStorage CharDBStorage
        {
            get { return charDBStorage; }
        }

        public bool BackupRequested { set { backupRequested = value; } }
        
		/// <summary>
		/// Returns the next block of ObjectIds to the calling thread using the block size defined in <see cref="c_objectIdBlockSize"/>.
		/// </summary>
		public ulong NextObjectId
		{
			get
			{
				// Hands out blocks without a lock: each call returns the block start and advances
				// by 10000, e.g. 1 gives 1, then 10001. Concurrent callers are not serialized
				// here.
				ulong objectId = objectIdCounter;
				objectIdCounter += BackupManager.c_objectIdBlockSize;
				return objectId;
			}
		}

        /********************** Public Methods ************/

        public BackupManager()
        {
            backupCycleCounter.Start();

            // The first character should have the characterId 1, so be sure to start the counter at the next available ID
            nextCharacterId = charDBStorage.GetMaxCharacterId() + 1;

            // Maintain the ObjectIdCounter as well to prevent overlapping ObjectIds from being assigned to two or more entities
			charDBStorage.GetGlobalRecord(out objectIdCounter);

            // Initial startup will end up overlapping ObjectId 0, so increment to 1 if that is the case
            if (objectIdCounter == 0)
            {
                objectIdCounter++;
            }
        }

        // This method transfers an entry from the main dirty dictionary to the backup queue
        // Called from handlers to place entries that will be backed up into the cache
        public void AddToBackupCharacterCacheEntries(CharDataEntry entry)
        {
            // Only valid between backup start and the end of the region wait; callers check the
            // state first.
            if (backupState == BackupState.ACTIVE_WAITING_FOR_GAMPLAY)
            {
                dirtyEntries.Add(entry);
            }
            else
            {
				CoreUtil.ShardEngineDebug.DebugLog(TraceEventType.Critical, "[CharDB][AddToBackupCharacterCacheEntries] Attempt to add character entry to backup queue while a backup is not running!");
                throw new CoreUtil.ShardsException("[CharDB][AddToBackupCharacterCacheEntries] Attempt to add character entry to backup queue while a backup is not running!");
            }
        }

        public List<CharCreateEntry> GetCreateEntriesFromCache()
        {
            List<CharCreateEntry> newEntries = null;

            // A write lock is taken even though the cache is only read, so no create can slip in
            // while it is copied. Returns null, not an empty list, when there are no entries.
            charCreateEntryCache.EnterWriteLock();

            if (charCreateEntryCache.Count() == 0)
            {
                charCreateEntryCache.ExitWriteLock();
                return newEntries;
            }

            newEntries = new List<CharCreateEntry>();
            foreach (var newEntry in charCreateEntryCache)
            {
                newEntries.Add(newEntry.Value);
            }

            charCreateEntryCache.ExitWriteLock();

            return newEntries;
        }

        public void Update()
        {
            try
            {
                // Begin the backup process
                if (backupState == BackupState.WAITING)
                {
                    // Have to use TotalMinutes cast to float, since m_backupCycleCounter.ElapsedMilliseconds.Minutes is rounded to an int
                    if (backupRequested
                        || CharDBModule.ServerInstance.Settings.BackupFrequencyMins != 0 && backupCycleCounter.ElapsedMilliseconds / (60.0f * 1000.0f) >= CharDBModule.ServerInstance.Settings.BackupFrequencyMins)
                    {
                        // Grab the current timestamp to use for backup point
                        pendingBackupUnixTimeStamp = CoreUtil.ShardEngineMath.DateTimeHelpers.ToUnixTime(DateTime.UtcNow);

                        // The backup tag is just the current timestamp as a string
                        pendingBackupTag = pendingBackupUnixTimeStamp.ToString();

                        // Determine the backup type
                        pendingBackupType = GetBackupType(pendingBackupTag);

                        // Broadcast a StartBackup message
                        if (CharDBModule.ServerInstance != null)
                        {
                            CharDBModule.ServerInstance.BroadcastBackupRequest(pendingBackupTag,  ConvertToRequestType(pendingBackupType));

                            // Get a copy of the registered GameplayModuleInfos
                            pendingGameplayBackups = CharDBModule.ServerInstance.GameplayModuleAddresses;
                        }


                        // Reset the backup cycle counter
                        backupCycleCounter.Reset();
                        backupCycleCounter.Start();

                        // While in this state, UpdateCharacter adds copies to dirtyEntries; in any
                        // other state AddToBackupCharacterCacheEntries throws.
                        backupState = BackupState.ACTIVE_WAITING_FOR_GAMPLAY;

                        String backupTypeText = "Scheduled";
                        if (CharDBModule.ServerInstance == null || CharDBModule.ServerInstance.ShutdownState.ShouldShutdown)
                        {
                            backupTypeText = "Shutdown";
                        }
                        else if (backupRequested)
                        {
                            backupTypeText = "Manual";
                        }
                        backupRequested = false;
                        
                        // Captures the global vars, create and delete lists and the object id
                        // counter at the backup point; on shutdown they are captured later, in the
                        // commit stages.
                        if( !ShutdownState.ShouldShutdown )
                        {
                            CharDBModule.ServerInstance.SwapGlobalVarUpdateList(ref globalVarRecordsToUpdate);

                            createCharList = GetCreateEntriesFromCache();

                            deleteCharList = charDeletedEntryCache.ToList();

                            currentObjectIdCount = objectIdCounter;
                        }
                        
                        // Dirty flags are cleared as copies are taken, so later updates mark
                        // entries dirty again for the next pass.
                        dirtyEntries = charDataCache.GetAndClearDirty();

						CoreUtil.ShardEngineDebug.DebugLog(TraceEventType.Information, "[CharDB][Backup] BEGIN BackupTag: " + pendingBackupTag + ", RegionCount: " + pendingGameplayBackups.Count + ", BackupType: " + backupTypeText);
                    }
                }

                // Processing down below is to wait for responses from the servers that caches have been right and the backup of character can run
                else if (backupState == BackupState.ACTIVE_WAITING_FOR_GAMPLAY)
                {
                    if (pendingGameplayBackups.Count == 0)
                    {
						CoreUtil.ShardEngineDebug.DebugLog(TraceEventType.Information, "[CharDB][Backup] Regions finished backing up, beginning backup of GlobalVars and characters.");

                        // Commit character cache entries to disk
                        backupState = BackupState.ACTIVE_COMMIT_GLOBALVARS;

                        charDBBackupTimer.Reset();
                        charDBBackupTimer.Start();
                    }
                    else if (backupCycleCounter.Elapsed > c_waitForGameplayTimeout)
                    {
                        // Something fishy is going on, just shutdown to prevent the backup from messing things up.
                        string pendings = "";
                        foreach (string entry in pendingGameplayBackups.Values)
                        {
                            pendings += entry + ", ";
                        }
                        throw new CoreUtil.ShardsException("CharDB timed out waiting for region backup. Shutting down to preserve backup integrity. Pending: " + pendings);
                    }
                }
                else if (backupState == BackupState.ACTIVE_COMMIT_GLOBALVARS)
                {
                    // On shutdown, global-var updates queued since the backup began are appended,
                    // and the object id counter is re-read, so nothing issued after the start
                    // point is lost.
                    if (ShutdownState.ShouldShutdown)
                    {
                        List<STShardsMessages.GlobalVarRecord> unpoppedVarList = new List<STShardsMessages.GlobalVarRecord>();
                        CharDBModule.ServerInstance.SwapGlobalVarUpdateList(ref unpoppedVarList);
                        for (int i = 0; i < unpoppedVarList.Count; ++i)
                        {
                            globalVarRecordsToUpdate.Add(unpoppedVarList[i]);
                        }
                        currentObjectIdCount = objectIdCounter;
                    }


					CoreUtil.ShardEngineDebug.DebugLog(TraceEventType.Information, "[CharDB][Backup] GlobalVars writing.");
                    charDBStorage.BeginTransaction();

					// Writes the object id high-water mark inside the same transaction as the
					// global vars.
					charDBStorage.WriteGlobalRecord(currentObjectIdCount);

                    // Write the global variables
                    for (int i = 0; i < globalVarRecordsToUpdate.Count; ++i)
                    {
                        STShardsMessages.GlobalVarRecord entry = globalVarRecordsToUpdate[i];
                        // A null RecordData marks the variable as deleted, not written empty.
                        if (entry.RecordData == null)
                        {
                            charDBStorage.DeleteGlobalVarRecord(entry.RecordName);
                        }
                        else
                        {
                            charDBStorage.WriteGlobalVarRecord(entry.RecordName, entry.RecordData);
                        }
                    }
                    backupState = BackupState.ACTIVE_COMMIT_CHARACTER_CREATES_AND_DELETES;
                }
                else if (backupState == BackupState.ACTIVE_COMMIT_CHARACTER_CREATES_AND_DELETES)
                {
                    // On shutdown the create and delete lists are captured again here, so changes
                    // made while waiting on regions are still written before exit.
                    if (ShutdownState.ShouldShutdown)
                    {
						createCharList = GetCreateEntriesFromCache();

						deleteCharList = charDeletedEntryCache.ToList();
                    }

					CoreUtil.ShardEngineDebug.DebugLog(TraceEventType.Information, "[CharDB][Backup] Creating new character entries.");

                    // The loop runs only if the live cache still holds entries; createCharList
                    // itself is the captured snapshot written to the database, less the
                    // characters deleted from the cache since it was captured.
                    if (createCharList != null && charCreateEntryCache.Count() > 0)
                    {
                        for (int i = 0; i < createCharList.Count; ++i)
                        {
                            if (charCreateEntryCache.ContainsKey(createCharList[i].CharacterId))
                            {
                                charDBStorage.CreateCharacterRecordFromCache(createCharList[i].UserId, createCharList[i]);
                            }
                        }
                    }

					CoreUtil.ShardEngineDebug.DebugLog(TraceEventType.Information, "[CharDB][Backup] Deleting character from backup.");

                    // Same guard as for creates, tested against the live delete cache.
                    if (deleteCharList != null && charDeletedEntryCache.Count() > 0)
                    {
                        for (int i = 0; i < deleteCharList.Count; ++i)
                        {
                            CharDBStorage.DeleteCharacterRecord(deleteCharList[i].Value, deleteCharList[i].Key);
                        }
                    }

					CoreUtil.ShardEngineDebug.DebugLog(TraceEventType.Information, "[CharDB][Backup] Commiting character updates.");

                    if (dirtyEntries.Count > 0)
                    {
                        backupProcessor = new CharacterBackupProcessor();
                        backupProcessor.DirtyEntries = dirtyEntries;
                        backupProcessor.CharDBStorage = charDBStorage;
                        System.Threading.Thread t = new Thread(new ThreadStart(backupProcessor.ThreadProc));
                        t.Name = "CharDBCharacterCommit";
                        t.Priority = ThreadPriority.Highest;
                        t.Start();
                    }

					// move on to the next stages
                    backupState = BackupState.ACTIVE_COMMIT_CHARACTER_UPDATES;
                }
                else if (backupState == BackupState.ACTIVE_COMMIT_CHARACTER_UPDATES)
                {
					CoreUtil.ShardEngineDebug.DebugLog(TraceEventType.Information, "[CharDB][Backup] Clearing Caches.");
                    // Stays in this state across ticks until the commit thread sets IsComplete;
                    // with no dirty entries there is no processor and this passes on the first
                    // tick.
                    if (backupProcessor == null || backupProcessor.IsComplete.Get())
                    {
                        // Clear backup caches

                        dirtyEntries.Clear();
                        if (createCharList != null)
                        {
                            // Clear only the new character entries that were handled in this backup pass.  Otherwise characters made at the time
                            // of the backup will be lost
                            for (int i = 0; i < createCharList.Count; ++i)
                            {
                                // Only ids captured at the start of this pass are removed;
                                // characters created while the backup ran stay cached for the next
                                // pass.
                                charCreateEntryCache.RemoveIfExist(createCharList[i].CharacterId);
                            }
                        }
                        if (deleteCharList != null)
                        {
                            for (int i = 0; i < deleteCharList.Count; ++i)
                            {
                                // Same as for creates: deletions queued after the lists were
                                // captured survive into the next backup.
                                charDeletedEntryCache.RemoveIfExist(deleteCharList[i].Key);
                            }
                        }

                        // The transaction opened in the global-vars stage ends only here, after
                        // the commit thread has written every dirty character, so global vars,
                        // creates, deletes and updates land together.
                        charDBStorage.EndTransaction();
                        charDBBackupTimer.Stop();
						CoreUtil.ShardEngineDebug.DebugLog(TraceEventType.Information, "[CharDB][Backup] GlobalVar and character changes finished backing up, elapsed time: " + (charDBBackupTimer.Elapsed.TotalMilliseconds / 1000.0));


                        // Cleanup and update backup tracker
                        backupState = BackupState.WAITING;
                        backupProcessor = null;

                        // The snapshot is taken only after EndTransaction, so it holds the
                        // committed state of this pass.
                        charDBStorage.BackupStorageSystem(pendingBackupTag, pendingBackupType);

						CoreUtil.ShardEngineDebug.DebugLog(TraceEventType.Information, "[CharDB][Backup] COMPLETE BackupTag: " + pendingBackupTag);

                        // Shutdown if requested
                        if (ShutdownState.ShouldShutdown && !backupRequested)
                        {
                            charDBStorage.Shutdown();
                            ShutdownState.ShutdownComplete = true;
                            return;
                        }
                        else
                        {
                            backupState = BackupState.WAITING;
                        }
                    }
                }
            }
            catch (Exception _exception)
            {
                // Passing on to the engine's global error handler
				CoreUtil.ShardEngineDebug.LogException(_exception);
                // Rethrowing with "throw _exception" resets the stack trace on the rethrown
                // exception; the trace was already logged by LogException.
                throw _exception;
            }
        }

        // Used to determine the proper backup type
        //  Hourly =  Last backup was in a different hour
        //  Daily  =  Last backup is from a previous day
        //  Incremental = Last backup was within the same hour / day period
        public BackupType GetBackupType(string _backupTag)
        {
            BackupType type = BackupType.Incremental;

            long lastTimeStamp = 0;
            long pendingTimeStamp = 0;
            // If either tag does not parse, e.g. there is no previous backup, the type falls back
            // to Incremental.
            if (long.TryParse(charDBStorage.GetLastBackupTag(), out lastTimeStamp) &&
                long.TryParse(_backupTag, out pendingTimeStamp))
            {
                DateTime pendingDate = CoreUtil.ShardEngineMath.DateTimeHelpers.FromUnixTime(pendingTimeStamp);
                DateTime lastDate = CoreUtil.ShardEngineMath.DateTimeHelpers.FromUnixTime(lastTimeStamp);

                DateTime lastDateDayRes = new DateTime(lastDate.Year, lastDate.Month, lastDate.Day, 0, 0, 0);
                DateTime pendingDateDayRes = new DateTime(pendingDate.Year, pendingDate.Month, pendingDate.Day, 0, 0, 0);
                // A different calendar day wins over a different hour: 23:50 to 00:10 is Daily,
                // not Hourly.
                if (lastDateDayRes != pendingDateDayRes)
                {
                    return BackupType.Daily;
                }

                DateTime lastDateHourRes = new DateTime(lastDate.Year, lastDate.Month, lastDate.Day, lastDate.Hour, 0, 0);
                DateTime pendingDateHourRes = new DateTime(pendingDate.Year, pendingDate.Month, pendingDate.Day, pendingDate.Hour, 0, 0);
                if (lastDateHourRes != pendingDateHourRes)
                {
                    return BackupType.Hourly;
                }
            }
            
            return type;
        }

        public STShardsMessages.StartBackupMessage.RequestedBackupType ConvertToRequestType(BackupType _backupType)
        {
            switch(_backupType)
            {
                case BackupType.Hourly:
                    return STShardsMessages.StartBackupMessage.RequestedBackupType.Hourly;
                case BackupType.Daily:
                    return STShardsMessages.StartBackupMessage.RequestedBackupType.Daily;
                case BackupType.Incremental:
                default:
                    return STShardsMessages.StartBackupMessage.RequestedBackupType.Incremental;
            }
        }

        /// <summary>
        /// Loads the list of all Characters for a given account,
        /// including characters created and excluding characters
        /// deleted since the last backup.
        /// </summary>
        /// <param name="_userId">account id</param>
        public List<CharacterHeader> RetrieveCharacterList(string _userId)
        {
            // Database rows are adjusted by the pending caches, since creates and deletes reach
            // the database only at backup time.
            List<CharacterHeader> characterList = charDBStorage.RetrieveCharacterList(_userId);

            // Iterate backwards, so we can just delete any matching entries without adjusting the offset
            for (int i = characterList.Count - 1; i >= 0; --i)
            {
                if (charDeletedEntryCache.ContainsKey(characterList[i].CharacterId))
                {
                    characterList.RemoveAt(i);
                }
            }

            // Lock down the createCache, to grab all characters from this account, created since the last backup
            charCreateEntryCache.EnterReadLock();
            foreach (var createChar in charCreateEntryCache)
            {
                if (createChar.Value.UserId == _userId)
                {
                    CharCreateEntry entry = createChar.Value;
                    CharacterHeader header = new CharacterHeader();
                    header.CharacterId = entry.CharacterId;
                    header.PlayerObjectId = entry.PlayerObjectId;
                    header.CharacterName = entry.CharacterName;
                    header.IsImmortal = entry.IsImmortal;
                    // New characters have no region yet; the cache overlay below may fill it in.
                    header.RegionAddress = "";
                    header.CharacterHeaderData = null;

                    characterList.Add(header);
                }
            }
            charCreateEntryCache.ExitReadLock();

            // Superimpose any data that's in cache onto the characterList
            foreach (CharacterHeader header in characterList)
            {
                CharDataEntry dynamicData;
                if (charDataCache.TryGet(header.CharacterId, out dynamicData))
                {
                    header.RegionAddress = dynamicData.RegionAddress;

                    if(dynamicData.CharacterHeaderData != null)
                    {
                        header.CharacterHeaderData = dynamicData.CharacterHeaderData;
                    }
                }
            }

            return characterList;
        }

        public ulong CreateCharacter(string _userId, string _characterName, bool _isImmortal)
        {
            // Ids come from an in-memory counter seeded from the database maximum; the character
            // row is written only at the next backup.
            ulong charId = nextCharacterId;
            CharCreateEntry createEntry = new CharCreateEntry(_userId, charId, _characterName, _isImmortal);
            if (!charCreateEntryCache.ContainsKey(charId))
            {
                charCreateEntryCache.AddIfNotExist(charId, createEntry);
            }
            else
            {
                throw new CoreUtil.ShardsException("Character create cache already contains a characterId of:" + charId);
            }
            nextCharacterId++;
            return charId;
        }

        public ulong GetNextCharacterId()
        {
            return nextCharacterId;
        }

        public void IncrementNextCharacterId()
        {
            nextCharacterId++;
        }

        public bool DeleteCharacter(string _userId, ulong _characterId)
        {
            // A character created since the last backup is dropped from the caches and never
            // reaches the database or the delete cache.
            if (charCreateEntryCache.ContainsKey(_characterId))
            {
                CharCreateEntry createEntry = null;
                charCreateEntryCache.TryGet(_characterId, out createEntry);
                if (createEntry != null && createEntry.UserId == _userId)
                {
                    charCreateEntryCache.RemoveIfExist(_characterId);
                    charDataCache.RemoveIfExist(_characterId);
                    return true;
                }
                else
                {
                    return false;
                }
            }

            string userId = "";
            if (charDBStorage.HasCharacterIdEntry(_characterId, out userId))
            {
                if (userId != _userId)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            // A second delete of the same pending id returns false.
            if (!charDeletedEntryCache.ContainsKey(_characterId))
            {
                charDeletedEntryCache.AddIfNotExist(_characterId, _userId);
                charDataCache.RemoveIfExist(_characterId);
                return true;
            }

            return false;
    
        }

        public void UpdateCharacterName(ulong _characterId, string _name)
        {
            byte[] characterData = null;
            CharDataEntry dynamic;
            if (charDataCache.TryGet(_characterId, out dynamic))
            {
                dynamic.UpdateName(_name);
            }
            else if (charCreateEntryCache.ContainsKey(_characterId))
            {
                CharCreateEntry cacheEntry = null;
                if (charCreateEntryCache.TryGet(_characterId, out cacheEntry))
                {
                    cacheEntry.CharacterName = _name;
                    charCreateEntryCache.Set(_characterId, cacheEntry);
                }
            }
            else
            {
                // Fetch from CharDB
                ulong newPlayerObjectId = 0;
                charDBStorage.RetrieveCharacterData(_characterId, out characterData, out newPlayerObjectId);

                // The stored row takes the new name. A player object id of 0 means the character
                // is not mapped in, so nothing is cached.
                charDBStorage.UpdateCharacterHeaderName(_characterId, _name);
                if (newPlayerObjectId != 0)
                {
                    charDataCache.AddIfNotExist(_characterId, new CharDataEntry(_characterId, newPlayerObjectId, _name, null, characterData, null));
                }
            }
        }

        public ulong RetrievePlayerObjectId(ulong _characterId)
        {
            // First check the cache for the data
            ulong playerObjectId;
            CharDataEntry dynamicData;
            if (charDataCache.TryGet(_characterId, out dynamicData))
            {
                playerObjectId = dynamicData.PlayerObjectId;
            }
            // Otherwise, pull from char db
            else
            {
                charDBStorage.RetrievePlayerObjectId(_characterId, out playerObjectId);
            }
            return playerObjectId;
        }

        public byte[] RetrieveCharacter(ulong _characterId, out bool _pendingRemap)
        {
            // First check the cache for the data
            byte[] characterData = null;
            _pendingRemap = false;
            CharDataEntry dynamic;
            if (charDataCache.TryGet(_characterId, out dynamic))
            {
                characterData = dynamic.CharacterData;
                dynamic.LastAccessed = DateTime.UtcNow;
            }
            // Otherwise, pull from char db
            else
            {
                ulong newPlayerObjectId = 0;
                charDBStorage.RetrieveCharacterData(_characterId, out characterData, out newPlayerObjectId);

                // A player object id of 0 from storage means the region remap has not finished;
                // the data is returned but not cached.
                if (newPlayerObjectId == 0)
                {
                    _pendingRemap = true;
                }

                if (!_pendingRemap)
                {
                    charDataCache.AddIfNotExist(_characterId, new CharDataEntry(_characterId, newPlayerObjectId, "", null, characterData, null));
                }
            }

            return characterData;
        }

        /// <summary>
        /// Updates the serialized character, its header data and the server the character
        /// was last being simulated on in the character cache. If the character isn&apos;t
        /// found or belongs to another user, the update is dropped.
        /// </summary>
        /// <param name="_userId">account id</param>
        /// <param name="_characterId">character id</param>
        /// <param name="_regionAddress">server that last simulated the character</param>
        /// <param name="_characterData">serialized PC data</param>
        /// <param name="_worldSyncSave">indicates if this update is coming from a world sync-up.
        /// World sync ups are usually triggered by region servers that have been told to
        /// remap from one process to another, or by the same process when another process
        /// crashes.</param>
        public void UpdateCharacter(string _userId, ulong _characterId, string _regionAddress, ulong _playerObjectId, 
            byte[] _characterData, byte[] _characterHeaderData, bool _worldSyncSave)
        {
            // Can't update a character that hasn't finished mapping in yet
            if (_playerObjectId == 0)
            {
                using (new CoreUtil.DebugLogScope("CharacterTransferLog"))
                {
					CoreUtil.ShardEngineDebug.DebugLog(TraceEventType.Critical, string.Format("[CharDB::Transfer] ERROR: Region Remap appears to have failed! characterId: {0} regionAddress: {1}", _characterId, _regionAddress));
                }
                return;
            }

            CharDataEntry cacheEntry;
            string checkUserId = "";
            if (charCreateEntryCache.ContainsKey(_characterId))
            {
                // Update the create cache entry instead, which will effectively be the same as updating the character later
                CharCreateEntry createCharEntry = null;
                if (charCreateEntryCache.TryGet(_characterId, out createCharEntry))
                {
                    checkUserId = createCharEntry.UserId;
                }
            }
            // Look to see if the characterId exists, only if we haven't created the character yet
            else if(!charDBStorage.HasCharacterIdEntry(_characterId, out checkUserId))
            {
				CoreUtil.ShardEngineDebug.DebugLog(TraceEventType.Error, "[BackupManager::UpdateCharacter] Update failed. CharacterId not found in database!: " + _characterId);
                return;
            }

            // Make sure we're not corrupting character data due to mismatched ids!
            if (_userId != checkUserId)
            {
				CoreUtil.ShardEngineDebug.DebugLog(TraceEventType.Error, "[BackupManager::UpdateCharacter] Update failed. User Id does not match! CharId: " + _characterId + ", Expected: " + _userId + ", Got: " + checkUserId);
                return;
            }

            // Works just fine for both cases of the backup/world sync handling
            if (charDataCache.TryGet(_characterId, out cacheEntry))
            {
                bool localData = false;
                // If _worldSyncSave is false, we're updating the cache from a normal data sync message
                // so we should track that this is pertinent data
                {
					CoreUtil.ShardEngineDebug.DebugLog(TraceEventType.Information, "[BackupManager::UpdateCharacter] Updating cache. User Id: " + _userId);
                    // With no backup started yet, every cached entry counts as local data.
                    if (pendingBackupUnixTimeStamp <= 0)
                    {
                        localData = true;
                    }
                    else if (cacheEntry.LastModifiedTimeIsPostSavePoint(pendingBackupUnixTimeStamp))
                    {
                        localData = true;
                    }
                }

                // Handle the case, where we're currently backing up data, but haven't begun a world sync up run.
                if (backupState == BackupState.ACTIVE_WAITING_FOR_GAMPLAY)
                {
                    // Copy the entry, for cache backup
                    CharDataEntry temp = new CharDataEntry(cacheEntry);
                    if(CharDBModule.ServerInstance.ShutdownState.ShouldShutdown)
                    {
                        // Updating with a cache update
                        if (!localData)
                        {
                            temp.Update(_regionAddress,
                                _playerObjectId,
                                _characterData, 
                                _characterHeaderData,
                                CoreUtil.ShardEngineMath.DateTimeHelpers.FromUnixTime(pendingBackupUnixTimeStamp));
                        }
                    }
                    else if(_worldSyncSave)
                    {
                        temp.Update(_regionAddress,
                            _playerObjectId,
                            _characterData, 
                            _characterHeaderData,
                            CoreUtil.ShardEngineMath.DateTimeHelpers.FromUnixTime(pendingBackupUnixTimeStamp));
                    }
                    
                    AddToBackupCharacterCacheEntries(temp);
                }

                // Handle the update for the given world sync or data update
                // World sync means update everything always
                // Data update means use the  local data only flag
                if (!_worldSyncSave || !localData & _worldSyncSave)
                {
                    DateTime updateTime;
                    if (_worldSyncSave)
                    {
                        updateTime = CoreUtil.ShardEngineMath.DateTimeHelpers.FromUnixTime(pendingBackupUnixTimeStamp);
                    }
                    else
                    {
                        updateTime = DateTime.UtcNow;
                    }

                    // Anything that makes it this far is valid for writing to the character cache
                    cacheEntry.Update(_regionAddress, _playerObjectId, _characterData, _characterHeaderData, updateTime);

                    // For world sync saves, to force a save of all data, it will actively set the dirty flag to
                    // false after it's copied from here to dirty entries so that it's not saved out twice
                    if (_worldSyncSave)
                    {
                        // The copy above already carries this data into the backup, so clearing
                        // the flag stops GetAndClearDirty from saving it again.
                        cacheEntry.IsDirty = false;
                    }
                }
            }
            else
            {
				CoreUtil.ShardEngineDebug.DebugLog(TraceEventType.Information, "[BackupManager::UpdateCharacter] Adding to char cache. User Id: " + _userId);
                // It's okay to just have this always hit the backup cache, since we're setting the isDirty flag below which will always add those
                // characters to the backup cache list.
                charDataCache.AddIfNotExist(_characterId, new CharDataEntry(_characterId, _playerObjectId, "", 
                    _regionAddress, _characterData, _characterHeaderData){ IsDirty = true });

                // Handle the case, where we're currently backing up data, but haven't begun a world sync up run.
                if (backupState == BackupState.ACTIVE_WAITING_FOR_GAMPLAY)
                {
                    // Copy the entry, for cache backup
                    CharDataEntry addedEntry;
                    if (charDataCache.TryGet(_characterId, out addedEntry))
                    {
                        CharDataEntry temp = new CharDataEntry(addedEntry);

                        AddToBackupCharacterCacheEntries(temp);
                    }
                }
            }
        }

        public void OnGameplayBackupComplete(string _sessionId, string _backupTag)
        {
            // Replies for an older or different backup are ignored, so late replies can't release
            // the current wait.
            if (_backupTag != pendingBackupTag)
            {
				CoreUtil.ShardEngineDebug.DebugLog(TraceEventType.Error, "[BackupManager::OnGameplayBackupComplete] Gameplay backup tag mismatch. Expected: " + pendingBackupTag + ", Got: " + _backupTag);
                return;
            }

            if (pendingGameplayBackups.ContainsKey(_sessionId))
            {
                string region = pendingGameplayBackups[_sessionId];
				// The count is logged before removal, so it includes this region.
				CoreUtil.ShardEngineDebug.DebugLog(TraceEventType.Information, "[BackupManager::OnGameplayBackupComplete] Region: " + region + ". Waiting on " + pendingGameplayBackups.Count + " more regions");
                pendingGameplayBackups.Remove(_sessionId);
            }
            else
            {
				CoreUtil.ShardEngineDebug.DebugLog(TraceEventType.Error, "[BackupManager::OnGameplayBackupComplete] Unexpected region: " + _sessionId);
            }
        }

        /********************** Private Methods ************/
        /// <summary>
        /// For writing out data asynchronously
        /// Executes on it&apos;s own thread context.
        /// </summary>
        private class CharacterBackupProcessor
        {
            public void ThreadProc()
            {
                foreach (CharDataEntry entry in DirtyEntries)
                {
                    CharDBStorage.UpdateCharacterData(entry.CharacterId, entry.CharacterName, entry.RegionAddress, entry.PlayerObjectId, entry.CharacterData, entry.CharacterHeaderData);
                }

                // Set only after every write, which signals the Update loop to end the
                // transaction.
                IsComplete.Set(true);
            }
            public CoreUtil.ThreadSafeBool IsComplete = new CoreUtil.ThreadSafeBool();
            public List<CharDataEntry> DirtyEntries;
            public ICharDBStorage CharDBStorage;
        }
	
        /********************** Classes ***********************************/

        public class CharDataEntry
        {
            public ulong CharacterId;
            public ulong PlayerObjectId;
            public string RegionAddress; // Information from this doesn't need to go to the database, but is useful in answering char list requests
            public byte[] CharacterData; // Might want to have a persisted and cache version of this, so world sync doesn't have to push ALL characters to charDB
            public byte[] CharacterHeaderData;
            public bool IsDirty;
            public string CharacterName; // Needed to clear out name from Char Create requests, prob want a cleaner way to do this
            public DateTime LastAccessed;

            public CharDataEntry(ulong _characterId, ulong _playerObjectId, string _characterName, string _regionAddress, byte[] _characterData, byte[] _characterHeaderData)
            {
                CharacterId = _characterId;
                PlayerObjectId = _playerObjectId;
                RegionAddress = _regionAddress;
                CharacterData = _characterData;
                CharacterHeaderData = _characterHeaderData;
                CharacterName = _characterName;
                LastAccessed = DateTime.UtcNow;
                IsDirty = false;
            }

            /// <summary>
            /// Copies all data
            /// </summary>
            /// <param name="_other"></param>
            public CharDataEntry(CharDataEntry _other)
            {
                CharacterId = _other.CharacterId;
                PlayerObjectId = _other.PlayerObjectId;
                CharacterName = _other.CharacterName;
                RegionAddress = _other.RegionAddress;
                IsDirty = _other.IsDirty;
                LastAccessed = _other.LastAccessed;
                if (_other.CharacterData != null)
                {
                    // Byte arrays are copied deeply, so later changes to the cached entry do not
                    // reach the backup copy.
                    CharacterData = new byte[_other.CharacterData.Length];
                    _other.CharacterData.CopyTo(CharacterData, 0);
                }
                if (_other.CharacterHeaderData != null)
                {
                    CharacterHeaderData = new byte[_other.CharacterHeaderData.Length];
                    _other.CharacterHeaderData.CopyTo(CharacterHeaderData, 0);
                }
            }

            public void Update(string _regionAddres, ulong _playerObjectId, byte[] _characterData, byte[] _characterHeaderData, DateTime updateTime)
            {
                RegionAddress = _regionAddres;
                PlayerObjectId = _playerObjectId;
                CharacterData = _characterData;
                CharacterHeaderData = _characterHeaderData;
                LastAccessed = updateTime;

                // Any update marks the entry for the next backup.
                IsDirty = true;
            }

            /// <summary>
            /// Determines if the cache&apos;s last modified time is after a synchronization point. 
            /// Used to determine when a thread has caught up to where it&apos;s supposed to be synced up to. 
            /// The <seealso cref="LastAccessed"/> value is set to <see cref="DateTime.UtcNow"/> on every
            /// update to ChracterData or name (<seealso cref="Update"/>)
            /// </summary>
            /// <param name="savetime">synchronization point</param>
            /// <returns>if the LastAccessed time is after the save time passed in.</returns>
            public bool LastModifiedTimeIsPostSavePoint(long savetime)
            {
                DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // Seconds since the Unix epoch, truncated to match the tag; a change in the same
                // second as the save point counts as before it.
                long accessTime = Convert.ToInt64((LastAccessed.ToUniversalTime() - origin).TotalSeconds);
                if (accessTime > savetime)
                {
                    return true;
                }
                return false;
            }

            public void UpdateName(string _name)
            {
                CharacterName = _name;
                LastAccessed = DateTime.UtcNow;
                IsDirty = true;
            }
        }
        
        private class ThreadSafeCharDataCache : CoreUtil.ThreadSafeDictionary<ulong, CharDataEntry>
        {
            public List<CharDataEntry> GetAndClearDirty()
            {
                List<CharDataEntry> dirtyEntries = new List<CharDataEntry>();

                // The write lock is needed because IsDirty is cleared while iterating.
                rwl.EnterWriteLock();
                foreach (KeyValuePair<ulong, CharDataEntry> charEntry in internalDictionary)
                {
                    if (charEntry.Value.IsDirty)
                    {
                        charEntry.Value.IsDirty = false;
                        dirtyEntries.Add(new CharDataEntry(charEntry.Value));
                    }
                }
                rwl.ExitWriteLock();

                return dirtyEntries;
            }
        }

        private BackupState backupState = BackupState.WAITING;
        private bool backupRequested = false;
        private Dictionary<string, string> pendingGameplayBackups = new Dictionary<string, string>(); // SessionId -> Region ServerKey
        private string pendingBackupTag = "";
        private long pendingBackupUnixTimeStamp = 0;
        private BackupType pendingBackupType = BackupType.Incremental;
        private Stopwatch backupCycleCounter = new Stopwatch();
        public static readonly TimeSpan c_waitForGameplayTimeout= TimeSpan.FromSeconds( 600.0 );

        private CharacterBackupProcessor backupProcessor = null;
        private List<KeyValuePair<ulong, string>> deleteCharList = null;
        private List<CharCreateEntry> createCharList = null;
        private Stopwatch charDBBackupTimer = new Stopwatch();

        /// <summary>
        /// The storage is created when the instance is built and shared with the commit thread.
        /// </summary>
        private ICharDBStorage charDBStorage = new CharDBSQLLiteStorage(null);
        
        private ulong nextCharacterId = 1;
        
        // It's imperative that this dictionary is thread safe. Otherwise iteration across characters will break given threaded character updates behind the scenes.
        private ThreadSafeCharDataCache charDataCache = new ThreadSafeCharDataCache();
        private CoreUtil.ThreadSafeDictionary<ulong, CharCreateEntry> charCreateEntryCache = new CoreUtil.ThreadSafeDictionary<ulong, CharCreateEntry>();
        private CoreUtil.ThreadSafeDictionary<ulong, string> charDeletedEntryCache = new CoreUtil.ThreadSafeDictionary<ulong, string>();

        private List<STShardsMessages.GlobalVarRecord> globalVarRecordsToUpdate = new List<STShardsMessages.GlobalVarRecord>();
        private List<CharDataEntry> dirtyEntries = new List<CharDataEntry>();
        /// <summary>
        /// Starts at 1; the constructor overwrites it from the stored global record.
        /// </summary>
        private ulong objectIdCounter = 1; // Handles the counter for ObjectId maintenance (globals). This is to remove the use of a lock in the actual ObjectId generation method.
        private ulong currentObjectIdCount = 1; // This the local copy that gets copied in from the thread safe counter above and written out during a backup.
    }
}
