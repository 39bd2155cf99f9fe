/*
 * Checks that two messages whose payloads are declared as a base type keep their concrete subtype
 * through a send and receive. A MessageModule listens on a free port with handlers for both
 * message names, and a Peer named "gameplay" sends one of each. The test pumps the receiver until
 * both have arrived. It then deserializes the raw data to confirm that the nested payloads are
 * still TransferCreateData and RemoteObjectMessage, with their field values intact.
 */
using System.Collections.Generic;
using CoreUtil.ShardEngineMath;
using MessageCore;
using ShardsMessages.ClusterControlToRegion;
using ShardsMessages.RegionToClusterControl;
using ShardsMessages.RegionToRegion;
using Xunit;

namespace ShardsServer.Tests
{
    public class ContractTests
    {
        [Fact]
        public void TransferDataAndRegionToRegionMessageKeepTheirSubtypes()
        {
            int port = CharDBHarness.FreePort();
            var receiver = new MessageModule(new MessageSystem(port), "clusterControl", new List<string>() { "Gameplay", "ClusterControl" });
            var received = new List<Message>();
            receiver.RegisterHandler(ClientTransferMessage.MessageName, item => received.Add(item.Message));
            receiver.RegisterHandler(SendRegionToRegionMessage.MessageName, item => received.Add(item.Message));
            receiver.MessageSystem.RegisterModule(receiver);

            using (var sender = new Peer("gameplay", port))
            {
                sender.Send(ClientTransferMessage.MessageName, new ClientTransferMessage() { UserId = "mover", TransferData = new TransferCreateData() { CharacterName = "Hero", TemplateName = "knight_template" } });
                sender.Send(SendRegionToRegionMessage.MessageName, new SendRegionToRegionMessage() { RegionMessageName = RemoteObjectMessage.MessageName, Message = new RemoteObjectMessage() { Location = new Vec3() { Y = 4 }, Range = 10, Message = "ring" } });
                // The receiver has no thread of its own, so the wait predicate calls
                // ProcessMessages itself; without it the handlers would never run and the wait
                // would time out.
                CharDBHarness.Wait(() => { receiver.ProcessMessages(); return received.Count == 2; }, "both messages");
            }

            // Indexing received[0] and received[1] relies on the two messages being handled in the
            // order they were sent.
            var create = Assert.IsType<TransferCreateData>(receiver.MessageSystem.DeserializeData<ClientTransferMessage>(received[0].Data).TransferData);
            Assert.Equal(new[] { "Hero", "knight_template" }, new[] { create.CharacterName, create.TemplateName });
            var remote = Assert.IsType<RemoteObjectMessage>(receiver.MessageSystem.DeserializeData<SendRegionToRegionMessage>(received[1].Data).Message);
            // The expected values are boxed floats, 4f and 10f, because Assert.Equal on object
            // arrays also compares types: Vec3.Y and Range are floats, so plain ints would not
            // match.
            Assert.Equal(new object[] { 4f, 10f, "ring" }, new object[] { remote.Location.Y, remote.Range, remote.Message });
        }
    }
}
