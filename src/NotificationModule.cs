using LabFusion.SDK.Modules;

namespace GlobalNotifs
{
    // Registered by Main when Fusion is present, so GlobalNotificationMessage gets its messages.
    public class NotificationModule : Module
    {
        protected override void OnModuleRegistered()
        {
            ModuleMessageHandler.RegisterHandler<GlobalNotificationMessage>();
        }
    }
}
