/*
 * Tests character transfer between two CharDB clusters that share a PostgreSQL database. A source
 * Cluster creates and updates characters, then asks for a transfer. A destination Cluster started
 * under the target id must then list the transferred rows. Refused transfers (wrong owner, or
 * transfers disabled on restart) must leave both sides unchanged. Cluster wraps a CharDBHarness
 * and one connected region, with helpers that send the request messages and wait for replies.
 */
using System;
using System.Linq;
using ShardsMessages.CharDBToRegion;
using ShardsMessages.RegionToCharDB;
using ShardsMessages.SharedCharDBMessages;
using Xunit;

namespace ShardsServer.Tests
{
    public class CharacterTransferTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own user and
        /// destination id in the shared database.
        /// </summary>
        private string user = "user-" + Guid.NewGuid().ToString("N");
        private string destinationId = "destination-" + Guid.NewGuid().ToString("N");

        [Fact]
        public void CharacterMovesToTheDestinationCluster()
        {
            using (var source = new Cluster("source", true))
            {
                ulong moved = source.CreateCharacter(user, "Moved", 1);
                ulong kept = source.CreateCharacter(user, "Kept", 2);
                // The backup writes data 1 and 2 to disk; moved then gets data 3 in the cache
                // only.
                source.Backup();
                // The newest data is only in the cache
                source.Update(user, moved, 3);
                source.Transfer(moved, user, destinationId, false);
                // With noDelete set, kept stays in the source while still being sent.
                source.Transfer(kept, user, destinationId, true);

                // Only moved is deleted at the source, and a response reports it.
                var deleted = source.Region.Receive<DeleteCharacterResponseMessage>(DeleteCharacterResponseMessage.MessageName);
                Assert.True(deleted.Success && deleted.CharacterId == moved);
                Assert.Equal(new[] { kept }, source.List(user).Select(item => item.CharacterId));
            }
            using (var destination = new Cluster(destinationId, true))
            {
                // The local character takes id 1, so the two transferred rows get 2 and 3.
                destination.CreateCharacter("another-user", "Local", 9);

                var characters = destination.List(user);
                Assert.Equal(new[] { "Moved", "Kept" }, characters.Select(item => item.CharacterName));
                Assert.Equal(new ulong[] { 2, 3 }, characters.Select(item => item.CharacterId));
                Assert.Equal(new byte[] { 7 }, characters[0].CharacterHeaderData);
                destination.Region.Send(RetrieveCharacterMessage.MessageName, new RetrieveCharacterMessage() { UserId = user, CharacterId = 2 });
                var retrieved = destination.Region.Receive<RetrieveCharacterResponseMessage>(RetrieveCharacterResponseMessage.MessageName);
                // Data 3 arrives, so the transfer sent the cached data and not the backed-up 1.
                Assert.Equal(new byte[] { 3 }, retrieved.CharacterData);
                Assert.True(retrieved.PendingRemap);

                // The rows are taken in once, and a backup saves them
                Assert.Equal(2, destination.List(user).Length);
                CharDBHarness.Wait(() => CharDB.CharDBModule.ServerInstance.CharDBTimeStamp != 0, "the backup after the transfer");
            }
        }

        [Fact]
        public void RefusedTransfersWriteNothing()
        {
            string folder;
            ulong id;
            using (var source = new Cluster("source", true))
            {
                folder = source.Folder;
                id = source.CreateCharacter(user, "Stays", 1);
                source.Backup();
                // The character belongs to user, so a transfer asked for another user sends
                // nothing.
                source.Transfer(id, "another-user", destinationId, false);
                Assert.Single(source.List(user));
            }
            // Restarts in the same folder with transfers disabled; the transfer asked for again is
            // refused.
            using (var source = new Cluster("source", false, folder))
            {
                source.Transfer(id, user, destinationId, false);
                Assert.Single(source.List(user));
            }
            using (var destination = new Cluster(destinationId, true))
            {
                // Neither refused transfer reached the destination.
                Assert.Empty(destination.List(user));
            }
        }

        /// <summary>
        /// A CharDB started as CharDBHarness starts it, but under its own ClusterId and with
        /// transfers through the PostgreSQL database of CHARDB_TEST_POSTGRES, with a region that
        /// stays until the CharDB has stopped.
        /// </summary>
        private class Cluster : IDisposable
        {
            public string Folder { get { return chardb.Folder; } }
            public Peer Region;
            private CharDBHarness chardb;

            public Cluster(string _clusterId, bool _transfers, string _folder = null)
            {
                string postgres = Environment.GetEnvironmentVariable("CHARDB_TEST_POSTGRES");
                // Fails early with a message when the database settings are missing.
                Assert.False(string.IsNullOrEmpty(postgres), "CHARDB_TEST_POSTGRES is not set: run the tests with bash .ci/test.sh");
                // The settings fragment enables or disables transfers and gives the Postgres
                // connection string.
                chardb = new CharDBHarness(_folder, _clusterId, "<CharacterTransfer Enabled=\"" + _transfers.ToString().ToLower() + "\" PostgresConnectionString=\"" + postgres + "\" SSL=\"false\" />");
                // Lists the replies the region will receive through Receive.
                Region = chardb.Connect("gameplay", CreateCharacterResponseMessage.MessageName, DeleteCharacterResponseMessage.MessageName, CharListMessage.MessageName, RetrieveCharacterResponseMessage.MessageName);
            }

            public ulong CreateCharacter(string _userId, string _name, byte _data)
            {
                Region.Send(CreateCharacterMessage.MessageName, new CreateCharacterMessage() { UserId = _userId, CharacterName = _name });
                ulong id = Region.Receive<CreateCharacterResponseMessage>(CreateCharacterResponseMessage.MessageName).CharacterId;
                // A new character gets its data at once, through the same update path used later.
                Update(_userId, id, _data);
                return id;
            }

            public void Update(string _userId, ulong _characterId, byte _data)
            {
                // Every update uses object id 5, region "region1" and header byte 7, which the
                // destination checks.
                Region.Send(UpdateCharacterMessage.MessageName, new UpdateCharacterMessage() { UserId = _userId, CharacterId = _characterId, PlayerObjectId = 5, CurrentRegionAddress = "region1", CharacterData = new[] { _data }, CharacterHeaderData = new byte[] { 7 } });
            }

            public void Backup()
            {
                Region.Send(BackupRequestMessage.MessageName, new BackupRequestMessage());
                // Waits until the server records a backup time, which stays 0 until the first
                // backup.
                CharDBHarness.Wait(() => CharDB.CharDBModule.ServerInstance.CharDBTimeStamp != 0, "a backup");
            }

            public void Transfer(ulong _characterId, string _userId, string _toClusterId, bool _noDelete)
            {
                Region.Send(InitiateCharacterTransfer.MessageName, new InitiateCharacterTransfer() { characterID = _characterId, userID = _userId, toClusterID = _toClusterId, noDelete = _noDelete });
            }

            public CharacterHeader[] List(string _userId)
            {
                Region.Send(RequestCharListMessage.MessageName, new RequestCharListMessage() { UserId = _userId });
                // Gives an empty array when the reply carries no characters.
                return Region.Receive<CharListMessage>(CharListMessage.MessageName).Characters ?? new CharacterHeader[0];
            }

            public void Dispose()
            {
                // Stops the CharDB before the region, so the region is still connected while the
                // CharDB shuts down.
                chardb.Dispose();
                Region.Dispose();
            }
        }
    }
}
