using BoneLib.Notifications;
using LabFusion.SDK.Modules;

namespace GlobalNotifs
{
    public class GlobalNotificationMessage : ModuleMessageHandler<NotificationData>
    {
        protected override void OnHandleMessage(NotificationData data)
        {
            // Every other client receives it, so a message aimed at somebody else is dropped here.
            if (data.TargetId != 0 && data.TargetId != FusionHelper.LocalId)
                return;

            Main.LocalNotify(data.Title, data.Message, (NotificationType)data.Type);
        }
    }
}
