using System;
using System.Windows.Forms;
using VideoOS.Platform.Admin;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;
using System.Xml;
using System.IO;



namespace CalroVan.Admin
{
    public class MCToolsOptionDialogPlugin : ToolsOptionsDialogPlugin
    {
        private MCToolsOptionDialogUserControl OptionTabUserControl;        
        private string _SelectedTime = string.Empty;
        private string EventRetentionFile;

        public override ToolsOptionsDialogUserControl GenerateUserControl()
        {
            EventRetentionFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + "KS_Data" + Path.DirectorySeparatorChar + "KS_Retention.dat";
            if (File.Exists(EventRetentionFile))
            {
                try
                {
                    string[] lines = File.ReadAllLines(EventRetentionFile);
                    if (!String.IsNullOrEmpty(lines[0]))
                        _SelectedTime = lines[0];
                }
                catch (Exception)
                {

                }
            }
            OptionTabUserControl = new MCToolsOptionDialogUserControl(); 
            OptionTabUserControl.SelectedOption = _SelectedTime;
            OptionTabUserControl.Init();
            return OptionTabUserControl;
        }

        /// <summary>
        /// Allow any new tabs to save any unsaved changes.
        /// </summary>
        /// <returns>True if ok to close dialog - false if not ok to close dialog</returns>
        public override bool SaveChanges()
        {
            if (OptionTabUserControl == null)
            {
                return true;
            }

            if (!OptionTabUserControl.SelectedOption.Equals(_SelectedTime))
            {
                try
                {
                    File.WriteAllText(EventRetentionFile, OptionTabUserControl.SelectedOption + Environment.NewLine);
                }
                catch (Exception)
                {
                    // Not saved: the dialog stays open.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Initialize ToolsOptionsDialogPlugin (called before showing dialog box)
        /// </summary>
        public override void Init()
        {
            
        }

        /// <summary>
        /// Close ToolsOptionsDialogPlugin and make sure all threads is destroyed - a kind of destructor
        /// </summary>
        public override void Close()
        {
            
        }

        /// <summary>
        /// Show help for this dialog tab.
        /// </summary>
        /// <returns>true if help were shown - false if no help is available</returns>
        public override bool ShowHelp()
        {
            return true;
        }

        /// <summary>
        /// Name used for label when shown in list of dialog tabs
        /// </summary>
        public override string Name => "VALSANO - lares 4.0";

        /// <summary>
        /// Id used to identify this dialog tab - must conform to UniqueID
        /// </summary>
        public override Guid Id => KSDefinition.MCToolsOptionDialogPluginId;

        #region Internal methods

        internal static XmlElement ToXml(string key, string value)
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement root = xmlDoc.CreateElement("root");
            xmlDoc.AppendChild(root);
            XmlElement stateElement = xmlDoc.CreateElement(key);
            stateElement.InnerText = value;
            root.AppendChild(stateElement);
            return root;
        }

        internal static String GetInnerText(XmlNode xmlNode, string defaultValue)
        {
            if (xmlNode != null)
            {
                return xmlNode.InnerText;
            }

            return defaultValue;
        }

        #endregion
    }
}
