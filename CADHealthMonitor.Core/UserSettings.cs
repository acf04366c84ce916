using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace CADHealthMonitor.Core
{
    /// <summary>
    /// User settings that persist between application sessions
    /// </summary>
    public class UserSettings
    {
        /// <summary>
        /// Set once in the static constructor; a failure creating the folder there makes every
        /// later use of UserSettings throw a TypeInitializationException.
        /// </summary>
        private static readonly string SettingsFilePath;
        private static UserSettings? _instance;
        private static readonly object _lock = new();

        static UserSettings()
        {
            var appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CADHealthMonitor"
            );

            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }

            SettingsFilePath = Path.Combine(appDataPath, "settings.json");
        }

        /// <summary>
        /// Singleton instance
        /// </summary>
        public static UserSettings Current
        {
            get
            {
                // Checked again under the lock so two first readers do not both load the file.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        _instance ??= Load();
                    }
                }
                // An instance obtained here keeps working after ResetToDefaults, but it is no
                // longer the one Current returns.
                return _instance;
            }
        }

        #region Startup Settings

        /// <summary>
        /// Start application when Windows starts
        /// </summary>
        public bool StartWithWindows { get; set; } = false;

        /// <summary>
        /// Minimize to system tray when closing
        /// </summary>
        public bool MinimizeToTray { get; set; } = false;

        #endregion

        #region General Settings

        /// <summary>
        /// Application language
        /// </summary>
        public string Language { get; set; } = "ar";

        /// <summary>
        /// Theme preference
        /// </summary>
        public string Theme { get; set; } = "Dark";

        /// <summary>
        /// Default days back filter
        /// </summary>
        public int DefaultDaysBack { get; set; } = 30;

        /// <summary>
        /// Preferred report format
        /// </summary>
        public string PreferredReportFormat { get; set; } = "Html";

        #endregion

        #region Report Settings

        /// <summary>
        /// Default report output folder
        /// </summary>
        public string ReportOutputFolder { get; set; } = "";

        /// <summary>
        /// Automatically open report after generation
        /// </summary>
        public bool AutoOpenReport { get; set; } = true;

        #endregion

        #region Monitoring Settings

        /// <summary>
        /// Enable background monitoring
        /// </summary>
        public bool BackgroundMonitoring { get; set; } = false;

        /// <summary>
        /// Monitoring check interval in minutes
        /// </summary>
        public int MonitorIntervalMinutes { get; set; } = 30;

        /// <summary>
        /// Show notifications for critical issues
        /// </summary>
        public bool ShowNotifications { get; set; } = true;

        #endregion

        #region Advanced Settings

        /// <summary>
        /// Custom log file paths to check
        /// </summary>
        public List<string> CustomLogPaths { get; set; } = new List<string>();

        /// <summary>
        /// Enable verbose logging
        /// </summary>
        public bool VerboseLogging { get; set; } = false;

        /// <summary>
        /// Log retention days
        /// </summary>
        public int LogRetentionDays { get; set; } = 14;

        #endregion

        #region Last State

        /// <summary>
        /// Last selected product
        /// </summary>
        public string LastSelectedProduct { get; set; } = "";

        /// <summary>
        /// Last window size
        /// </summary>
        public WindowSize? LastWindowSize { get; set; } = new WindowSize();

        #endregion

        #region Load/Save

        private static UserSettings Load()
        {
            try
            {
                if (File.Exists(SettingsFilePath))
                {
                    var json = File.ReadAllText(SettingsFilePath);
                    // Properties absent from the file keep their initialiser defaults, so older
                    // settings files still load.
                    var settings = JsonSerializer.Deserialize<UserSettings>(json);
                    if (settings != null)
                    {
                        Logger.Info("User settings loaded");
                        return settings;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to load settings", ex);
            }

            Logger.Info("Using default settings");
            // A missing, empty or corrupt file yields defaults; the bad file is left in place
            // until the next Save overwrites it.
            return new UserSettings();
        }

        /// <summary>
        /// Save settings to disk
        /// </summary>
        public void Save()
        {
            try
            {
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };

                // Null values are omitted, so a null LastWindowSize is not written and comes back
                // as a new WindowSize on the next load.
                var json = JsonSerializer.Serialize(this, options);
                File.WriteAllText(SettingsFilePath, json);
                Logger.Info("Settings saved");
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to save settings", ex);
            }
        }

        /// <summary>
        /// Reset to defaults
        /// </summary>
        public void ResetToDefaults()
        {
            // Called on any instance, it always replaces the shared Current instance and
            // immediately overwrites the file with defaults.
            lock (_lock)
            {
                _instance = new UserSettings();
                _instance.Save();
            }
        }

        /// <summary>
        /// Get report output path or default
        /// </summary>
        public string GetReportOutputPath()
        {
            // A configured folder that no longer exists falls back silently to the user's
            // Documents folder.
            if (!string.IsNullOrEmpty(ReportOutputFolder) && Directory.Exists(ReportOutputFolder))
            {
                return ReportOutputFolder;
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        #endregion
    }
}
