/*
 * Four protobuf contracts for region bans. The first carries a user id, an IP address and an end
 * time. The second carries the same id and address without a time. The third has an empty body.
 * The fourth carries a Lua request id. Each type has its own MessageName.
 */
using System;
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.RegionToClusterControl
{
	[ProtoContract]
	public class RegionBanMessage
	{
		[ProtoMember(1)]
		public string userID;

		[ProtoMember(2)]
		public string ipAddress;

		[ProtoMember(3)]
		public DateTime banEndTime;
		
		public static string MessageName
		{
			get { return "ClusterControl.RegionBanMessage"; }
		}
	}

	[ProtoContract]
	public class RegionUnBanMessage
	{
		[ProtoMember(1)]
		public string userID;

		[ProtoMember(2)]
		public string ipAddress;
			
		public static string MessageName
		{
			get { return "ClusterControl.RegionUnBanMessage"; }
		}
	}

	[ProtoContract]
	public class RegionClearBansMessage
	{
			
		public static string MessageName
		{
			get { return "ClusterControl.RegionClearBansMessage"; }
		}
	}

	[ProtoContract]
	public class RegionGetBansMessage
	{
		[ProtoMember(1)]
		public ulong luaRequestID;
			
		public static string MessageName
		{
			get { return "ClusterControl.RegionGetBansMessage"; }
		}
	}
}
