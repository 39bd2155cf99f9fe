/*
 * Exercises CharDB jobs end to end. Each test starts a CharDB through CharDBHarness in a fresh
 * temporary folder, connects Peer modules as regions ("gameplay") or as cluster control, sends
 * request contracts and blocks in Receive for the replies. A Peer queues only the message names
 * registered through Expect, and Receive takes the next queued message and asserts its name. Each
 * test must therefore expect a reply before sending its request, and must take every expected
 * message in arrival order. The stacked using blocks dispose the peers first and then the harness,
 * whose Stop, while the CharDB still runs, sends a complete shutdown and waits for it to end.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CharDB;
using MessageCore;
using ShardsMessages.CharDBToClusterControl;
using ShardsMessages.CharDBToRegion;
using ShardsMessages.GlobalMessages;
using ShardsMessages.RegionToCharDB;
using ShardsMessages.SharedCharDBMessages;
using Xunit;

namespace ShardsServer.Tests
{
    /// <summary>
    /// One test a CharDB job, each sent over TCP as a region or cluster control would send it.
    /// </summary>
    public class CharDBJobTests
    {
        /// <summary>
        /// Saves a character, a global var and an object id block. The harness's complete shutdown
        /// then writes the final backup, and a second CharDB started on the same folder must hand
        /// the restored state to the peers that connect.
        /// </summary>
        [Fact]
        public void StartRestoresTheNewestSaveForRegionsAndClusterControl()
        {
            // Declared outside the using blocks because the folder is still needed after the first
            // CharDB has been disposed.
            string folder;
            using (var chardb = new CharDBHarness())
            using (var region = chardb.Connect("gameplay"))
            {
                folder = chardb.Folder;
                // A fresh database hands out character id 1, so the update below gives player
                // object id 1000 + 1 = 1001.
                ulong characterId = Requests.CreateCharacter(region, "a", "Hero");
                Requests.UpdateCharacter(region, "a", characterId, new byte[] { 1 });
                region.Expect(GlobalVarLockGrantedMessage.MessageName);
                region.Send(GlobalVarLockRequestMessage.MessageName, new GlobalVarLockRequestMessage() { RecordName = "X", TransactionId = "t" });
                region.Receive<GlobalVarLockGrantedMessage>(GlobalVarLockGrantedMessage.MessageName);
                // Writing under the granted lock stores X as {7}; the write has no reply to wait
                // for.
                region.Send(GlobalVarWriteMessage.MessageName, new GlobalVarWriteMessage() { RecordName = "X", TransactionId = "t", Success = true, RecordData = new byte[] { 7 } });
                // The first block starts at 1. Waiting for it also shows the var write was handled
                // before disposal starts the shutdown and its final backup.
                Assert.Equal(1UL, Requests.ObjectIdBlock(region));
            }
            // The final backup's save is all that is left to start from
            File.Delete(Path.Combine(folder, "CharDB.db"));
            // Single asserts that the shutdown left exactly one backup file; the tag is the part
            // between the first and second underscore, as in the chardb_<tag>_ names the backup
            // test builds.
            string tag = Path.GetFileName(Directory.GetFiles(Path.Combine(folder, "Backups")).Single()).Split('_')[1];

            // Passing the folder reuses it, so this CharDB can only start from the backup.
            using (var chardb = new CharDBHarness(folder))
            {
                // Peer registers these names before it connects, so messages the CharDB sends the
                // moment a session opens are not dropped.
                using (var control = chardb.Connect("clusterControl", CharDBHandshakeMessage.MessageName))
                using (var newRegion = chardb.Connect("gameplay", GlobalVarUpdateMessage.MessageName, CachedCharHeaderUpdateMessage.MessageName))
                {
                    // The handshake timestamp equals the backup tag, which shows which save was
                    // restored.
                    Assert.Equal(ulong.Parse(tag), control.Receive<CharDBHandshakeMessage>(CharDBHandshakeMessage.MessageName).CharDBTimeStamp);
                    var globalVar = newRegion.Receive<GlobalVarUpdateMessage>(GlobalVarUpdateMessage.MessageName).Records.Single();
                    Assert.Equal("X", globalVar.RecordName);
                    Assert.Equal(new byte[] { 7 }, globalVar.RecordData);
                    // The restored header still names user a, Hero and player object 1001 from the
                    // update made before the restart.
                    var header = newRegion.Receive<CachedCharHeaderUpdateMessage>(CachedCharHeaderUpdateMessage.MessageName).HeaderUpdates.Single();
                    Assert.Equal(("a", "Hero", 1001UL), (header.UserId, header.CharacterName, header.PlayerObjectId));
                }
                using (var region = chardb.Connect("gameplay"))
                {
                    // The address given in the region handshake is kept in
                    // GameplayModuleAddresses, as checked below.
                    region.Send(RegionHandshakeMessage.MessageName, new RegionHandshakeMessage() { RegionAddress = "region-a:7000" });
                    // The restored CharDB hands out 10001 rather than starting again at 1.
                    Assert.Equal(10001UL, Requests.ObjectIdBlock(region));
                    // Character 1 still holds the {1} data written before the restart.
                    Assert.Equal(new byte[] { 1 }, Requests.RetrieveCharacter(region, "a", 1).CharacterData);
                    Assert.Contains("region-a:7000", CharDBModule.ServerInstance.GameplayModuleAddresses.Values);
                }
                // The relative path resolves against the working folder the harness set, matching
                // the logs LogPath in its config.
                Assert.True(File.Exists(Path.Combine("logs", "CharDB.log")));
            }
        }

        [Fact]
        public void CharacterListHoldsACreatedCharacter()
        {
            using (var chardb = new CharDBHarness())
            using (var region = chardb.Connect("gameplay"))
            {
                ulong characterId = Requests.CreateCharacter(region, "a", "One");
                region.Expect(CharListMessage.MessageName);
                region.Send(RequestCharListMessage.MessageName, new RequestCharListMessage() { UserId = "a" });

                // Single also asserts that user a has no other character in a fresh database.
                var character = region.Receive<CharListMessage>(CharListMessage.MessageName).Characters.Single();
                Assert.Equal((characterId, "One"), (character.CharacterId, character.CharacterName));
            }
        }

        [Fact]
        public void CreateGivesTheNextIdAndTheFirstUpdateSendsTheHeaderToEveryRegion()
        {
            using (var chardb = new CharDBHarness())
            using (var region = chardb.Connect("gameplay"))
            using (var otherRegion = chardb.Connect("gameplay"))
            {
                // Only otherRegion expects headers, so any header the creating region receives is
                // dropped.
                otherRegion.Expect(CachedCharHeaderUpdateMessage.MessageName);
                // Character ids run 1, then 2, in a fresh database.
                Assert.Equal(1UL, Requests.CreateCharacter(region, "a", "One"));
                Assert.Equal(2UL, Requests.CreateCharacter(region, "a", "Two"));
                Requests.UpdateCharacter(region, "a", 2, new byte[] { 1 });

                // Creating character 1 sent no header, so the first one queued is character 2's.
                // Its update sent it, with player object 1000 + 2 = 1002.
                var header = otherRegion.Receive<CachedCharHeaderUpdateMessage>(CachedCharHeaderUpdateMessage.MessageName).HeaderUpdates.Single();
                Assert.Equal(("a", "Two", 1002UL), (header.UserId, header.CharacterName, header.PlayerObjectId));
            }
        }

        [Fact]
        public void DeleteRefusesAnotherUsersCharacterAndTellsEveryRegion()
        {
            using (var chardb = new CharDBHarness())
            using (var region = chardb.Connect("gameplay"))
            using (var otherRegion = chardb.Connect("gameplay"))
            {
                ulong characterId = Requests.CreateCharacter(region, "a", "One");
                region.Expect(DeleteCharacterResponseMessage.MessageName);
                otherRegion.Expect(DeleteCharacterResponseMessage.MessageName);
                // User b does not own the character, so this first delete fails; the second, sent
                // by the owner, succeeds.
                region.Send(DeleteCharacterMessage.MessageName, new DeleteCharacterMessage() { UserId = "b", CharacterId = characterId });
                region.Send(DeleteCharacterMessage.MessageName, new DeleteCharacterMessage() { UserId = "a", CharacterId = characterId });

                // Both responses reach each region, the sender and the other one, in the order the
                // deletes were sent.
                foreach (var peer in new[] { region, otherRegion })
                {
                    Assert.False(peer.Receive<DeleteCharacterResponseMessage>(DeleteCharacterResponseMessage.MessageName).Success);
                    Assert.True(peer.Receive<DeleteCharacterResponseMessage>(DeleteCharacterResponseMessage.MessageName).Success);
                }
            }
        }

        [Fact]
        public void RenameSendsTheHeaderOnceTheCharacterHasAPlayerObject()
        {
            using (var chardb = new CharDBHarness())
            using (var region = chardb.Connect("gameplay"))
            using (var otherRegion = chardb.Connect("gameplay"))
            {
                otherRegion.Expect(CachedCharHeaderUpdateMessage.MessageName);
                ulong characterId = Requests.CreateCharacter(region, "a", "Old");
                region.Send(UpdateCharacterNameMessage.MessageName, new UpdateCharacterNameMessage() { Name = "Mid", UserId = "a", CharacterId = characterId });
                Requests.UpdateCharacter(region, "a", characterId, new byte[] { 1 });
                region.Send(UpdateCharacterNameMessage.MessageName, new UpdateCharacterNameMessage() { Name = "New", UserId = "a", CharacterId = characterId });

                // The first header is the update's: the rename before it had no player object
                Assert.Equal(1001UL, otherRegion.Receive<CachedCharHeaderUpdateMessage>(CachedCharHeaderUpdateMessage.MessageName).HeaderUpdates.Single().PlayerObjectId);
                // The second rename comes after the update gave the character player object 1001,
                // so it sends a header carrying the new name.
                var header = otherRegion.Receive<CachedCharHeaderUpdateMessage>(CachedCharHeaderUpdateMessage.MessageName).HeaderUpdates.Single();
                Assert.Equal(("a", "New", 1001UL), (header.UserId, header.CharacterName, header.PlayerObjectId));
            }
        }

        [Fact]
        public void RetrieveGivesTheDataAndTheUsedSlots()
        {
            using (var chardb = new CharDBHarness())
            using (var region = chardb.Connect("gameplay"))
            {
                ulong characterId = Requests.CreateCharacter(region, "a", "One");
                // The list is taken at once because Receive asserts the next queued name; left in
                // the queue, it would fail the RetrieveCharacter response below.
                region.Expect(CharListMessage.MessageName);
                region.Send(RequestCharListMessage.MessageName, new RequestCharListMessage() { UserId = "a" });
                region.Receive<CharListMessage>(CharListMessage.MessageName);
                Requests.UpdateCharacter(region, "a", characterId, new byte[] { 4, 5 });

                var response = Requests.RetrieveCharacter(region, "a", characterId);
                Assert.Equal(new byte[] { 4, 5 }, response.CharacterData);
                // The one created character fills one slot, and PendingRemap stays false.
                Assert.Equal((false, 1), (response.PendingRemap, response.UsedCharacterSlots));
            }
        }

        [Fact]
        public void UpdateKeepsTheOwnersLocalData()
        {
            using (var chardb = new CharDBHarness())
            using (var region = chardb.Connect("gameplay"))
            {
                ulong characterId = Requests.CreateCharacter(region, "a", "One");
                Requests.UpdateCharacter(region, "a", characterId, new byte[] { 1 });
                // User b does not own character 1, so this update leaves the data as {1}.
                Requests.UpdateCharacter(region, "b", characterId, new byte[] { 2 });
                // A world sync does not overwrite data updated since the last backup point
                Requests.UpdateCharacter(region, "a", characterId, new byte[] { 3 }, true);

                // Neither b's update nor the world sync replaced the owner's {1}.
                Assert.Equal(new byte[] { 1 }, Requests.RetrieveCharacter(region, "a", characterId).CharacterData);
            }
        }

        [Fact]
        public void CharactersOfAUserAreNamedWithTheirIds()
        {
            using (var chardb = new CharDBHarness())
            using (var region = chardb.Connect("gameplay"))
            {
                Requests.CreateCharacter(region, "a", "One");
                Requests.CreateCharacter(region, "b", "Other");
                // Character ids are shared across users, so a's second character gets 3, after b's
                // 2.
                Requests.CreateCharacter(region, "a", "Two");
                region.Expect(ResponseCharactersForUserID.MessageName);
                region.Send(RequestCharactersForUserID.MessageName, new RequestCharactersForUserID() { UserId = "a", LuaRequestId = 42 });

                var response = region.Receive<ResponseCharactersForUserID>(ResponseCharactersForUserID.MessageName);
                // Only a's characters come back, in creation order, and LuaRequestId is echoed
                // unchanged.
                Assert.Equal(new[] { "One", "Two" }, response.CharacterNames);
                Assert.Equal(new ulong[] { 1, 3 }, response.CharacterIds);
                Assert.Equal(42UL, response.LuaRequestId);
            }
        }

        [Fact]
        public void GlobalVarWriteUpdatesTheOtherRegionsAndHandsTheLockOn()
        {
            using (var chardb = new CharDBHarness())
            using (var region = chardb.Connect("gameplay"))
            using (var otherRegion = chardb.Connect("gameplay"))
            {
                region.Expect(GlobalVarLockGrantedMessage.MessageName, GlobalVarUpdateMessage.MessageName);
                otherRegion.Expect(GlobalVarLockGrantedMessage.MessageName, GlobalVarUpdateMessage.MessageName);
                region.Send(GlobalVarLockRequestMessage.MessageName, new GlobalVarLockRequestMessage() { RecordName = "X", TransactionId = "t1" });
                Assert.Equal("t1", region.Receive<GlobalVarLockGrantedMessage>(GlobalVarLockGrantedMessage.MessageName).TransactionId);
                // t2 asks for X while t1 holds it, so no grant comes yet.
                otherRegion.Send(GlobalVarLockRequestMessage.MessageName, new GlobalVarLockRequestMessage() { RecordName = "X", TransactionId = "t2" });
                // The id block's answer shows t2's request was handled, and is waiting, before t1
                // writes.
                Requests.ObjectIdBlock(otherRegion);

                // The successful write sends the new data to the other region and then grants the
                // lock to t2, the order the next two Receive calls assert.
                region.Send(GlobalVarWriteMessage.MessageName, new GlobalVarWriteMessage() { RecordName = "X", TransactionId = "t1", Success = true, RecordData = new byte[] { 5 } });
                Assert.Equal(new byte[] { 5 }, otherRegion.Receive<GlobalVarUpdateMessage>(GlobalVarUpdateMessage.MessageName).Records.Single().RecordData);
                Assert.Equal("t2", otherRegion.Receive<GlobalVarLockGrantedMessage>(GlobalVarLockGrantedMessage.MessageName).TransactionId);

                // Success with no data deletes the var
                otherRegion.Send(GlobalVarWriteMessage.MessageName, new GlobalVarWriteMessage() { RecordName = "X", TransactionId = "t2", Success = true });
                // region expects updates too, yet the first one it takes is this deletion, so it
                // was not sent the {5} update for its own write.
                var deleted = region.Receive<GlobalVarUpdateMessage>(GlobalVarUpdateMessage.MessageName).Records.Single();
                Assert.Equal("X", deleted.RecordName);
                Assert.Null(deleted.RecordData);
            }
        }

        [Fact]
        public void StoredItemIsReadByHeaderThenMovedOut()
        {
            using (var chardb = new CharDBHarness())
            using (var region = chardb.Connect("gameplay"))
            {
                region.Expect(SaveItemToStorageResponseMessage.MessageName, RetrieveItemFromStorageResponseMessage.MessageName);
                // The item is filed under the storage key account, with object id 900, header {1}
                // and data {2}.
                region.Send(SaveItemToStorageMessage.MessageName, new SaveItemToStorageMessage() { RequestIdentifier = "save", StorageKey = "account", ObjectId = 900, ObjectHeader = new byte[] { 1 }, ObjectData = new byte[] { 2 } });
                var saved = region.Receive<SaveItemToStorageResponseMessage>(SaveItemToStorageResponseMessage.MessageName);
                Assert.Equal(("save", true), (saved.RequestIdentifier, saved.Success));

                // A local helper so each call sends a request and takes its answer in one step.
                RetrieveItemFromStorageResponseMessage Retrieve(bool _headerOnly)
                {
                    region.Send(RetrieveItemFromStorageRequestMessage.MessageName, new RetrieveItemFromStorageRequestMessage() { StorageKey = "account", HeaderOnly = _headerOnly });
                    return region.Receive<RetrieveItemFromStorageResponseMessage>(RetrieveItemFromStorageResponseMessage.MessageName);
                }
                var header = Retrieve(true);
                Assert.Equal(900UL, header.ObjectId);
                Assert.Equal(new byte[] { 1 }, header.ObjectHeader);
                // A header-only read returns no data and leaves the item stored, so the full read
                // below still finds it.
                Assert.Null(header.ObjectData);
                var item = Retrieve(false);
                Assert.Equal(900UL, item.ObjectId);
                Assert.Equal(new byte[] { 2 }, item.ObjectData);
                // The full read moved the item out, so a third read finds nothing and returns
                // object id 0.
                Assert.Equal(0UL, Retrieve(false).ObjectId);
            }
        }

        [Fact]
        public void BackupAwaitsEachRegionAndTellsAPartlyShutRegionToStop()
        {
            using (var chardb = new CharDBHarness())
            using (var leaving = chardb.Connect("gameplay"))
            using (var staying = chardb.Connect("gameplay"))
            {
                ulong deleted = Requests.CreateCharacter(staying, "a", "Gone");
                ulong kept = Requests.CreateCharacter(staying, "a", "Kept");
                // Left unanswered so the backup stays pending; staying still answers its own
                // StartBackup automatically.
                leaving.AnswerBackups = false;
                leaving.Expect(StartBackupMessage.MessageName);
                staying.Expect(StartBackupMessage.MessageName, DeleteCharacterResponseMessage.MessageName, CharListMessage.MessageName);
                // The partial shutdown comes from leaving. Of the two regions, only leaving's
                // StartBackup carries ShutdownOnComplete.
                leaving.Send(ShutdownRequestMessage.MessageName, new ShutdownRequestMessage() { RequestType = ShutdownRequestMessage.ShutdownType.Partial });
                leaving.Send(BackupRequestMessage.MessageName, new BackupRequestMessage());

                var start = leaving.Receive<StartBackupMessage>(StartBackupMessage.MessageName);
                Assert.True(start.ShutdownOnComplete);
                Assert.False(staying.Receive<StartBackupMessage>(StartBackupMessage.MessageName).ShutdownOnComplete);
                // A character created before the backup and deleted while it waits is not written
                staying.Send(DeleteCharacterMessage.MessageName, new DeleteCharacterMessage() { UserId = "a", CharacterId = deleted });
                Assert.True(staying.Receive<DeleteCharacterResponseMessage>(DeleteCharacterResponseMessage.MessageName).Success);
                string save = Path.Combine("Backups", "chardb_" + start.BackupTag + "_Incremental.db");
                // Waiting 200 ms makes the check below show that the save is held back while
                // leaving has not answered, not merely slow to appear.
                System.Threading.Thread.Sleep(200);
                Assert.False(File.Exists(save));
                // This last missing answer lets the backup finish and the save copy appear.
                leaving.Send(BackupCompleteMessage.MessageName, new BackupCompleteMessage() { BackupTag = start.BackupTag });
                CharDBHarness.Wait(() => File.Exists(save), "the save copy");
                staying.Send(RequestCharListMessage.MessageName, new RequestCharListMessage() { UserId = "a" });
                // After the backup, only the kept character remains in the list.
                Assert.Equal(kept, staying.Receive<CharListMessage>(CharListMessage.MessageName).Characters.Single().CharacterId);
            }
        }

        [Fact]
        public void CompleteShutdownEndsAfterTheFinalBackupAndTurnsNewRegionsAway()
        {
            using (var chardb = new CharDBHarness())
            using (var control = chardb.Connect("clusterControl"))
            using (var region = chardb.Connect("gameplay"))
            {
                region.AnswerBackups = false;
                region.Expect(StartBackupMessage.MessageName);
                control.Expect(ShutdownInitiatedMessage.MessageName, ShutdownCompleteMessage.MessageName);
                // ShouldRestart, set here, is carried through StartBackup and ShutdownComplete, as
                // asserted below.
                control.Send(ShutdownRequestMessage.MessageName, new ShutdownRequestMessage() { RequestType = ShutdownRequestMessage.ShutdownType.Complete, ShouldRestart = true });
                control.Receive<ShutdownInitiatedMessage>(ShutdownInitiatedMessage.MessageName);
                var start = region.Receive<StartBackupMessage>(StartBackupMessage.MessageName);
                Assert.True(start.ShutdownOnComplete && start.ShouldRestart);

                // Connect returns even though the CharDB does not count this region, because the
                // harness's wait also ends once ShutdownState.ShouldShutdown is set.
                using (var lateRegion = chardb.Connect("gameplay"))
                {
                    // A null address for the session shows that the CharDB closed the late
                    // region's connection.
                    CharDBHarness.Wait(() => lateRegion.MessageSystem.GetIPAddressForSession(lateRegion.SessionId) == null, "the late region to be turned away");
                }
                // The region's answer finishes the final backup. The CharDB then reports
                // completion to cluster control and its Main returns 0.
                region.Send(BackupCompleteMessage.MessageName, new BackupCompleteMessage() { BackupTag = start.BackupTag });
                Assert.True(control.Receive<ShutdownCompleteMessage>(ShutdownCompleteMessage.MessageName).ShouldRestart);
                // The harness's later Stop finds the thread ended and sends nothing.
                Assert.True(chardb.MainThread.Join(CharDBHarness.c_timeout));
                Assert.Equal(0, chardb.ExitCode);
            }
        }

        [Fact]
        public void PanicStopsTheCharDBAndIsBroadcast()
        {
            using (var chardb = new CharDBHarness())
            using (var region = chardb.Connect("gameplay"))
            {
                region.Expect(PanicMessage.MessageName);
                // The CharDB answers a region's panic by broadcasting a panic with its own fixed
                // reason, back to the sender as well, and ends with exit code 1.
                region.Send(PanicMessage.MessageName, new PanicMessage() { Reason = "test" });

                Assert.Equal("CharDB experienced a fatal error.", region.Receive<PanicMessage>(PanicMessage.MessageName).Reason);
                Assert.True(chardb.MainThread.Join(CharDBHarness.c_timeout));
                Assert.Equal(1, chardb.ExitCode);
            }
        }
    }

    /// <summary>
    /// Requests a region sends to the CharDB, each waiting for its answer where there is one.
    /// </summary>
    public static class Requests
    {
        /// <summary>
        /// Expects the response before sending so Record queues it, then returns the id the CharDB
        /// assigned.
        /// </summary>
        public static ulong CreateCharacter(Peer _region, string _userId, string _name)
        {
            _region.Expect(CreateCharacterResponseMessage.MessageName);
            _region.Send(CreateCharacterMessage.MessageName, new CreateCharacterMessage() { UserId = _userId, CharacterName = _name });
            return _region.Receive<CreateCharacterResponseMessage>(CreateCharacterResponseMessage.MessageName).CharacterId;
        }

        /// <summary>
        /// The player object id is 1000 more than the character id.
        /// </summary>
        public static void UpdateCharacter(Peer _region, string _userId, ulong _characterId, byte[] _data, bool _worldSync = false)
        {
            // No reply is awaited, so a later round trip on the same peer, such as
            // RetrieveCharacter or ObjectIdBlock, is what shows the update was handled. For
            // example, character 2 gets player object 1002.
            _region.Send(UpdateCharacterMessage.MessageName, new UpdateCharacterMessage()
            {
                UserId = _userId,
                CharacterId = _characterId,
                PlayerObjectId = 1000 + _characterId,
                CurrentRegionAddress = "region1",
                CharacterData = _data,
                CharacterHeaderData = new byte[] { 9 },
                WorldSyncBackup = _worldSync
            });
        }

        public static RetrieveCharacterResponseMessage RetrieveCharacter(Peer _region, string _userId, ulong _characterId)
        {
            _region.Expect(RetrieveCharacterResponseMessage.MessageName);
            _region.Send(RetrieveCharacterMessage.MessageName, new RetrieveCharacterMessage() { UserId = _userId, CharacterId = _characterId });
            return _region.Receive<RetrieveCharacterResponseMessage>(RetrieveCharacterResponseMessage.MessageName);
        }

        /// <summary>
        /// The start of a new object id block; its answer also shows the region's earlier messages were handled.
        /// </summary>
        public static ulong ObjectIdBlock(Peer _region)
        {
            _region.Expect(AssignObjectIdsMessage.MessageName);
            _region.Send(RequestObjectIdBlockMessage.MessageName, new RequestObjectIdBlockMessage());
            // In a fresh CharDB the first block starts at 1, as the restore test asserts.
            return _region.Receive<AssignObjectIdsMessage>(AssignObjectIdsMessage.MessageName).StartObjectId;
        }
    }
}
