using System.IO;
using LabFusion.Network;

namespace GlobalNotifs
{
    // What a popup carries across the network. Type is the NotificationType as an int, and a
    // TargetId of 0 means the whole lobby.
    public class NotificationData : INetSerializable
    {
        public string Title;
        public string Message;
        public int Type;
        public ulong TargetId;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(Title);
            writer.Write(Message);
            writer.Write(Type);
            writer.Write(TargetId);
        }

        public void Deserialize(BinaryReader reader)
        {
            Title = reader.ReadString();
            Message = reader.ReadString();
            Type = reader.ReadInt32();
            TargetId = reader.ReadUInt64();
        }
    }
}
