/*
 * Holds the character database's configuration, built from the cluster config, along with the
 * backup kinds and the storage contract that a backend such as the SQLite store implements.
 * CreateFromConfig reads the settings and fills defaults for absent values. Callers use the
 * interface for a global counter and named variables, for character rows keyed by character id and
 * owned by a user id, for item storage blobs keyed by a string, and for backups and transactions.
 */
using System;
using System.Collections.Generic;
using CoreUtil;
using CoreUtil.XML.ClusterConfig;

namespace CharDB
{
    public class CharDBSettings
    {
        // Default Settings
        internal readonly static int c_defaultBackupFrequency = 5;

        public int ListenPort;
        public string LogPath;
        public int BackupFrequencyMins;
        public string ClusterId;

        public bool CharacterTransferEnabled;
        public string CharacterTransferPostgresConnectionString;
        public bool CharacterTransferSSL;

        internal readonly static int c_BaseCharDBPort = 3050;
        internal readonly static string c_defaultLogPath = "./logs";

        /// <summary>
        /// Every config value is a nullable string: a null falls back to a default, while a present
        /// value that does not parse as bool or int makes Parse throw. Only the first
        /// CharacterTransfer entry is read, and a missing Enabled or SSL counts as false.
        /// </summary>
        public static CharDBSettings CreateFromConfig(ClusterConfig _config)
        {
            bool editMode = _config.EditMode != null ? Boolean.Parse(_config.EditMode) : false;
            int backupFrequency = ( _config.BackupFrequency != null ) ? Int32.Parse(_config.BackupFrequency) : c_defaultBackupFrequency;

            // Edit mode forces BackupFrequencyMins to 0 whatever frequency is configured. The port
            // is the base plus the server index, so index 2 listens on 3052 and a missing index on
            // 3050.
            return new CharDBSettings
            {
                BackupFrequencyMins = editMode ? 0 : backupFrequency,
                ListenPort = c_BaseCharDBPort + ((_config.ServerIndex != null) ? Int32.Parse(_config.ServerIndex) : 0 ),
                LogPath = ( _config.LogPath != null ) ? _config.LogPath : c_defaultLogPath,
                ClusterId = _config.ClusterId,
                CharacterTransferEnabled = (_config.CharacterTransfer != null && _config.CharacterTransfer.Length != 0 && _config.CharacterTransfer[0].Enabled != null && Boolean.Parse(_config.CharacterTransfer[0].Enabled)),
                CharacterTransferPostgresConnectionString = (_config.CharacterTransfer != null && _config.CharacterTransfer.Length != 0 ) ? _config.CharacterTransfer[0].PostgresConnectionString : null,
                CharacterTransferSSL = (_config.CharacterTransfer != null && _config.CharacterTransfer.Length != 0 && _config.CharacterTransfer[0].SSL != null && Boolean.Parse(_config.CharacterTransfer[0].SSL)),
            };
        }
    }

    /// <summary>
    /// Incremental is the base kind; in the SQLite store an Hourly or Daily backup writes its extra
    /// copy in addition to the incremental one.
    /// </summary>
    public enum BackupType
    {
        Incremental,
        Hourly,
        Daily,
    }

    public interface ICharDBStorage
    {
        void Shutdown();
        void WriteGlobalRecord( ulong _objectIdCounter );
        void GetGlobalRecord( out ulong _objectIdCounter );
        void WriteGlobalVarRecord( string _recordName, byte[] _recordData );
        void DeleteGlobalVarRecord( string _recordName );
        void GetGlobalVarRecord( string _recordName, out byte[] _recordData );
        Dictionary<string, byte[]> GetAllGlobalVarRecords();
        ulong GetMaxCharacterId();
        string GetLastBackupTag();
        List<CharacterHeader> RetrieveCharacterList( string UserId );
        List<KeyValuePair<string,CharacterHeader>> RetrieveAllCharacters();
        void CreateCharacterRecord( string _UserId, CharacterHeader _newRecord );
        void CreateCharacterRecordFromCache( string _UserId, CharCreateEntry _newRecord);
        void CreateCharacterFromCharacterRecord( CharacterRecord _newRecord );
        bool DeleteCharacterRecord( string _UserId, ulong _characterId);
        void UpdateCharacterHeaderName( ulong _characterId, string _name );
        bool UpdateCharacterData( ulong _characterId, string _characterName, string _currentRegionAddress, ulong _playerObjectId, byte[] _characterData, byte[] _characterHeaderData);
        bool HasCharacterData( ulong _character, out string _userId );
        bool HasCharacterIdEntry( ulong _characterId, out string _userId );
        bool RetrieveCharacterData( ulong _characterId, out byte[] _characterData, out ulong _playerObjectId);
        CharacterRecord RetrieveCharacterRecord(ulong _characterId);
        bool RetrievePlayerObjectId( ulong _characterId, out ulong _playerObjectId);
        void WriteItemStorageRecord( string _storageKey, ulong _objectId, byte[] _objectHeader, byte[] _objectData );
        void DeleteItemStorageRecord( string _storageKey );
        /// <summary>
        /// Returns the stored object id, with 0 meaning no record; in the SQLite store a full, not
        /// header-only, read also deletes the record.
        /// </summary>
        ulong RetrieveItemStorageRecord(string _storageKey, bool _headerOnly, out byte[] _objectHeader, out byte[] _objectData);
        Dictionary<string, ItemStorageResult> GetAllItemStorageRecords();
        void BackupStorageSystem(string _backupTag, BackupType _backupType);
        void BeginTransaction();
        void EndTransaction();
    }
}
