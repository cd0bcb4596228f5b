/*
 * Reads the appSettings section of the configuration file that belongs to the plugin assembly and
 * returns its entries. Any failure is logged as an error and returns null instead of a list.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.Collections.Generic;

namespace CalroVan
{
    public static class PluginConfiguration
    {
        public static List<Dictionary<string, string>> ReadAppConfig()
        {
            AppSettingsSection appConfigSetting;

            try
            {
                String filePath = Assembly.GetExecutingAssembly().Location;

                // Given an assembly path, OpenExeConfiguration loads the .config file named after
                // it, e.g. Plugin.dll.config.
                Configuration configuration =
                    ConfigurationManager.OpenExeConfiguration(filePath);

                appConfigSetting =
                    (AppSettingsSection)configuration.GetSection("appSettings");
            }
            catch (Exception exc)
            {
                Logger.Log(Logger.LogMsgType.Error, "Error Reading Configuration File: " + exc.Message);
                return null;
            }

            // Each key becomes its own one-entry dictionary, in AllKeys order; an empty section
            // gives an empty list, not null.
            List<Dictionary<string, string>> rcList = new List<Dictionary<string, string>>();
            try
            {
                String cValue = String.Empty;

                foreach (string cParam in appConfigSetting.Settings.AllKeys)
                {
                    cValue = appConfigSetting.Settings[cParam].Value;
                    rcList.Add(new Dictionary<string, string>()
                    {
                        { cParam, cValue }
                    });
                }
            }
            catch (ConfigurationErrorsException exc)
            {
                Logger.Log(Logger.LogMsgType.Error, "Error Reading Configuration Parameters: " + exc.Message);
                return null;
            }

            return rcList;
        }
    }
}
