/*
 * Routes status change notifications from a managed security system to the icon logic and saves
 * the updated system state on the panel item. Init creates the single instance and Dispose clears
 * it. Each event finds the system by its ID and the panel item that owns the element.
 * SetStatusIcon then updates the state for the element's origin; when it reports a change, the
 * system's XML is written into the panel's SystemData property and the item is saved. Every event
 * overwrites the Sistema field.
 */
using static CalroVan.Protocol.KS_WSOCK;
using CalroVan.Admin;
using VideoOS.Platform;
using CalroVan.Extension;
using System;
using CalroVan.Common;

namespace CalroVan.Background
{
    class CommsManager : IDisposable
    {
        internal Common.SecuritySystem Sistema;

        public static CommsManager Instance { get; internal set; }

        private CommsManager()
        {
        }

        /// <summary>
        /// Calling this more than once keeps the first instance.
        /// </summary>
        public static void Init()
        {
            if (Instance == null)
                Instance = new CommsManager();
        }

        public void StatusChangedEvent(object sender, StatusChangeEvent e)
        {
            EventsOrigin origin = e.Element;
            Events _event = e.Event;
            string id = e.ID;
            bool start = e.Start;
            Guid SystemID = e.System;

            Item item = null;
            Guid kind = Guid.Empty;
            // With a null sender, item stays null and kind stays empty, so itemParent below is
            // null and the event is dropped; a sender that is not an Item fails on FQID, which
            // also ends the handling.
            if (sender != null)
            {
                try
                {
                    item = sender as Item;
                    kind = item.FQID.Kind;
                }
                catch (Exception) { return; }
            }
            Sistema = KSBackgroundPlugin.ManagedSystems.Find(X => X.SystemID.Equals(SystemID)).System;
            if (Sistema == null) return; //non dovrebbe accadere mai
            // A panel item is its own parent; zones, partitions and outputs use the item above
            // them.
            Item itemParent = kind.Equals(KSDefinition.SecurityPanelKind) ? item : item?.GetParent();
            if (itemParent == null) return;

            bool changed = false;
            switch (origin)
            {
                case EventsOrigin.SecurityPanel:
                    // The panel case gets the panel item and the others get the element item;
                    // peripheral and other origins, or a missing SetStatusIcon instance, never
                    // mark a change.
                    if (SetStatusIcon.Instance != null)
                        changed = SetStatusIcon.Instance.SecurityPanel(Sistema, itemParent);
                    break;
                case EventsOrigin.Zone:
                    if (SetStatusIcon.Instance != null)
                        changed = SetStatusIcon.Instance.Zone(Sistema, item);
                    break;
                case EventsOrigin.Partition:
                    if (SetStatusIcon.Instance != null)
                        changed = SetStatusIcon.Instance.Partition(Sistema, item);
                    break;
                case EventsOrigin.Output:
                    if (SetStatusIcon.Instance != null)
                        changed = SetStatusIcon.Instance.Output(Sistema, item);
                    break;
                case EventsOrigin.Peripheral:
                    break;
                case EventsOrigin.Other:
                    break;
            }

            if (changed)
            {
                itemParent.Properties["SystemData"] = Sistema.ToXML();
                SecurityPanelItemManager.Instance.SaveItem(itemParent);
            }
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        public bool IsDisposed { get; private set; }
        protected virtual void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    try
                    {
                        // Clearing the static reference lets a later Init create a fresh instance.
                        Instance = null;
                    }
                    catch (Exception) { }
                }
                IsDisposed = true;
            }
        }
        #endregion
    } //class CommsManager
} //namespace CalroVan.Background
