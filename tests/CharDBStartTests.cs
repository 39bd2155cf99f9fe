/*
 * Checks that one gameplay region asking twice for object ids gets consecutive blocks: the first
 * starts at 1, and the second starts at 10001, one full block of 10000 later.
 */
using ShardsMessages.CharDBToRegion;
using ShardsMessages.RegionToCharDB;
using Xunit;

namespace ShardsServer.Tests
{
    public class CharDBStartTests
    {
        [Fact]
        public void RegionGetsObjectIdBlocksInTurn()
        {
            using (var chardb = new CharDBHarness())
            using (var region = chardb.Connect("gameplay"))
            {
                region.Expect(AssignObjectIdsMessage.MessageName);

                region.Send(RequestObjectIdBlockMessage.MessageName, new RequestObjectIdBlockMessage());
                var first = region.Receive<AssignObjectIdsMessage>(AssignObjectIdsMessage.MessageName);
                region.Send(RequestObjectIdBlockMessage.MessageName, new RequestObjectIdBlockMessage());
                var second = region.Receive<AssignObjectIdsMessage>(AssignObjectIdsMessage.MessageName);

                Assert.Equal(1UL, first.StartObjectId);
                // 1 plus a block size of 10000 gives 10001.
                Assert.Equal(10001UL, second.StartObjectId);
                Assert.Equal(10000U, second.BlockSize);
            }
        }
    }
}
