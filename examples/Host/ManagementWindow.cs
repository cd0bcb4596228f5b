// Example host: a small window as the management client shows it: the plug-in's item tree, the
// selected item's detail control, Add / Delete / Save, Tools > Options and the plug-in's own page.
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using VideoOS.Platform;

namespace Host
{
    class ManagementWindow : Form
    {
        /// <summary>
        /// Supplies the item nodes, the Tools &gt; Options plug-ins and the plug-in page that every
        /// action of the window starts from.
        /// </summary>
        readonly PluginDefinition definition;
        /// <summary>
        /// Every node's Tag is an (ItemNode, parent Item, Item) tuple. Group nodes carry a null
        /// third member, which is how Select and DeleteItem tell groups from items.
        /// </summary>
        readonly TreeView tree = new TreeView { Dock = DockStyle.Left, Width = 280, HideSelection = false, ShowNodeToolTips = true };
        readonly Panel detail = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        /// <summary>
        /// Manager whose detail control is in the panel; Save goes to it, and Select releases its
        /// control before showing another. It is null while an overview, the plug-in page or
        /// nothing is shown, so Save then does nothing.
        /// </summary>
        ItemManager shownManager;

        public ManagementWindow(PluginDefinition definition)
        {
            this.definition = definition;
            Text = "Management Client - " + definition.Name;
            Size = new Size(1100, 750);
            var bar = new ToolStrip();
            bar.Items.Add("Add", null, (s, e) => AddItem());
            bar.Items.Add("Delete", null, (s, e) => DeleteItem());
            // The tree is rebuilt only after a save that returned true, so names and the disabled
            // marks follow the stored state.
            bar.Items.Add("Save", null, (s, e) => { if (shownManager?.ValidateAndSaveUserControl() == true) Fill(); });
            bar.Items.Add("Tools > Options", null, (s, e) => ToolsOptions());
            bar.Items.Add("Plug-in page", null, (s, e) => Show(definition.GenerateUserControl(), null));
            // Docking runs from the last-added control to the first, so the tool strip takes the
            // top, the tree the left, and the detail panel, added first, fills what remains.
            Controls.Add(detail);
            Controls.Add(tree);
            Controls.Add(bar);
            tree.AfterSelect += (s, e) => Select(e.Node);
        }

        /// <summary>Builds the tree: a group node per item node, its items, and their children's groups.</summary>
        public void Fill()
        {
            tree.Nodes.Clear();
            foreach (var node in definition.ItemNodes)
                tree.Nodes.Add(GroupNode(node, null));
            tree.ExpandAll();
        }

        /// <summary>
        /// Recursive. A top-level group lists every item of its manager, while a group under an
        /// item lists only that item's children through GetItems(parent). Each item then gets one
        /// group per child node.
        /// </summary>
        TreeNode GroupNode(ItemNode node, Item parent)
        {
            var group = new TreeNode(node.GroupName) { Tag = (node, parent, (Item)null) };
            foreach (var item in parent == null ? node.ItemManager.GetItems() : node.ItemManager.GetItems(parent))
            {
                var itemNode = new TreeNode(item.Name + (item.Enabled ? "" : " (disabled)")) { Tag = (node, parent, item) };
                foreach (var child in node.Children)
                    itemNode.Nodes.Add(GroupNode(child, item));
                group.Nodes.Add(itemNode);
            }
            return group;
        }

        void Select(TreeNode treeNode)
        {
            var (node, _, item) = ((ItemNode, Item, Item))treeNode.Tag;
            // The previous detail control is released before another is generated, so a manager
            // never has two in use.
            shownManager?.ReleaseUserControl();
            shownManager = null;
            if (item == null)
            {
                Show(node.ItemManager.GenerateOverviewUserControl(), null);
                return;
            }
            // The control is generated and shown before FillUserControl, since filling goes to the
            // control the manager just created. The item is read afresh, and the tree's copy is
            // used when GetItem returns null.
            var control = node.ItemManager.GenerateDetailUserControl();
            Show(control, node.ItemManager);
            node.ItemManager.FillUserControl(node.ItemManager.GetItem(item.FQID) ?? item);
            Text = $"Management Client - {definition.Name} - {item.Name}: {node.ItemManager.GetOperationalState(item)}";
            // The status details as the host's tooltip over the item: one "name: value" line a detail.
            string details = node.ItemManager.GetItemStatusDetails(item, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
            // Expects the details/detail/detail_string XML that GetItemStatusDetails writes; a
            // null or empty result clears the tooltip. For example, detailname "ID" with
            // detail_string "7" gives the line "ID: 7".
            treeNode.ToolTipText = string.IsNullOrEmpty(details) ? "" : string.Join(Environment.NewLine,
                XDocument.Parse(details).Descendants("detail").Select(d => $"{d.Attribute("detailname")?.Value}: {d.Element("detail_string")?.Value}"));
        }

        void Show(Control control, ItemManager manager)
        {
            detail.Controls.Clear();
            shownManager = manager;
            // A null control leaves the panel empty, which is how DeleteItem clears it.
            if (control == null) return;
            (control as VideoOS.Platform.Admin.ItemNodeUserControl)?.Init(null);
            control.Dock = DockStyle.Fill;
            detail.Controls.Add(control);
        }

        void AddItem()
        {
            // With nothing selected, the first top-level item node is used. With an item selected,
            // the Tag's parent is kept and the selected item is ignored, so the new item becomes a
            // sibling of the selected one, not its child.
            var (node, parent, item) = tree.SelectedNode?.Tag is ValueTuple<ItemNode, Item, Item> t ? t : (definition.ItemNodes[0], null, null);
            // The new FQID takes the parent's ObjectId as ParentId, or Guid.Empty at top level,
            // and a fresh ObjectId.
            var fqid = new FQID(EnvironmentManager.Instance.MasterSite.ServerId, parent?.FQID.ObjectId ?? Guid.Empty, Guid.NewGuid(), FolderType.No, node.Kind);
            var add = node.ItemManager.GenerateAddUserControl(parent, fqid);
            if (add == null) return;
            using (var dialog = new Form { Text = "Add " + node.SingleName, Size = new Size(420, 200) })
            {
                var ok = new Button { Text = "OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
                add.Dock = DockStyle.Fill;
                dialog.Controls.Add(add);
                dialog.Controls.Add(ok);
                dialog.AcceptButton = ok;
                // The dialog is shown again after each failed validation; Cancel or closing the
                // dialog ends the loop without creating anything.
                while (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    if (!node.ItemManager.ValidateAddUserControl(add)) continue;
                    node.ItemManager.CreateItem(parent, fqid, add);
                    break;
                }
            }
            Fill();
        }

        void DeleteItem()
        {
            // Only item nodes are deleted; a selected group node or no selection does nothing.
            if (tree.SelectedNode?.Tag is ValueTuple<ItemNode, Item, Item> t && t.Item3 != null)
            {
                t.Item1.ItemManager.DeleteItem(t.Item3);
                // The detail panel is emptied so no control for the deleted item stays on screen.
                Show(null, null);
                Fill();
            }
        }

        void ToolsOptions()
        {
            // Each plug-in gets its own modal dialog in turn. SaveChanges runs only on OK, while
            // the control and the plug-in are closed either way.
            foreach (var plugin in definition.ToolsOptionsDialogPlugins)
            {
                plugin.Init();
                using (var dialog = new Form { Text = "Options - " + plugin.Name, Size = new Size(600, 400) })
                {
                    var control = plugin.GenerateUserControl();
                    control.Dock = DockStyle.Fill;
                    control.Init();
                    var ok = new Button { Text = "OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
                    dialog.Controls.Add(control);
                    dialog.Controls.Add(ok);
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        plugin.SaveChanges();
                    control.Close();
                }
                plugin.Close();
            }
        }
    }
}
