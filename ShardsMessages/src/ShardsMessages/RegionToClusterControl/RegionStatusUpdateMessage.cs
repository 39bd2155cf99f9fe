/*
 * Protobuf contract carrying only a maximum player count as an int. A value of zero is not written
 * and reads back as zero.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.RegionToClusterControl
{
	[ProtoContract]
	public class RegionStatusUpdateMessage
	{
		[ProtoMember(1)]
		public int maxPlayers;
		
		public static string MessageName
		{
			get { return "ClusterControl.RegionStatusUpdateMessage"; }
		}
	}
}
