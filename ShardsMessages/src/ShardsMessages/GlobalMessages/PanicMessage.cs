/*
 * Protobuf contract carrying a single reason string, labelled by a static MessageName.
 */
using ProtoBuf;

namespace ShardsMessages.GlobalMessages
{
  [ProtoContract]
  public class PanicMessage
  {
    [ProtoMember(1)]
    public string Reason;

    public static string MessageName
    {
      get { return "Global.PanicMessage"; }
    }
  }
}
