/*
 * Sets up a Smart Client workspace whose layout is one full-size cell holding a tab view item, and
 * tracks whether that workspace is the one on screen. Init subscribes to shown-workspace-changed
 * messages and keeps the registration token so Close can unregister it. When the receiver sees
 * this workspace become the shown one, it clears the workspace's Notification.
 */
using System.Collections.Generic;
using System.Drawing;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using CalroVan.Common;
using VideoOS.Platform.Messaging;

namespace CalroVan.Client
{
    public class KSWorkSpacePlugin : WorkSpacePlugin
    {
        public override System.Guid Id => KSDefinition.KSWorkSpacePluginId;

        public override string Name => "KS - lares 4.0";

#pragma warning disable CS0672 // membro sovrascrive un membro di base obsoleto
        [System.Obsolete]
        public override Image Icon => KSDefinition.TreeNodeImage;
#pragma warning restore CS0672 // membro sovrascrive un membro di base obsoleto

        public override bool IsSetupStateSupported => false;

        public override void Init()
        {
            _messageRegistrationObjects.Add(EnvironmentManager.Instance.RegisterReceiver(ShownWorkSpaceChangedReceiver,
            new MessageIdFilter(MessageId.SmartClient.ShownWorkSpaceChangedIndication)));

            List<Rectangle> rectangles = new List<Rectangle>
            {
                new Rectangle(0, 0, 1000, 1000)
            };
            // A single rectangle spanning 0..1000 on both axes makes one view item fill the whole
            // workspace; index 0 below refers to this cell.
            ViewAndLayoutItem.Layout = rectangles.ToArray();
            ViewAndLayoutItem.Name = Name;
            ViewAndLayoutItem.InsertViewItemPlugin(0, new TabUserControlPlugin(), new Dictionary<string, string>() {
                    { "Name", nameof(KSTabUserControl) }
                });
            
        }

        /// <summary>
        /// Holds the tokens returned by RegisterReceiver; Close unregisters each one and empties
        /// the list.
        /// </summary>
        readonly List<object> _messageRegistrationObjects = new List<object>();
        
        
        public override void Close()
        {
            foreach (object msgRegistration in _messageRegistrationObjects)
            {
                EnvironmentManager.Instance.UnRegisterReceiver(msgRegistration);
            }
            _messageRegistrationObjects.Clear();
        }

        bool IsWorkSpaceSelected;

        object ShownWorkSpaceChangedReceiver(Message message, FQID sender, FQID related)
        {            
            // True only if the message carries an Item whose ObjectId equals this workspace's Id;
            // any other data, including null, gives false.
            IsWorkSpaceSelected = message.Data is Item item && item.FQID.ObjectId == Id;
            if (IsWorkSpaceSelected)
            {
                // Clears any pending notification once the user has switched to this workspace.
                Notification = null;
            }
            return null;
        }
    }
}
