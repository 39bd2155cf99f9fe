/*
 * Stores character database state in one SQLite file through the sqlite-net mapping, with one
 * table per nested record class. The constructor picks the working file, restoring it from the
 * backup directory when no name is given, then creates the tables, turns off journaling and purges
 * character rows that never received data. Each interface method reads or writes through the one
 * shared connection, casting ulong ids to long for storage and back on read. BackupStorageSystem
 * copies the working file into the backup directory and records the tag that GetLastBackupTag
 * returns; Shutdown disposes the connection, so it must come last.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SQLite;
using System.IO;
using CoreUtil;

namespace CharDB.SQLite
{
    public class CharDBSQLLiteStorage : ICharDBStorage
    {
        /// <summary>
        /// Row type for character records, keyed by CharacterId; a partial select leaves unselected
        /// properties at their defaults, and several queries below read only the columns they need.
        /// </summary>
        public class SQLiteCharacterRecord
        {
            [PrimaryKey]
            public long CharacterId { get; set; }
            public string UserId { get; set; }
            public string CharacterName { get; set; }
            public string RegionAddress { get; set; }
            public bool IsImmortal { get; set; }
            public long PlayerObjectId { get; set; }
            public byte[] CharacterData { get; set; }
            public byte[] CharacterHeaderData { get; set; }

            public SQLiteCharacterRecord() { }
        }

        /// <summary>
        /// Row type for item storage, keyed by StorageKey, so writing the same key replaces the
        /// earlier object.
        /// </summary>
        public class SQLiteItemStorageRecord
        {
            [PrimaryKey]
            public string StorageKey { get; set; }
            public long ObjectId { get; set; }
            public byte[] ObjectHeader { get; set; }
            public byte[] ObjectData { get; set; }

            public SQLiteItemStorageRecord() { }
        }

        /// <summary>
        /// Row type for named global variables; RecordName is the key, so a write to an existing
        /// name replaces its data.
        /// </summary>
        public class SQLiteGlobalVarRecord
        {
            [PrimaryKey]
            public string RecordName { get; set; }
            public byte[] VarData { get; set; }

            public SQLiteGlobalVarRecord() { }
        }

        /// <summary>
        /// Row type for the single global data row. RecordId always reads 1 and rejects any other
        /// value, so InsertOrReplace always targets the same row and the table holds at most one
        /// record.
        /// </summary>
        public class SQLiteGlobalDataRecord
        {
            [PrimaryKey]
            public long RecordId
            {
                get { return 1; }
                set { if (value != 1)
                        throw new Exception("There can be only one Global Data Record");
                }
            }

            public long ObjectIdCounter { get; set; }

            public SQLiteGlobalDataRecord() { }
        }

        /// <summary>
        /// The single connection used by every method; it is opened in the constructor and disposed
        /// by Shutdown.
        /// </summary>
        SQLiteConnection db;

        string charDBSaveFileName;
        string charDBFileName;
        /// <summary>
        /// Tag parsed from the restored save file name and replaced after each backup; it stays
        /// null when a file name is passed to the constructor.
        /// </summary>
        string lastBackupTag;

        #region Constructor

        /// <summary>
        /// With a file name, that file is opened as is and nothing is restored. Without one, the
        /// working file CharDB.db is replaced: the backup directory is created if absent, and when
        /// the helper finds a save it is copied over CharDB.db, otherwise CharDB.db is deleted so
        /// the database starts empty.
        /// </summary>
        public CharDBSQLLiteStorage(string _fileName = null)
        {
            if ( _fileName != null )
            {
                charDBFileName = _fileName;
            }
            else
            {
                charDBFileName = "CharDB.db";

                if ( !Directory.Exists(SQLiteStorageHelpers.c_BACKUP_PATH) )
                {
                    Directory.CreateDirectory(SQLiteStorageHelpers.c_BACKUP_PATH);
                }

                string charDBSaveFileName = SQLiteStorageHelpers.GetLatestSave( charDBFileName, UInt64.MaxValue, "chardb" );
                if ( charDBSaveFileName == null )
                {
                    File.Delete( charDBFileName );
                }
                else
                {
                    File.Copy( Path.Combine(SQLiteStorageHelpers.c_BACKUP_PATH, charDBSaveFileName), charDBFileName, true );
                }

                // Runs even when no save was found, so ParseBackupTag receives null in that case.
                lastBackupTag = SQLiteStorageHelpers.ParseBackupTag( charDBSaveFileName );
            }

            db = new SQLiteConnection( charDBFileName, false );

            // CreateTable creates each table if absent and keeps existing rows, so a restored file
            // keeps its data.
            db.CreateTable<SQLiteCharacterRecord>();
            db.CreateTable<SQLiteGlobalDataRecord>();
            db.CreateTable<SQLiteGlobalVarRecord>();
            db.CreateTable<SQLiteItemStorageRecord>();

            // Turns off SQLite's rollback journal for the main database, so writes go straight to
            // the file without a journal.
            db.ExecuteScalar<string>( "pragma main.journal_mode=OFF" );
            // Rows created by CreateCharacterRecord or CreateCharacterRecordFromCache have null
            // CharacterData until UpdateCharacterData writes it, so any such row left from a
            // previous run is dropped on every open.
            db.Execute( "delete from SQLiteCharacterRecord where CharacterData is NULL" );
        }

        /// <summary>
        /// Returns the same connection this class uses, so statements run through it share the
        /// class's open transaction, if any.
        /// </summary>
        public SQLiteConnection GetSQLiteConnectionObject()
        {
            return db;
        }

        #endregion

        #region ICharDBStorage Implementation

        void ICharDBStorage.Shutdown()
        {
            db.Dispose();
        }

        string ICharDBStorage.GetLastBackupTag()
        {
            return lastBackupTag;
        }

        void ICharDBStorage.WriteGlobalRecord( ulong _objectIdCounter )
        {
            SQLiteGlobalDataRecord globalRecord = new SQLiteGlobalDataRecord();

            // In an unchecked context the cast keeps the bit pattern, so counters above
            // long.MaxValue are stored negative and read back unchanged by GetGlobalRecord.
            globalRecord.ObjectIdCounter = (long)_objectIdCounter;

            db.InsertOrReplace( globalRecord );
        }

        /// <summary>
        /// Reports 0 when the global row has never been written, as on a freshly emptied database.
        /// </summary>
        void ICharDBStorage.GetGlobalRecord( out ulong _objectIdCounter )
        {
            TableQuery<SQLiteGlobalDataRecord> query = db.Table<SQLiteGlobalDataRecord>();

            if ( query.Any() )
            {
                SQLiteGlobalDataRecord record = query.First();

                _objectIdCounter = (ulong)record.ObjectIdCounter;
            }
            else
            {
                _objectIdCounter = 0;
            }
        }

        void ICharDBStorage.WriteGlobalVarRecord( string _recordName, byte[] _recordData )
        {
            SQLiteGlobalVarRecord newVarRecord = new SQLiteGlobalVarRecord();

            newVarRecord.RecordName = _recordName;
            newVarRecord.VarData = _recordData;

            db.InsertOrReplace( newVarRecord );
        }

        /// <summary>
        /// Deletes by primary key, so only RecordName needs to be set; a name that is not stored
        /// deletes nothing.
        /// </summary>
        void ICharDBStorage.DeleteGlobalVarRecord( string _recordName )
        {
            SQLiteGlobalVarRecord oldVarRecord = new SQLiteGlobalVarRecord();

            oldVarRecord.RecordName = _recordName;

            db.Delete( oldVarRecord );
        }

        /// <summary>
        /// Yields null both for a missing name and for a stored null value, and callers cannot tell
        /// the two apart.
        /// </summary>
        void ICharDBStorage.GetGlobalVarRecord( string _recordName, out byte[] _recordData )
        {
            List<SQLiteGlobalVarRecord> varRecordList = db.Query<SQLiteGlobalVarRecord>( "select VarData from SQLiteGlobalVarRecord where RecordName = ?", _recordName );

            if ( varRecordList.Any( ) )
            {
                _recordData = varRecordList.First().VarData;
            }
            else
            {
                _recordData = null;
            }
        }

        Dictionary<string, byte[]> ICharDBStorage.GetAllGlobalVarRecords()
        {
            List<SQLiteGlobalVarRecord> varRecordList = db.Query<SQLiteGlobalVarRecord>("select RecordName, VarData from SQLiteGlobalVarRecord");

            // Returns an empty dictionary, not null, when no variables are stored.
            return varRecordList.ToDictionary( item => item.RecordName, item => item.VarData );
        }

        ulong ICharDBStorage.GetMaxCharacterId()
        {
            long characterId = 0;
            // An aggregate without GROUP BY returns one row even on an empty table, where its
            // value is NULL.
            List<SQLiteCharacterRecord> query = db.Query<SQLiteCharacterRecord>("select max(CharacterId) as CharacterId from SQLiteCharacterRecord");

            if ( query.Any() )
            {
                characterId = query.First().CharacterId;
            }

            return (ulong)characterId;
        }

        List<CharacterHeader> ICharDBStorage.RetrieveCharacterList( string UserId )
        {
            // Selects every column except UserId and CharacterData, so the character blobs are not
            // loaded; an unknown user gives an empty list.
            var results = db.Query<SQLiteCharacterRecord>( "select CharacterId, PlayerObjectId, CharacterName, IsImmortal, RegionAddress, CharacterHeaderData from SQLiteCharacterRecord where UserId = ?", UserId )
                   .Select( record => 
                    new CharacterHeader 
                    { 
                        CharacterId = (ulong) record.CharacterId, 
                        PlayerObjectId = (ulong) record.PlayerObjectId, 
                        CharacterName = record.CharacterName,
                        IsImmortal = record.IsImmortal,
                        RegionAddress = record.RegionAddress,
                        CharacterHeaderData = record.CharacterHeaderData
                    } );

            return results.ToList();
        }

        List<KeyValuePair<string, CharacterHeader>> ICharDBStorage.RetrieveAllCharacters()
        {
            // Same projection as RetrieveCharacterList but across all users, pairing each header
            // with its owning UserId; a user with several characters appears once per character.
            return (db.Query<SQLiteCharacterRecord>("select UserId, CharacterId, PlayerObjectId, CharacterName, IsImmortal, RegionAddress, CharacterHeaderData from SQLiteCharacterRecord")
                   .Select(record => new KeyValuePair<string, CharacterHeader> (record.UserId,
                    new CharacterHeader
                    {
                        CharacterId = (ulong)record.CharacterId,
                        PlayerObjectId = (ulong)record.PlayerObjectId,
                        CharacterName = record.CharacterName,
                        IsImmortal = record.IsImmortal,
                        RegionAddress = record.RegionAddress,
                        CharacterHeaderData = record.CharacterHeaderData
                    } ))).ToList();
        }

        /// <summary>
        /// InsertOrReplace is keyed by CharacterId, so an existing character with the same id is
        /// overwritten, including its CharacterData, which is set to null here. CharacterHeaderData
        /// from the header is not written and stays null, and the row is purged at the next open
        /// unless UpdateCharacterData fills in data.
        /// </summary>
        void ICharDBStorage.CreateCharacterRecord( string _UserId, CharacterHeader _newRecord )
        {
            SQLiteCharacterRecord newRecord = new SQLiteCharacterRecord();

            newRecord.UserId = _UserId;
            newRecord.CharacterId = (long) _newRecord.CharacterId;
            newRecord.PlayerObjectId = (long) _newRecord.PlayerObjectId;
            newRecord.CharacterName = _newRecord.CharacterName;
            newRecord.IsImmortal = _newRecord.IsImmortal;
            newRecord.RegionAddress = _newRecord.RegionAddress;
            newRecord.CharacterData = null;

            db.InsertOrReplace( newRecord );
        }

        /// <summary>
        /// Same as CreateCharacterRecord but from a cache entry, with an empty RegionAddress
        /// instead of a copied one.
        /// </summary>
        void ICharDBStorage.CreateCharacterRecordFromCache( string _UserId, CharCreateEntry _newRecord )
        {
            SQLiteCharacterRecord newRecord = new SQLiteCharacterRecord();

            newRecord.UserId = _UserId;
            newRecord.CharacterId = (long)_newRecord.CharacterId;
            newRecord.PlayerObjectId = (long)_newRecord.PlayerObjectId;
            newRecord.CharacterName = _newRecord.CharacterName;
            newRecord.IsImmortal = _newRecord.IsImmortal;
            newRecord.RegionAddress = "";
            newRecord.CharacterData = null;

            db.InsertOrReplace( newRecord );
        }

        /// <summary>
        /// Unlike the other create paths, this one writes CharacterData and CharacterHeaderData, so
        /// a row with data survives the startup purge; RegionAddress is still set to empty whatever
        /// the source record holds.
        /// </summary>
        void ICharDBStorage.CreateCharacterFromCharacterRecord( CharacterRecord _newRecord )
        {
            SQLiteCharacterRecord newRecord = new SQLiteCharacterRecord();

            newRecord.UserId = _newRecord.UserId;
            newRecord.CharacterId = _newRecord.CharacterId;
            newRecord.PlayerObjectId = _newRecord.PlayerObjectId;
            newRecord.CharacterName = _newRecord.CharacterName;
            newRecord.IsImmortal = _newRecord.IsImmortal;
            newRecord.RegionAddress = "";
            newRecord.CharacterData = _newRecord.CharacterData;
            newRecord.CharacterHeaderData = _newRecord.CharacterHeaderData;

            db.InsertOrReplace( newRecord );
        }

        /// <summary>
        /// Both the user id and the character id must match, so a request to delete another user's
        /// character returns false and deletes nothing.
        /// </summary>
        bool ICharDBStorage.DeleteCharacterRecord( string _userId, ulong _characterId )
        {
            List<SQLiteCharacterRecord> sqlResults = db.Query<SQLiteCharacterRecord>("select CharacterData from SQLiteCharacterRecord where UserId = ? and CharacterId = ?", _userId, (long) _characterId );

            if (sqlResults.Any())
            {
                db.Execute("delete from SQLiteCharacterRecord where UserId=? and CharacterId=?", _userId, (long)_characterId);
                return true;
            }

            return false;
        }

        void ICharDBStorage.UpdateCharacterHeaderName( ulong _characterId, string _name )
        {
            db.Execute( "update SQLiteCharacterRecord set CharacterName=? where CharacterId=?", _name, (long)_characterId );
        }

        /// <summary>
        /// Tries four update shapes from widest to narrowest and runs the first whose inputs are
        /// present; each needs CharacterData and a nonzero player object id. The name is written
        /// only when non-empty, and the header only together with a region. Example: an empty name,
        /// a set region, a null header, set data and player id 5 take the third branch and update
        /// region, data and player id. Returns true only when a row with that CharacterId was
        /// changed.
        /// </summary>
        bool ICharDBStorage.UpdateCharacterData( ulong _characterId, string _characterName, string _currentRegionAddress, ulong _playerObjectId, byte[] _characterData, byte[] _characterHeaderData )
        {
            if ( ( _characterName != null && _characterName != "" ) && _currentRegionAddress != null && _characterHeaderData != null && _characterData != null && _playerObjectId != 0 )
            {
                return db.Execute( "update SQLiteCharacterRecord set CharacterName=?, RegionAddress=?, CharacterData=?, CharacterHeaderData=?, PlayerObjectId=? where CharacterId=?", _characterName, _currentRegionAddress, _characterData, _characterHeaderData, (long)_playerObjectId, (long)_characterId ) > 0;
            }
            else if ( (_currentRegionAddress != null && _characterHeaderData != null && _characterData != null && _playerObjectId != 0 ) )
            {
                return db.Execute( "update SQLiteCharacterRecord set RegionAddress=?, CharacterData=?, CharacterHeaderData=?, PlayerObjectId=? where CharacterId=?", _currentRegionAddress, _characterData, _characterHeaderData, (long)_playerObjectId, (long)_characterId ) > 0;
            }
            else if ( (_currentRegionAddress != null && _characterData != null && _playerObjectId != 0 ) )
            {
                return db.Execute( "update SQLiteCharacterRecord set RegionAddress=?, CharacterData=?, PlayerObjectId=? where CharacterId=?", _currentRegionAddress, _characterData, (long)_playerObjectId, (long)_characterId ) > 0;
            }
            else if ( (_characterData != null && _playerObjectId != 0) )
            {
                return db.Execute( "update SQLiteCharacterRecord set CharacterData=?, PlayerObjectId=? where CharacterId=?", _characterData, (long)_playerObjectId, (long)_characterId ) > 0;
            }

            // Reached when the data is null or the player object id is 0; nothing is written.
            return false;
        }

        /// <summary>
        /// Only counts rows whose CharacterData has been written; a header-only row returns false
        /// with an empty user id.
        /// </summary>
        bool ICharDBStorage.HasCharacterData( ulong _characterId, out string _userId )
        {
            SQLiteCharacterRecord firstRecord = db.Query<SQLiteCharacterRecord>( "select CharacterName,UserId from SQLiteCharacterRecord where CharacterId = ? and CharacterData is not NULL", (long)_characterId ).FirstOrDefault();

            if ( firstRecord != null )
            {
                _userId = firstRecord.UserId;
                return true;
            }

            _userId = "";
            return false;
        }

        /// <summary>
        /// Matches any row with the id, whether or not CharacterData is set, unlike
        /// HasCharacterData.
        /// </summary>
        bool ICharDBStorage.HasCharacterIdEntry( ulong _characterId, out string _userId )
        {
            SQLiteCharacterRecord firstRecord = db.Query<SQLiteCharacterRecord>("select UserId from SQLiteCharacterRecord where CharacterId = ?", (long)_characterId).FirstOrDefault();

            if (firstRecord != null)
            {
                _userId = firstRecord.UserId;
                return true;
            }

            _userId = "";
            return false;
        }

        /// <summary>
        /// Returns true whenever the row exists, even if its CharacterData is still null, so a true
        /// result can come with null data.
        /// </summary>
        bool ICharDBStorage.RetrieveCharacterData( ulong _characterId, out byte[] _characterData, out ulong _playerObjectId )
        {
            List<SQLiteCharacterRecord> sqlResults = db.Query<SQLiteCharacterRecord>("select CharacterData, PlayerObjectId from SQLiteCharacterRecord where CharacterId = ?", (long) _characterId );

            if (sqlResults.Any())
            {
                SQLiteCharacterRecord record = sqlResults.First();
                _characterData = record.CharacterData;
                _playerObjectId = (ulong) record.PlayerObjectId;
                return true;
            }
            else
            {
                _playerObjectId = 0;
                _characterData = null;
            }

            return false;
        }

        /// <summary>
        /// Copies every column into a CharacterRecord; returns null when no row has the id.
        /// </summary>
        CharacterRecord ICharDBStorage.RetrieveCharacterRecord( ulong _characterId )
        {
            List<SQLiteCharacterRecord> sqlResults = db.Query<SQLiteCharacterRecord>("select * from SQLiteCharacterRecord where CharacterId = ?", (long)_characterId);

            if (sqlResults.Any())
            {
                SQLiteCharacterRecord dbRecord = sqlResults.First();
                return new CharacterRecord { CharacterId = dbRecord.CharacterId, UserId = dbRecord.UserId, CharacterName = dbRecord.CharacterName, RegionAddress = dbRecord.RegionAddress, IsImmortal = dbRecord.IsImmortal, PlayerObjectId = dbRecord.PlayerObjectId, CharacterData = dbRecord.CharacterData, CharacterHeaderData = dbRecord.CharacterHeaderData };
            }

            return null;
        }
        
        bool ICharDBStorage.RetrievePlayerObjectId( ulong _characterId, out ulong _playerObjectId )
        {
            List<SQLiteCharacterRecord> sqlResults = db.Query<SQLiteCharacterRecord>("select PlayerObjectId from SQLiteCharacterRecord where CharacterId = ?", (long)_characterId);

            if (sqlResults.Any())
            {
                SQLiteCharacterRecord record = sqlResults.First();
                _playerObjectId = (ulong)record.PlayerObjectId;
                return true;
            }
            else
            {
                _playerObjectId = 0;
                return false;
            }
        }

        
        /// <summary>
        /// Vacuum runs first. The working file is then always copied to the backup directory under
        /// an incremental save name, plus an hourly or daily copy under its own name when that type
        /// is requested, so an Incremental request makes just one copy. Files with the same name
        /// are overwritten, RollBackups is then given the working file name, and the tag is
        /// recorded only after all copies succeed.
        /// </summary>
        void ICharDBStorage.BackupStorageSystem(string _backupTag, BackupType _backupType)
        {
            db.Vacuum();

            string charDBSaveFileName = SQLiteStorageHelpers.BuildSaveFileName(charDBFileName, _backupTag, SQLiteStorageHelpers.SaveType.Incremental);

            File.Copy(charDBFileName, Path.Combine(SQLiteStorageHelpers.c_BACKUP_PATH, charDBSaveFileName), true);

            if (_backupType == BackupType.Hourly)
            {
                File.Copy(charDBFileName, Path.Combine(SQLiteStorageHelpers.c_BACKUP_PATH, SQLiteStorageHelpers.BuildSaveFileName(charDBFileName, _backupTag, SQLiteStorageHelpers.SaveType.Hourly)), true);
            }

            if (_backupType == BackupType.Daily)
            {
                File.Copy(charDBFileName, Path.Combine(SQLiteStorageHelpers.c_BACKUP_PATH, SQLiteStorageHelpers.BuildSaveFileName(charDBFileName, _backupTag, SQLiteStorageHelpers.SaveType.Daily)), true);
            }
     
            SQLiteStorageHelpers.RollBackups( charDBFileName );

            lastBackupTag = _backupTag;
        }
        
        /// <summary>
        /// Raw SQL keyed by StorageKey, so writing a key that exists replaces its id, header and
        /// data.
        /// </summary>
        void ICharDBStorage.WriteItemStorageRecord( string _storageKey, ulong _objectId, byte[] _objectHeader, byte[] _objectData )
        {
            // Do InsertOrReplace manually
            db.Execute("INSERT OR REPLACE INTO SQLiteItemStorageRecord (StorageKey,ObjectId,ObjectHeader,ObjectData) VALUES (?,?,?,?)", _storageKey, (long) _objectId, _objectHeader, _objectData);
        }

        void ICharDBStorage.DeleteItemStorageRecord( string _storageKey )
        {
            db.Execute("DELETE FROM SQLiteItemStorageRecord WHERE StorageKey = ?", _storageKey );
        }

        /// <summary>
        /// Header-only reads leave the record in place, while a full read returns the data and then
        /// deletes the record, so a second full read of the same key returns 0 with null outputs. A
        /// missing key also returns 0, which cannot be told apart from a stored object id of 0.
        /// </summary>
        ulong ICharDBStorage.RetrieveItemStorageRecord( string _storageKey, bool _headerOnly, out byte[] _objectHeader, out byte[] _objectData)
        {
            _objectData = null;
            _objectHeader = null;

            List<SQLiteItemStorageRecord> sqlResults = null;
            
            if (_headerOnly)
            {
                sqlResults = db.Query<SQLiteItemStorageRecord>("select ObjectId, ObjectHeader from SQLiteItemStorageRecord where StorageKey = ?", _storageKey);
            }
            else
            {
                sqlResults = db.Query<SQLiteItemStorageRecord>("select ObjectId, ObjectHeader, ObjectData from SQLiteItemStorageRecord where StorageKey = ?", _storageKey);
            }

            if (sqlResults.Any())
            {
                SQLiteItemStorageRecord dbRecord = sqlResults.First();

                if (!_headerOnly)
                {
                    _objectData = dbRecord.ObjectData;
                    db.Execute("DELETE FROM SQLiteItemStorageRecord WHERE StorageKey = ?", _storageKey);
                }

                _objectHeader = dbRecord.ObjectHeader;
                return (ulong) dbRecord.ObjectId;
            }

            return 0;
        }

        /// <summary>
        /// Returns null rather than an empty dictionary when the table is empty; StorageKey is the
        /// primary key, so Add never meets a duplicate.
        /// </summary>
        Dictionary<string, ItemStorageResult> ICharDBStorage.GetAllItemStorageRecords()
        {
            List<SQLiteItemStorageRecord> sqlResults = db.Query<SQLiteItemStorageRecord>("select * from SQLiteItemStorageRecord order by StorageKey asc");

            if (sqlResults.Any())
            {
                Dictionary<string, ItemStorageResult> recordDictionary = new Dictionary<string, ItemStorageResult>();

                foreach (SQLiteItemStorageRecord dbRecord in sqlResults)
                {
                    recordDictionary.Add(dbRecord.StorageKey, new ItemStorageResult { Header = dbRecord.ObjectHeader, Data = dbRecord.ObjectData, ObjectId = (ulong) dbRecord.ObjectId } );
                }

                return recordDictionary;
            }

            return null;
        }

        /// <summary>
        /// Pair with EndTransaction on the same connection; the writes in between are committed
        /// together by Commit.
        /// </summary>
        void ICharDBStorage.BeginTransaction()
        {
            db.BeginTransaction();
        }

        void ICharDBStorage.EndTransaction()
        {
            db.Commit();
        }

        #endregion // ICharDBStorage Implementation
    }
}
