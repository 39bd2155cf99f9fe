using CoreUtil;
using CoreUtil.ShardEngineMath;
using ProtoBuf;

namespace ShardsMessages.SharedClientMessages
{
    // Messages between the game client and the server that runs its login and character select.
    // Names of what the client sends start with "User.", of what the server sends with "Client.".

    [ProtoContract]
    public class LoginMessage
    {
        /// <summary>
        /// The ProtoMember numbers, not field order or names, fix where each value sits on the
        /// wire. Renumbering one breaks exchange with peers built against the old numbers.
        /// </summary>
        [ProtoMember(1)]
        public string UserId;

        [ProtoMember(2)]
        public string ClientVersion;

        /// <summary>
        /// Static, so protobuf-net does not serialize it; a receiver picks the type by this name,
        /// which travels beside the payload as the message's Name.
        /// </summary>
        public static string MessageName
        {
            get { return "User.Login"; }
        }
    }

    [ProtoContract]
    public class CreateCharacterMessage
    {
        [ProtoMember(1)]
        public string CharacterName;

        [ProtoMember(2)]
        public bool IsImmortal;

        /// <summary>
        /// Null picks the server's first starting template.
        /// </summary>
        [ProtoMember(3)]
        public string StartingTemplate;

        public static string MessageName
        {
            get { return "User.CreateCharacter"; }
        }
    }

    /// <summary>
    /// Has no fields, so the request is its name alone and its serialized body is empty;
    /// PingMessage below is the same.
    /// </summary>
    [ProtoContract]
    public class SelectCharacterMessage
    {
        public static string MessageName
        {
            get { return "User.SelectCharacter"; }
        }
    }

    [ProtoContract]
    public class PingMessage
    {
        public static string MessageName
        {
            get { return "Client.Ping"; }
        }
    }

    [ProtoContract]
    public class LoginWaitMessage
    {
        [ProtoMember(1)]
        public string Reason;

        public static string MessageName
        {
            get { return "Client.LoginWait"; }
        }
    }

    [ProtoContract]
    public class LoginFailedMessage
    {
        [ProtoMember(1)]
        public string Reason;

        [ProtoMember(2)]
        public string ErrorCode;

        public static string MessageName
        {
            get { return "Client.LoginFailed"; }
        }
    }

    [ProtoContract]
    public class CharListObjectData
    {
        [ProtoMember(1)]
        public uint ClientId;

        [ProtoMember(2)]
        public uint Hue;

        [ProtoMember(3)]
        public uint Color;

        [ProtoMember(4)]
        public Vec3 Scale;

        [ProtoMember(5)]
        public string Variation;
    }

    [ProtoContract]
    public class CharListHeaderData
    {
        /// <summary>
        /// Each character's header is a list of these object records; the number of items is
        /// whatever the sender puts in.
        /// </summary>
        [ProtoMember(1)]
        public CharListObjectData[] HeaderObjects;
    }

    [ProtoContract]
    public class CharacterListEntry
    {
        [ProtoMember(1)]
        public string CharacterName;

        /// <summary>
        /// "Mortal", or the name of the AccessLevel of an immortal character.
        /// </summary>
        [ProtoMember(2)]
        public string ImmortalType;

        [ProtoMember(3)]
        public CharListHeaderData HeaderData;
    }

    [ProtoContract]
    public class PlayerTemplateEntry
    {
        [ProtoMember(1)]
        public string TemplateId;

        [ProtoMember(2)]
        public string DisplayName;
    }

    [ProtoContract]
    public class CharacterListMessage
    {
        [ProtoMember(1)]
        public CharacterListEntry[] Characters;

        /// <summary>
        /// The immortal type the user may still create, or null.
        /// </summary>
        [ProtoMember(2)]
        public string AvailableImmortalType;

        [ProtoMember(3)]
        public PlayerTemplateEntry[] StartingTemplates;

        /// <summary>
        /// Both slot counts are bytes, so each ranges from 0 to 255.
        /// </summary>
        [ProtoMember(4)]
        public byte AllowedCharacterSlots;

        [ProtoMember(5)]
        public byte LockedCharacterSlots;

        public static string MessageName
        {
            get { return "Client.CharacterList"; }
        }
    }
}
