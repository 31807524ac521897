using System;
using System.Dynamic;
using System.IO;
using System.Security.Principal;
using Newtonsoft.Json;

namespace Tekla.Warehouse.Common
{
	/// <summary>
	/// Simple settings class.
	/// </summary>
	public static class Settings
    {
        /// <summary>
        /// Path where local content collections are stored.
        /// </summary>
        private static readonly string LocalContentCollectionsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tekla", "Tekla Warehouse");

        /// <summary>
        /// LocalSettings path in AppData\Local, or the temp path when running as the system account.
        /// </summary>
        private static readonly string LocalSettingsPath;

        /// <summary>
        /// CommonSettings path in the common documents folder.
        /// </summary>
        private static readonly string CommonSettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "Tekla", "Warehouse");

        /// <summary>
        /// settings.json containing all key/values
        /// </summary>
        private static readonly string SettingsFile;

        /// <summary>
        /// TempPath as Temp folder under the common settings path
        /// </summary>
        private static readonly string TempPath;

        /// <summary>
        /// Service port number.
        /// </summary>
        private static int servicePort;
        /// <summary>
        /// Local site port number.
        /// </summary>
        private static int localSitePort;
        /// <summary>
        /// Local site content file name.
        /// </summary>
        private static string localSiteContent;
        /// <summary>
        /// Log file path and name.
        /// </summary>
        private static string logFile;

        /// <summary>
        /// Static constructor.
        /// </summary>
        static Settings()
        {
            // Determine (once) if we can use local as normal or if we are running as Local System and need to use the temp path to store user independent files
			LocalSettingsPath = IsLocalSystemAccount() ? Path.GetTempPath() : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tekla", "Warehouse");

            // Temp path under the common settings path
            TempPath = Path.Combine(CommonSettingsPath, "Temp");

			// This is settings.json where we have our actual port and site settings saved
		    SettingsFile = Path.Combine(CommonSettingsPath, "settings.json");
        }

        /// <summary>
        /// Path depending on account - If Local System, returns Temp, otherwise a settings path in Local App Data.
        /// 
        /// ---
        /// This is used to store user specific files so that system account, PM User and any other user will not access the same file at the same time
        /// </summary>
        /// <returns>Local configuration path.</returns>
        public static string GetLocalConfigurationPath()
        {
            return LocalSettingsPath;
        }

        /// <summary>
        /// Common settings path is always in the common documents folder.
        /// </summary>
        /// <returns>Common configuration path.</returns>
        public static string GetCommonConfigurationPath()
        {
            return CommonSettingsPath;
        }

        /// <summary>
        /// Path where local content collections are stored.
        /// </summary>
        /// <returns>Path where local content collections are stored.</returns>
        public static string GetLocalContentCollectionsPath()
        {
            return LocalContentCollectionsPath;
        }

        /// <summary>
        /// Path to TEMP
        /// </summary>
        /// <returns>Path to the temp folder under the common settings path.</returns>
        public static string GetTempPath()
        {
            return TempPath;
        }

		/// <summary>
		/// Setter
		/// </summary>
		/// <param name="key">Key to value.</param>
		/// <param name="value">Value for key.</param>
		public static void SetValue(string key, object value)
        {
            // This loads the file, so the other stored values are kept, then updates memory and
            // writes the file; the value is not checked here. The next GetValue rereads the file
            // and resets out of range ports to their defaults.
            try
            {
                GetValue(key);

                switch (key)
                {
                    case "ServicePort":
                        // A value of the wrong type throws an InvalidCastException here, which the
                        // catch swallows, so the field keeps its old value and nothing is saved.
                        servicePort = (int)value;
                        break;
                    case "LocalSitePort":
                        localSitePort = (int)value;
                        break;
                    case "LocalSiteContent":
                        localSiteContent = (string)value;
                        break;
                    case "LogFile":
                        logFile = (string)value;
                        break;
                }

                // Write settings.json file each time the setter is called
                Save();
            }
            catch (Exception)
            {
                // We could have an exception if settings are not readable or port numbers are the wrong type (just in case)
            }
        }

        /// <summary>
        /// Getter
        /// </summary>
        /// <param name="key">Key</param>
        public static object GetValue(string key)
        {
            // Every call rereads settings.json, so edits made to the file by another process are
            // picked up on the next read.
            bool settingsChanged = false;

            try
            {
                // Common settings are located in the common documents folder - settings.json contains ports and local content settings
                if (!Directory.Exists(CommonSettingsPath))
                {
                    Directory.CreateDirectory(CommonSettingsPath);
                }

                // A missing file, unreadable JSON or a missing or wrongly typed key lands in the
                // catch below and marks the settings for rewrite; fields read before the failure
                // keep their new values, the rest keep what they held in memory.
                dynamic settings = JsonConvert.DeserializeObject(File.ReadAllText(SettingsFile));
                servicePort = settings.servicePort;
                localSitePort = settings.localSitePort;
                localSiteContent = settings.localSiteContent;
                logFile = settings.logFile;
            }
            catch
            {
                // Forces a save even when every value passes the checks below, so a missing or
                // corrupt file is recreated from the values in memory.
                settingsChanged = true;
            }

            // Fix common errors
            if (servicePort <= 0 || servicePort >= 65535)
            {
                // Restore default port number and save settings file
                servicePort = 8091;
                settingsChanged = true;
            }

            // Same rule as the service port: zero, negative values and 65535 or above are
            // replaced, so 65535 itself is treated as invalid.
            if (localSitePort <= 0 || localSitePort >= 65535)
            {
                // Restore default port number and save settings file
                localSitePort = 8092;
                settingsChanged = true;
            }

            // A null, empty or blank name falls back to the default content package. The log file
            // has no such check and may stay null.
            if (string.IsNullOrWhiteSpace(localSiteContent))
            {
                // If site content property is invalid, recreate settings file by using local_site.zip
                localSiteContent = "local_site.zip";
                settingsChanged = true;
            }

            // Save only after all as otherwise we will nuke the old stuff and keep only the last (overwrite) saved settings
            if (settingsChanged)
            {
                Save();
            }

            // Since we just uses a readonly version of the Setting.json and existing keys, lets return the actual port/strings from memory since we parsed them fully in the beginning of this function
            switch (key)
            {
                case "ServicePort":
                    return servicePort;
                case "LocalSitePort":
                    return localSitePort;
                case "LocalSiteContent":
                    return localSiteContent;
                case "LogFile":
                    return logFile;
                // Unknown keys return null only after the file has been read and, if needed,
                // repaired.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Saves the current settings to the settings file.
        /// </summary>
        private static void Save()
        {
            try
            {
                if (!Directory.Exists(CommonSettingsPath))
                {
                    Directory.CreateDirectory(CommonSettingsPath);
                }

                // An ExpandoObject serializes as a plain JSON object whose property names match
                // the keys GetValue reads back.
                dynamic settings = new ExpandoObject();
                settings.servicePort = servicePort;
                settings.localSitePort = localSitePort;
                settings.localSiteContent = localSiteContent;
                settings.logFile = logFile;
                var json = JsonConvert.SerializeObject(settings, Formatting.Indented, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
                // The whole file is overwritten with all four fields on each save, so every key is
                // always rewritten together.
                File.WriteAllText(SettingsFile, json);
            }
            catch (Exception)
            {
                // Saving is best effort
            }
        }

        /// <summary>
        /// Determines if we are running as Local system (service) or not.
        /// </summary>
        /// <returns>True / false.</returns>
        private static bool IsLocalSystemAccount()
        {
            bool isLocalSystemAccount = false;

            try
            {
                // Run under the system account, local settings go to the temp path, so that
                // account, other service users and signed-in users do not share one file.
                using (WindowsIdentity user = WindowsIdentity.GetCurrent())
                {
                    isLocalSystemAccount = user.IsSystem;
                }
            }
            catch
            {
                // Should not happen but just in case
            }

            return isLocalSystemAccount;
        }
	}
}
