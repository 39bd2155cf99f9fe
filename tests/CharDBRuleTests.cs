/*
 * Unit and harness tests for the CharDB rules, each run in a fresh temporary working folder. The
 * tests cover which fields a storage update writes, the character list a BackupManager rebuilds
 * from a save, how the backup type is picked from the time since the last save, and how many saves
 * of each type are kept. A harness test checks how a global-variable lock queue skips or passes on
 * a holder. StartFrom builds a save file holding given rows and then starts a BackupManager on it.
 */
using System;
using System.IO;
using System.Linq;
using CharDB;
using CharDB.SQLite;
using CoreUtil.ShardEngineMath;
using ShardsMessages.CharDBToRegion;
using ShardsMessages.RegionToCharDB;
using Xunit;

namespace ShardsServer.Tests
{
    /// <summary>
    /// The rules the CharDB jobs rest on, each test in its own temporary working folder.
    /// </summary>
    public class CharDBRuleTests
    {
        [Fact]
        public void UpdateCharacterDataWritesTheFirstCompleteSetOfFields()
        {
            // The storage opens "CharDB.db" relative to the working folder, so this switch must
            // come before it.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("chardb").FullName);
            ICharDBStorage storage = new CharDBSQLLiteStorage("CharDB.db");
            storage.CreateCharacterRecord("a", new CharacterHeader() { CharacterId = 1, CharacterName = "One", RegionAddress = "r0" });
            byte[] header = { 9 };
            // Gives one line joining name, region, player object id and the first bytes of
            // character and header data, so each assertion checks all five fields at once.
            Func<string> row = () =>
            {
                var record = storage.RetrieveCharacterRecord(1);
                return record.CharacterName + " " + record.RegionAddress + " " + record.PlayerObjectId + " " + record.CharacterData?[0] + " " + record.CharacterHeaderData?[0];
            };

            // The first update with every field set writes them all over the created row.
            Assert.True(storage.UpdateCharacterData(1, "Two", "r1", 11, new byte[] { 1 }, header));
            Assert.Equal("Two r1 11 1 9", row());
            // An empty name leaves "Two" in place while the other four fields are written.
            Assert.True(storage.UpdateCharacterData(1, "", "r2", 12, new byte[] { 2 }, new byte[] { 8 }));
            Assert.Equal("Two r2 12 2 8", row());
            // A different name is not written either; a null header keeps the stored 8 while
            // region, object id and data still change.
            Assert.True(storage.UpdateCharacterData(1, "Three", "r3", 13, new byte[] { 3 }, null));
            Assert.Equal("Two r3 13 3 8", row());
            // With a null region, both the region and the header stay as they were, even though
            // header 9 is passed.
            Assert.True(storage.UpdateCharacterData(1, "Three", null, 14, new byte[] { 4 }, header));
            Assert.Equal("Two r3 14 4 8", row());
            Assert.False(storage.UpdateCharacterData(1, "Three", "r5", 0, new byte[] { 5 }, header));
            Assert.False(storage.UpdateCharacterData(1, "Three", "r5", 15, null, header));
            Assert.Equal("Two r3 14 4 8", row());
            // An id with no stored row returns false.
            Assert.False(storage.UpdateCharacterData(2, "Two", "r1", 11, new byte[] { 1 }, header));
            storage.Shutdown();
        }

        [Fact]
        public void CharacterListIsTheRestoredRowsWithCreatesLessDeletes()
        {
            // Restores users a and b from a save tagged 100, so ids 1 to 3 are taken before any
            // create.
            var manager = StartFrom("chardb_100_Incremental.db",
                new CharacterRecord() { CharacterId = 1, UserId = "a", CharacterName = "One", PlayerObjectId = 11, CharacterData = new byte[] { 1 } },
                new CharacterRecord() { CharacterId = 2, UserId = "a", CharacterName = "Two", PlayerObjectId = 12, CharacterData = new byte[] { 2 } },
                new CharacterRecord() { CharacterId = 3, UserId = "b", CharacterName = "Other", PlayerObjectId = 13, CharacterData = new byte[] { 3 } });

            // Character 1 belongs to user a, so b cannot delete it; a's second delete fails
            // because the row is already gone.
            Assert.False(manager.DeleteCharacter("b", 1));
            Assert.True(manager.DeleteCharacter("a", 1));
            Assert.False(manager.DeleteCharacter("a", 1));
            // The new id is 4, one past the restored ids, as the list below expects.
            ulong created = manager.CreateCharacter("a", "New", false);
            Assert.False(manager.DeleteCharacter("b", created));
            // A stored character that is not cached is renamed in storage
            manager.UpdateCharacterName(2, "Renamed");
            // Writes region r2 and header 9 for character 2, which the list must show.
            manager.UpdateCharacter("a", 2, "r2", 12, new byte[] { 2 }, new byte[] { 9 }, false);

            var list = manager.RetrieveCharacterList("a");
            // The list keeps 2 and the created 4, drops the deleted 1, and leaves out b's
            // character 3.
            Assert.Equal(new ulong[] { 2, 4 }, list.Select(item => item.CharacterId));
            Assert.Equal(new[] { "Renamed", "New" }, list.Select(item => item.CharacterName));
            // A character that was created but never updated has an empty region address.
            Assert.Equal(new[] { "r2", "" }, list.Select(item => item.RegionAddress));
            Assert.Equal(new byte[] { 9 }, list[0].CharacterHeaderData);
            manager.CharDBStorage.Shutdown();
        }

        [Fact]
        public void BackupTypeIsDailyOnANewDayBeforeHourlyOnANewHour()
        {
            // The last save is tagged with this Unix time, taken at 22:50 UTC.
            long last = DateTimeHelpers.ToUnixTime(new DateTime(2024, 1, 1, 22, 50, 0, DateTimeKind.Utc));
            var manager = StartFrom("chardb_" + last + "_Incremental.db");

            // 300 seconds later is 22:55, the same hour, which gives Incremental; 1200 seconds
            // later is 23:10, a new hour, which gives Hourly.
            Assert.Equal(BackupType.Incremental, manager.GetBackupType((last + 300).ToString()));
            Assert.Equal(BackupType.Hourly, manager.GetBackupType((last + 1200).ToString()));
            // 4800 seconds later is 00:10 the next day, both a new hour and a new day, and Daily
            // wins.
            Assert.Equal(BackupType.Daily, manager.GetBackupType((last + 4800).ToString()));
            manager.CharDBStorage.Shutdown();
        }

        [Fact]
        public void BackupsKeepTheNewestSavesOfEachTypeAndRestoreTheNewest()
        {
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("chardb").FullName);
            Directory.CreateDirectory(SQLiteStorageHelpers.c_BACKUP_PATH);
            ICharDBStorage storage = new CharDBSQLLiteStorage("CharDB.db");
            // Writes tags 5 to 17: tag 16 as Hourly, 17 as Daily, the rest Incremental.
            for (int tag = 5; tag <= 17; ++tag)
            {
                storage.BackupStorageSystem(tag.ToString(), tag == 16 ? BackupType.Hourly : tag == 17 ? BackupType.Daily : BackupType.Incremental);
            }
            storage.Shutdown();

            // Twelve incremental saves are kept, so the oldest by number goes
            var expected = Enumerable.Range(6, 12).Select(tag => "chardb_" + tag + "_Incremental.db").Concat(new[] { "chardb_16_Hourly.db", "chardb_17_Daily.db" });
            Assert.Equal(expected.OrderBy(name => name), Directory.GetFiles(SQLiteStorageHelpers.c_BACKUP_PATH).Select(Path.GetFileName).OrderBy(name => name));
            // With ulong.MaxValue as the limit, the newest save is chosen, and its tag is 17.
            Assert.Equal("17", SQLiteStorageHelpers.ParseBackupTag(SQLiteStorageHelpers.GetLatestSave("CharDB.db", ulong.MaxValue, "chardb")));
            // A limit of 9 picks the save tagged exactly 9, so a tag equal to the limit counts.
            Assert.Equal("chardb_9_Incremental.db", SQLiteStorageHelpers.GetLatestSave("CharDB.db", 9, "chardb"));
        }

        [Fact]
        public void GlobalVarLockSkipsADisconnectedRegionAndPassesOnAfterAFailedWriteOrALeavingHolder()
        {
            // Three gameplay regions contend for one record lock.
            using (var chardb = new CharDBHarness())
            using (var holder = chardb.Connect("gameplay"))
            using (var leaving = chardb.Connect("gameplay"))
            using (var waiting = chardb.Connect("gameplay"))
            {
                holder.Expect(GlobalVarLockGrantedMessage.MessageName);
                waiting.Expect(GlobalVarLockGrantedMessage.MessageName);
                // The holder gets X at once; leaving and then waiting queue behind it in that
                // order.
                holder.Send(GlobalVarLockRequestMessage.MessageName, new GlobalVarLockRequestMessage() { RecordName = "X", TransactionId = "h" });
                holder.Receive<GlobalVarLockGrantedMessage>(GlobalVarLockGrantedMessage.MessageName);
                leaving.Send(GlobalVarLockRequestMessage.MessageName, new GlobalVarLockRequestMessage() { RecordName = "X", TransactionId = "l" });
                Requests.ObjectIdBlock(leaving);
                waiting.Send(GlobalVarLockRequestMessage.MessageName, new GlobalVarLockRequestMessage() { RecordName = "X", TransactionId = "w" });
                Requests.ObjectIdBlock(waiting);
                // Waits until the server counts only two regions, so the queued entry of the
                // region that left is stale before the lock is released.
                leaving.Dispose();
                CharDBHarness.Wait(() => CharDBModule.ServerInstance.GameplayModuleCount == 2, "the region to leave");

                // A failed write still frees X, and the lock skips the departed region and goes to
                // "w".
                holder.Send(GlobalVarWriteMessage.MessageName, new GlobalVarWriteMessage() { RecordName = "X", TransactionId = "h", Success = false });
                Assert.Equal("w", waiting.Receive<GlobalVarLockGrantedMessage>(GlobalVarLockGrantedMessage.MessageName).TransactionId);

                // The handed-on lock is valid: its write reaches the other regions
                holder.Expect(GlobalVarUpdateMessage.MessageName);
                waiting.Send(GlobalVarWriteMessage.MessageName, new GlobalVarWriteMessage() { RecordName = "X", TransactionId = "w", Success = true, RecordData = new byte[] { 1 } });
                Assert.Equal("X", holder.Receive<GlobalVarUpdateMessage>(GlobalVarUpdateMessage.MessageName).Records.Single().RecordName);

                // A holder that leaves hands its lock on
                waiting.Send(GlobalVarLockRequestMessage.MessageName, new GlobalVarLockRequestMessage() { RecordName = "Y", TransactionId = "w2" });
                waiting.Receive<GlobalVarLockGrantedMessage>(GlobalVarLockGrantedMessage.MessageName);
                // The holder queues for Y while waiting holds it, then waiting disconnects without
                // writing.
                holder.Send(GlobalVarLockRequestMessage.MessageName, new GlobalVarLockRequestMessage() { RecordName = "Y", TransactionId = "h2" });
                Requests.ObjectIdBlock(holder);
                waiting.Dispose();
                Assert.Equal("h2", holder.Receive<GlobalVarLockGrantedMessage>(GlobalVarLockGrantedMessage.MessageName).TransactionId);
            }
        }

        /// <summary>
        /// A BackupManager in a new working folder, restored from a save holding the rows.
        /// </summary>
        private static BackupManager StartFrom(string _saveName, params CharacterRecord[] _rows)
        {
            // Each call gets its own temporary folder, so saves from other tests do not mix in.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("chardb").FullName);
            Directory.CreateDirectory(SQLiteStorageHelpers.c_BACKUP_PATH);
            ICharDBStorage save = new CharDBSQLLiteStorage(Path.Combine(SQLiteStorageHelpers.c_BACKUP_PATH, _saveName));
            foreach (var row in _rows)
            {
                save.CreateCharacterFromCharacterRecord(row);
            }
            // The save is shut down before the BackupManager starts, so it reads a closed file.
            save.Shutdown();
            return new BackupManager();
        }
    }
}
