/*
 * Adds an "Info" toolbar button to the workspace defined alongside. The plugin's Init limits where
 * the button appears, and each toolbar request gets a new instance. Activating that instance opens
 * an InfoForm modally.
 */
using System;
using System.Collections.Generic;
using CalroVan.Common;
using VideoOS.Platform;
using VideoOS.Platform.Client;

namespace CalroVan.Client
{
    class KSWorkSpaceToolbarPluginInstance : WorkSpaceToolbarPluginInstance
    {
        public KSWorkSpaceToolbarPluginInstance() : base()
        {            
        }

        public override void Init(Item window)
        {
            Title = "Info";
        }

        public override void Activate()
        {
            // ShowDialog blocks until the form closes, and the using block then disposes it, so
            // each click builds a new form.
            using (InfoForm form = new InfoForm())
            {
                form.ShowDialog();
            }
        }

        public override void Close()
        {            
        }
    }

    class KSWorkSpaceToolbarPlugin : WorkSpaceToolbarPlugin
    {
        public KSWorkSpaceToolbarPlugin() : base()
        {            
        }

        public override Guid Id => KSDefinition.KSWorkSpaceToolbarPluginId;

        public override string Name => "Info KS - lares 4.0";

        public override void Init()
        {
            // Only the KS workspace gets this button, and only in the Normal state; it is left out
            // of other workspace states.
            WorkSpaceToolbarPlaceDefinition.WorkSpaceIds = new List<Guid>
            {
                KSDefinition.KSWorkSpacePluginId
            };
            WorkSpaceToolbarPlaceDefinition.WorkSpaceStates = new List<WorkSpaceState>
            {
                WorkSpaceState.Normal
            };
        }

        public override void Close()
        {
        }

        public override WorkSpaceToolbarPluginInstance GenerateWorkSpaceToolbarPluginInstance()
        {
            return new KSWorkSpaceToolbarPluginInstance();
        }
    }
}
