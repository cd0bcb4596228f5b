/*
 * Keeps the VideoOS items under one security panel in step with the zone, output, partition and
 * scenario lists held in a SecuritySystem. Each of the four matching methods calls KS_WSOCK only
 * to learn whether any entries remain; if none do, it empties the system's list and deletes every
 * item of that kind under the panel. Otherwise it walks the system's list, finds each entry's item
 * by ItemID or creates one, copies name, SystemID and KS_ID onto it, writes the item's ObjectId
 * back into the entry and saves only on change. A second pass deletes items that no entry
 * references, using one static list shared by all four methods. Peripheral only empties the
 * system's peripheral list.
 */
using CalroVan.Admin;
using CalroVan.Common;
using System;
using System.Collections.Generic;
using VideoOS.Platform;

namespace CalroVan.Protocol
{
    /// <summary>
    /// Each method touches one item manager singleton and one list in SecuritySystem, plus the
    /// shared ToBeDeleted list.
    /// </summary>
    internal static class ItemUpdate
    {
        /// <summary>
        /// Scratch list for the removal pass of every method. Each pass clears it before filling
        /// it, so candidates from an earlier call never carry over into the next.
        /// </summary>
        static List<VideoOS.Platform.Item> ToBeDeleted = new List<VideoOS.Platform.Item>();

        /// <summary>
        /// Update zone details and create/update/delete zone item
        /// </summary>
        /// <param name="Wsock"></param>
        /// <param name="CurrentSystem"></param>
        /// <param name="CurrentSecurityPanel"></param>
        public static void Zone(KS_WSOCK Wsock,
                                SecuritySystem CurrentSystem,
                                VideoOS.Platform.Item CurrentSecurityPanel)
        {
            // The array read here only decides the empty case; the sync below walks
            // CurrentSystem.ElencoZone as it already stands, not this array.
            var ZonesNow = Wsock.ReadZonesProgram();
            // A null result and a zero-length result are handled the same way, as "the panel has
            // no zones".
            if (ZonesNow == null || ZonesNow.Length == 0)           // No more zones exists
            {
                // Clearing the list first leaves the system with no zone that could still point at
                // an item deleted below.
                CurrentSystem.ElencoZone.Clear();
                // Every zone item under the panel is removed, whatever its ItemID, since no entry
                // is left to match it.
                var Items = ZoneItemManager.Instance.GetItems(CurrentSecurityPanel);
                foreach (var Item in Items)
                {
                    Logger.Log(Logger.LogMsgType.Info, $"Removing Zone \"{Item.Name}\"");
                    ZoneItemManager.Instance.DeleteItem(Item);
                }
                return;
            }

            // Taken once, before any creation, so items created in this loop are not in this list;
            // the removal pass fetches the items again for that reason.
            var ItemNow = ZoneItemManager.Instance.GetItems(CurrentSecurityPanel);
            foreach (Zone UpdatedZone in CurrentSystem.ElencoZone)
            {
                bool SaveNeeded = false;
                // Find returns the first item whose ObjectId equals the entry's ItemID, or null;
                // an entry whose ItemID matches no item gets a fresh item below.
                var ItemZone = ItemNow.Find(X => X.FQID.ObjectId.Equals(UpdatedZone.ItemID));
                if (ItemZone == null)
                {
                    // Create item if not exists
                    ItemZone = ZoneItemManager.Instance.CreateItem(CurrentSecurityPanel, UpdatedZone.Description);
                    SaveNeeded = true;
                }

                // Each check below compares one stored value with the entry and overwrites it on
                // mismatch, so a save happens only when at least one value differs or the item is
                // new.
                if (ItemZone.Name.Equals(UpdatedZone.Description) == false)
                {
                    SaveNeeded = true;
                    ItemZone.Name = UpdatedZone.Description;
                }

                // SystemID is stored as the string form of CurrentSystem.ID, so the comparison is
                // string against string.
                if (ItemZone.Properties["SystemID"].Equals(CurrentSystem.ID.ToString()) == false)
                {
                    SaveNeeded |= true;
                    ItemZone.Properties["SystemID"] = CurrentSystem.ID.ToString();
                }

                if (ItemZone.Properties["KS_ID"].Equals(UpdatedZone.Config.KS_ID) == false)
                {
                    SaveNeeded = true;
                    ItemZone.Properties["KS_ID"] = UpdatedZone.Config.KS_ID;
                }

                // The flag is stored as the text "True" or "False". For example, PeripheralType
                // "ipCam" becomes "IPCAM", which starts with "IP", giving "True"; "Wired" gives
                // "False".
                var IsIpZone = UpdatedZone.Config.PeripheralType.ToUpper().StartsWith("IP").ToString();
                if (ItemZone.Properties["IsIpZone"].Equals(IsIpZone) == false)
                {
                    SaveNeeded = true;
                    ItemZone.Properties["IsIpZone"] = IsIpZone;
                }

                // For a newly created item this copies its ObjectId into the entry. The removal
                // pass then finds the entry by that id, so the new item is kept rather than
                // deleted.
                if (UpdatedZone.ItemID.Equals(ItemZone.FQID.ObjectId) == false)
                {
                    SaveNeeded = true;
                    UpdatedZone.ItemID = ItemZone.FQID.ObjectId;
                }

                // The item is saved only after all fields are set, so one change or several still
                // cost one SaveItem call.
                if (SaveNeeded)
                {
                    ZoneItemManager.Instance.SaveItem(ItemZone);
                }
            }


            // Remove unused/deleted zone
            ToBeDeleted.Clear();

            // Fetched again so the list includes the items created in the loop above, which the
            // removal check must match and keep.
            var ZoneItems = ZoneItemManager.Instance.GetItems(CurrentSecurityPanel);
            foreach (var itemZona in ZoneItems)
            {
                // An item is kept only if some zone entry holds its ObjectId as ItemID. Items left
                // behind by zones that have gone from the list fail this test.
                var foundItem = CurrentSystem.ElencoZone.Find(X => X.ItemID.Equals(itemZona.FQID.ObjectId));
                if (foundItem == null)
                {
                    ToBeDeleted.Add(itemZona);
                }
            }

            // Deletion runs after the scan finishes, so the collection being enumerated is not
            // changed while it is read.
            foreach (var Item in ToBeDeleted)
            {
                Logger.Log(Logger.LogMsgType.Info, $"Removing Zone \"{Item.Name}\"");
                ZoneItemManager.Instance.DeleteItem(Item);
            }
        }

        /// <summary>
        /// Update output details and create/update/delete output item
        /// </summary>
        /// <param name="Wsock"></param>
        /// <param name="CurrentSystem"></param>
        /// <param name="CurrentSecurityPanel"></param>
        public static void Out(KS_WSOCK Wsock,
                                SecuritySystem CurrentSystem,
                                VideoOS.Platform.Item CurrentSecurityPanel)
        {
            // As in Zone, the outputs read here decide only the empty case; the sync works on
            // CurrentSystem.ElencoUscite.
            var OutputNow = Wsock.ReadOutputsProgram();
            if (OutputNow == null || OutputNow.Length == 0)        // No more output exists
            {
                CurrentSystem.ElencoUscite.Clear();
                var Items = OutItemManager.Instance.GetItems(CurrentSecurityPanel);
                foreach (var Item in Items)
                {
                    Logger.Log(Logger.LogMsgType.Info, $"Removing Output \"{Item.Name}\"");
                    OutItemManager.Instance.DeleteItem(Item);
                }
                return;
            }

            // Snapshot taken before any output item is created; the removal pass fetches a fresh
            // list.
            var ItemNow = OutItemManager.Instance.GetItems(CurrentSecurityPanel);
            foreach (Output UpdatedOutput in CurrentSystem.ElencoUscite)
            {
                bool SaveNeeded = false;
                // No match, including an entry whose ItemID was never set from an item, leads to
                // creating a new output item.
                var ItemOutput = ItemNow.Find(X => X.FQID.ObjectId.Equals(UpdatedOutput.ItemID));
                if (ItemOutput == null)
                {
                    // Create item if not exists
                    ItemOutput = OutItemManager.Instance.CreateItem(CurrentSecurityPanel, UpdatedOutput.Description);
                    SaveNeeded = true;
                }

                if (ItemOutput.Name.Equals(UpdatedOutput.Description) == false)
                {
                    SaveNeeded = true;
                    ItemOutput.Name = UpdatedOutput.Description;
                }

                // Output items carry no IsIpZone property; only name, SystemID, KS_ID and the
                // ItemID link are synced.
                if (ItemOutput.Properties["SystemID"].Equals(CurrentSystem.ID.ToString()) == false)
                {
                    SaveNeeded |= true;
                    ItemOutput.Properties["SystemID"] = CurrentSystem.ID.ToString();
                }

                if (ItemOutput.Properties["KS_ID"].Equals(UpdatedOutput.Config.KS_ID) == false)
                {
                    SaveNeeded = true;
                    ItemOutput.Properties["KS_ID"] = UpdatedOutput.Config.KS_ID;
                }

                // Writing the ObjectId back links the entry to the item, so the removal pass keeps
                // a just-created item.
                if (UpdatedOutput.ItemID.Equals(ItemOutput.FQID.ObjectId) == false)
                {
                    SaveNeeded = true;
                    UpdatedOutput.ItemID = ItemOutput.FQID.ObjectId;
                }

                if (SaveNeeded)
                {
                    OutItemManager.Instance.SaveItem(ItemOutput);
                }
            }

            // Remove unused/deleted output
            ToBeDeleted.Clear();

            // Re-read so the output items created above are matched against the entries and kept.
            var OutputItems = OutItemManager.Instance.GetItems(CurrentSecurityPanel);
            foreach (var itemOut in OutputItems)
            {
                var foundItem = CurrentSystem.ElencoUscite.Find(X => X.ItemID.Equals(itemOut.FQID.ObjectId));
                if (foundItem == null)
                {
                    ToBeDeleted.Add(itemOut);
                }
            }

            foreach (var Item in ToBeDeleted)
            {
                Logger.Log(Logger.LogMsgType.Info, $"Removing Output \"{Item.Name}\"");
                OutItemManager.Instance.DeleteItem(Item);
            }
        }

        /// <summary>
        /// Update Partition details and create/update/delete Partition item
        /// </summary>
        /// <param name="Wsock"></param>
        /// <param name="CurrentSystem"></param>
        /// <param name="CurrentSecurityPanel"></param>
        public static void Partition(KS_WSOCK Wsock,
                                    SecuritySystem CurrentSystem,
                                    VideoOS.Platform.Item CurrentSecurityPanel)
        {
            // Same scheme as Zone and Out, driven by CurrentSystem.ElencoPartizioni; the array
            // read here only signals the empty case.
            var PartitionNow = Wsock.ReadPartitionsProgram();
            if (PartitionNow == null || PartitionNow.Length == 0)        // No more Partition exists
            {
                CurrentSystem.ElencoPartizioni.Clear();
                var Items = PartitionItemManager.Instance.GetItems(CurrentSecurityPanel);
                foreach (var Item in Items)
                {
                    Logger.Log(Logger.LogMsgType.Info, $"Removing Partition \"{Item.Name}\"");
                    PartitionItemManager.Instance.DeleteItem(Item);
                }
                return;
            }

            // Snapshot from before creation; newly created partition items are seen only by the
            // removal pass.
            var ItemNow = PartitionItemManager.Instance.GetItems(CurrentSecurityPanel);
            foreach (Partition UpdatedPartition in CurrentSystem.ElencoPartizioni)
            {
                bool SaveNeeded = false;
                var ItemPartition = ItemNow.Find(X => X.FQID.ObjectId.Equals(UpdatedPartition.ItemID));
                if (ItemPartition == null)
                {
                    // Create item if not exists
                    ItemPartition = PartitionItemManager.Instance.CreateItem(CurrentSecurityPanel, UpdatedPartition.Description);
                    SaveNeeded = true;
                }

                if (ItemPartition.Name.Equals(UpdatedPartition.Description) == false)
                {
                    SaveNeeded = true;
                    ItemPartition.Name = UpdatedPartition.Description;
                }

                if (ItemPartition.Properties["SystemID"].Equals(CurrentSystem.ID.ToString()) == false)
                {
                    SaveNeeded |= true;
                    ItemPartition.Properties["SystemID"] = CurrentSystem.ID.ToString();
                }

                if (ItemPartition.Properties["KS_ID"].Equals(UpdatedPartition.Config.KS_ID) == false)
                {
                    SaveNeeded = true;
                    ItemPartition.Properties["KS_ID"] = UpdatedPartition.Config.KS_ID;
                }

                // Without this write-back, a newly created partition item would match no entry and
                // be deleted in the removal pass of the same call.
                if (UpdatedPartition.ItemID.Equals(ItemPartition.FQID.ObjectId) == false)
                {
                    SaveNeeded = true;
                    UpdatedPartition.ItemID = ItemPartition.FQID.ObjectId;
                }

                if (SaveNeeded)
                {
                    PartitionItemManager.Instance.SaveItem(ItemPartition);
                }
            }


            // Remove unused/deleted Partition
            ToBeDeleted.Clear();

            // Any partition item under the panel whose ObjectId is not an ItemID in
            // ElencoPartizioni is queued for deletion.
            var PartitionItems = PartitionItemManager.Instance.GetItems(CurrentSecurityPanel);
            foreach (var itemPartition in PartitionItems)
            {
                var foundItem = CurrentSystem.ElencoPartizioni.Find(X => X.ItemID.Equals(itemPartition.FQID.ObjectId));
                if (foundItem == null)
                {
                    ToBeDeleted.Add(itemPartition);
                }
            }

            foreach (var Item in ToBeDeleted)
            {
                Logger.Log(Logger.LogMsgType.Info, $"Removing Partition \"{Item.Name}\"");
                PartitionItemManager.Instance.DeleteItem(Item);
            }
        }

        /// <summary>
        /// Update Scenario details and create/update/delete Scenario item
        /// </summary>
        /// <param name="Wsock"></param>
        /// <param name="CurrentSystem"></param>
        /// <param name="CurrentSecurityPanel"></param>
        public static void Scenario(KS_WSOCK Wsock,
                                    SecuritySystem CurrentSystem,
                                    VideoOS.Platform.Item CurrentSecurityPanel)
        {
            // Same scheme again for scenarios, driven by CurrentSystem.ElencoScenari; the read
            // result is used only for the empty test.
            var ScenarioNow = Wsock.ReadScenariosProgram();
            if (ScenarioNow == null || ScenarioNow.Length == 0)        // No more Scenario exists
            {
                CurrentSystem.ElencoScenari.Clear();
                var Items = ScenarioItemManager.Instance.GetItems(CurrentSecurityPanel);
                foreach (var Item in Items)
                {
                    Logger.Log(Logger.LogMsgType.Info, $"Removing Scenario \"{Item.Name}\"");
                    ScenarioItemManager.Instance.DeleteItem(Item);
                }
                return;
            }

            // Snapshot of the scenario items before any are created in the loop below.
            var ItemNow = ScenarioItemManager.Instance.GetItems(CurrentSecurityPanel);
            foreach (Scenario UpdatedScenario in CurrentSystem.ElencoScenari)
            {
                bool SaveNeeded = false;
                var ItemScenario = ItemNow.Find(X => X.FQID.ObjectId.Equals(UpdatedScenario.ItemID));
                if (ItemScenario == null)
                {
                    // Create item if not exists
                    ItemScenario = ScenarioItemManager.Instance.CreateItem(CurrentSecurityPanel, UpdatedScenario.Description);
                    SaveNeeded = true;
                }

                if (ItemScenario.Name.Equals(UpdatedScenario.Description) == false)
                {
                    SaveNeeded = true;
                    ItemScenario.Name = UpdatedScenario.Description;
                }

                if (ItemScenario.Properties["SystemID"].Equals(CurrentSystem.ID.ToString()) == false)
                {
                    SaveNeeded |= true;
                    ItemScenario.Properties["SystemID"] = CurrentSystem.ID.ToString();
                }

                if (ItemScenario.Properties["KS_ID"].Equals(UpdatedScenario.Config.KS_ID) == false)
                {
                    SaveNeeded = true;
                    ItemScenario.Properties["KS_ID"] = UpdatedScenario.Config.KS_ID;
                }

                // Keeps entry and item linked by ObjectId, which both the lookup on the next call
                // and the removal pass rely on.
                if (UpdatedScenario.ItemID.Equals(ItemScenario.FQID.ObjectId) == false)
                {
                    SaveNeeded = true;
                    UpdatedScenario.ItemID = ItemScenario.FQID.ObjectId;
                }

                if (SaveNeeded)
                {
                    ScenarioItemManager.Instance.SaveItem(ItemScenario);
                }
            }

            // Remove unused/deleted Scenario
            ToBeDeleted.Clear();

            // Fresh fetch so the scenario items created above are present and matched by their
            // written-back ItemID.
            var ScenarioItems = ScenarioItemManager.Instance.GetItems(CurrentSecurityPanel);
            foreach (var itemScenario in ScenarioItems)
            {
                var foundItem = CurrentSystem.ElencoScenari.Find(X => X.ItemID.Equals(itemScenario.FQID.ObjectId));
                if (foundItem == null)
                {
                    ToBeDeleted.Add(itemScenario);
                }
            }

            // Each removal is logged with the item name before DeleteItem is called.
            foreach (var Item in ToBeDeleted)
            {
                Logger.Log(Logger.LogMsgType.Info, $"Removing Scenario \"{Item.Name}\"");
                ScenarioItemManager.Instance.DeleteItem(Item);
            }
        }


        /// <summary>
        /// Update Peripheral details
        /// </summary>
        /// <param name="Wsock"></param>
        /// <param name="CurrentSystem"></param>
        public static void Peripheral(KS_WSOCK Wsock,
                                    SecuritySystem CurrentSystem)
        {
            // The list is emptied before the read, and the read result is tested but not stored
            // here, so ElencoPeriferiche ends empty whether or not peripherals are reported.
            CurrentSystem.ElencoPeriferiche.Clear();
            var PeripheralNow = Wsock.ReadAllPeripheralProgram();
            // Unlike the other methods, this one touches no VideoOS items, so an empty result only
            // clears the list again.
            if (PeripheralNow == null || PeripheralNow.Count == 0)       // No more peripheral exists
            {
                CurrentSystem.ElencoPeriferiche.Clear();
            }           
        }
    }
}
