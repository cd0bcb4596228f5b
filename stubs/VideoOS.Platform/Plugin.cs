// Stand-in for the host's SDK assembly VideoOS.Platform: the base classes a plug-in derives from
// and the tree nodes it registers. They hold plain values; the host (here the example host) calls them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using VideoOS.Platform.Admin;
using VideoOS.Platform.Background;
using VideoOS.Platform.Client;
using VideoOS.Platform.Data;

namespace VideoOS.Platform
{
    public enum Category { Text }

    public class SecurityAction
    {
        public string Action { get; }
        public string DisplayName { get; }
        public SecurityAction(string action, string displayName) { Action = action; DisplayName = displayName; }
    }

    public class MapAlarmContextMenu
    {
        public string DisplayName { get; set; }
        public string Command { get; set; }
        public Icon Icon { get; set; }
        public MapAlarmContextMenu(string displayName, string command, Icon icon) { DisplayName = displayName; Command = command; Icon = icon; }
    }

    public class ItemNode
    {
        public Guid Kind { get; }
        public Guid ParentKind { get; }
        public string SingleName { get; set; }
        public Image SingleImage { get; set; }
        public string GroupName { get; set; }
        public Image GroupImage { get; set; }
        public Category Category { get; set; }
        public bool IsGroupable { get; set; }
        public ItemsAllowed ItemsAllowed { get; set; }
        public ItemManager ItemManager { get; }
        public List<ItemNode> Children { get; }
        public List<SecurityAction> SecurityActions { get; }
        public Collection<MapAlarmContextMenu> ContextMenu { get; }
        public Dictionary<Guid, Icon> MapIconDictionary { get; set; }
        public Icon MapIcon { get; set; }

        public ItemNode(Guid kind, Guid parentKind, string singleName, Image singleImage, string groupName, Image groupImage,
            Category category, bool isGroupable, ItemsAllowed itemsAllowed, ItemManager itemManager, List<ItemNode> children,
            List<SecurityAction> securityActions = null, Collection<MapAlarmContextMenu> contextMenu = null)
        {
            Kind = kind; ParentKind = parentKind; SingleName = singleName; SingleImage = singleImage; GroupName = groupName;
            GroupImage = groupImage; Category = category; IsGroupable = isGroupable; ItemsAllowed = itemsAllowed;
            ItemManager = itemManager; Children = children ?? new List<ItemNode>(); SecurityActions = securityActions;
            ContextMenu = contextMenu;
        }
    }

    public abstract class ItemManager
    {
        public Guid Kind { get; }

        /// <summary>The item shown in the detail control.</summary>
        protected Item CurrentItem { get; set; }

        /// <summary>Raised when the user edits the detail control (the host enables Save).</summary>
        public event EventHandler ConfigurationChangedByUser;

        protected void ConfigurationChangedByUserHandler(object sender, EventArgs e) => ConfigurationChangedByUser?.Invoke(this, e);

        protected ItemManager() { }
        protected ItemManager(Guid kind) { Kind = kind; }

        public virtual void Init() { }
        public virtual void Close() { }
        public virtual string GetItemName() => null;
        public virtual void SetItemName(string name) { }
        public virtual List<Item> GetItems() => new List<Item>();
        public virtual List<Item> GetItems(Item parentItem) => new List<Item>();
        public virtual Item GetItem(FQID fqid) => null;
        public virtual void DeleteItem(Item item) { }
        public virtual Item CreateItem(Item parentItem, FQID suggestedFQID, System.Windows.Forms.UserControl addUserControl) => null;
        public virtual System.Windows.Forms.UserControl GenerateAddUserControl(Item parentItem, FQID suggestedFqid) => null;
        public virtual bool ValidateAddUserControl(System.Windows.Forms.UserControl addUserControl) => true;
        public virtual System.Windows.Forms.UserControl GenerateDetailUserControl() => null;
        public virtual ItemNodeUserControl GenerateOverviewUserControl() => null;
        public virtual void ReleaseUserControl() { }
        public virtual void ClearUserControl() { }
        public virtual void FillUserControl(Item item) { }
        public virtual bool ValidateAndSaveUserControl() => true;
        public virtual Collection<EventGroup> GetKnownEventGroups(CultureInfo culture) => new Collection<EventGroup>();
        public virtual Collection<EventType> GetKnownEventTypes(CultureInfo culture) => new Collection<EventType>();
        public virtual OperationalState GetOperationalState(Item item) => OperationalState.Ok;
        public virtual string GetItemStatusDetails(Item item, string language) => "";
        public virtual bool IsContextMenuValid(string command) => true;
    }

    public abstract class PluginDefinition
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public virtual Image Icon => null;
        public virtual string Manufacturer => "";
        public virtual string VersionString => "";
        public virtual Guid SharedNodeId => Guid.Empty;
        public virtual string SharedNodeName => "";
        public virtual AdminPlacementHint AdminPlacementHint => AdminPlacementHint.General;
        public virtual bool UserControlFillEntirePanel => false;
        public virtual void Init() { }
        public virtual void Close() { }
        public virtual List<string> PluginDefinedMessageIds => new List<string>();
        public virtual List<BackgroundPlugin> BackgroundPlugins => new List<BackgroundPlugin>();
        public virtual List<ToolsOptionsDialogPlugin> ToolsOptionsDialogPlugins => new List<ToolsOptionsDialogPlugin>();
        public virtual Collection<License.LicenseInformation> PluginLicenseRequest => new Collection<License.LicenseInformation>();
        public virtual List<ItemNode> ItemNodes => new List<ItemNode>();
        public virtual System.Windows.Forms.UserControl GenerateUserControl() => null;
        public virtual List<ViewItemPlugin> ViewItemPlugins => new List<ViewItemPlugin>();
        public virtual List<WorkSpacePlugin> WorkSpacePlugins => new List<WorkSpacePlugin>();
        public virtual List<ViewItemToolbarPlugin> ViewItemToolbarPlugins => new List<ViewItemToolbarPlugin>();
        public virtual List<WorkSpaceToolbarPlugin> WorkSpaceToolbarPlugins => new List<WorkSpaceToolbarPlugin>();
        public virtual List<ViewLayout> ViewLayouts => new List<ViewLayout>();
    }

    /// <summary>Runs work on the UI thread of the client when there is one.</summary>
    public class ClientControl
    {
        public static ClientControl Instance { get; } = new ClientControl();

        /// <summary>The UI thread's control, set by a host that has a Windows Forms window.</summary>
        public System.Windows.Forms.Control UiControl { get; set; }

        public void CallOnUiThread(Action action)
        {
            var c = UiControl;
            // With no UiControl set, or one whose window handle is not yet created, the action
            // runs at once on the calling thread. The host's own client always hands the action to
            // its UI thread. When a UiControl is set and the call comes from another thread,
            // Control.Invoke waits until the UI thread has run the action.
            if (c != null && c.IsHandleCreated && c.InvokeRequired) c.Invoke(action);
            else action();
        }
    }
}

namespace VideoOS.Platform.Admin
{
    public enum OperationalState { Ok, OkActive, Running, Starting, Success, Warning, Error, Disabled, NonOperational, Unknown }

    public enum AdminPlacementHint { General }

    public class ItemNodeUserControl : System.Windows.Forms.UserControl
    {
        public virtual void Init(Item item) { }
        public virtual void Close() { }
    }

    public abstract class ToolsOptionsDialogUserControl : System.Windows.Forms.UserControl
    {
        public virtual void Init() { }
        public virtual void Close() { }
    }

    public abstract class ToolsOptionsDialogPlugin
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public virtual void Init() { }
        public virtual void Close() { }
        public abstract ToolsOptionsDialogUserControl GenerateUserControl();
        public abstract bool SaveChanges();
        public virtual bool ShowHelp() => false;
    }
}

namespace VideoOS.Platform.UI
{
    /// <summary>The host's overview page: an image, a title and the plug-in's own content.</summary>
    public class HelpUserControl : Admin.ItemNodeUserControl
    {
        public HelpUserControl(Image image, string title, System.Windows.Forms.Control content)
        {
            var header = new System.Windows.Forms.Label { Text = title, Dock = System.Windows.Forms.DockStyle.Top, Image = image, ImageAlign = ContentAlignment.MiddleLeft, Height = 40, TextAlign = ContentAlignment.MiddleCenter };
            content.Dock = System.Windows.Forms.DockStyle.Fill;
            Controls.Add(content);
            Controls.Add(header);
        }
    }
}

namespace VideoOS.Platform.Client
{
    public enum WorkSpaceState { Normal }

    public class ViewItemWpfUserControl : System.Windows.Controls.UserControl
    {
        public virtual void Init() { }
        public virtual void Close() { }
        public virtual bool Selectable => false;
        public virtual bool Selected { get; set; }
        public virtual bool ShowToolbar => true;
        public virtual bool Maximizable => true;

        public event EventHandler ClickEvent;

        protected void FireClickEvent() => ClickEvent?.Invoke(this, EventArgs.Empty);
    }

    public abstract class ViewItemManager
    {
        public string Type { get; }
        protected ViewItemManager(string type) { Type = type; }
        public virtual ViewItemWpfUserControl GenerateViewItemWpfUserControl() => null;
    }

    public abstract class ViewItemPlugin
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public virtual Image Icon => null;
        public virtual bool HideSetupItem => false;
        public virtual bool IsPrintEnabled => true;
        public abstract ViewItemManager GenerateViewItemManager();
        public virtual void Init() { }
        public virtual void Close() { }
    }

    public abstract class ViewItemToolbarPlugin { }

    public abstract class ViewLayout
    {
        public abstract Image Icon { get; set; }
        public abstract Rectangle[] Rectangles { get; set; }
        public abstract Guid Id { get; set; }
        public abstract string DisplayName { get; set; }
    }

    public class ViewAndLayoutItem
    {
        public Rectangle[] Layout { get; set; }
        public string Name { get; set; }
        public List<(int Index, ViewItemPlugin Plugin, Dictionary<string, string> Properties)> ViewItems { get; } = new List<(int, ViewItemPlugin, Dictionary<string, string>)>();
        public void InsertViewItemPlugin(int index, ViewItemPlugin plugin, Dictionary<string, string> properties) => ViewItems.Add((index, plugin, properties));
    }

    public abstract class WorkSpacePlugin
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public virtual Image Icon => null;
        public virtual bool IsSetupStateSupported => true;
        public ViewAndLayoutItem ViewAndLayoutItem { get; } = new ViewAndLayoutItem();
        public string Notification { get; set; }
        public abstract void Init();
        public abstract void Close();
    }

    public class WorkSpaceToolbarPlaceDefinition
    {
        public List<Guid> WorkSpaceIds { get; set; }
        public List<WorkSpaceState> WorkSpaceStates { get; set; }
    }

    public abstract class WorkSpaceToolbarPluginInstance
    {
        public string Title { get; set; }
        public abstract void Init(Item window);
        public abstract void Activate();
        public abstract void Close();
    }

    public abstract class WorkSpaceToolbarPlugin
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public WorkSpaceToolbarPlaceDefinition WorkSpaceToolbarPlaceDefinition { get; } = new WorkSpaceToolbarPlaceDefinition();
        public abstract void Init();
        public abstract void Close();
        public abstract WorkSpaceToolbarPluginInstance GenerateWorkSpaceToolbarPluginInstance();
    }
}
