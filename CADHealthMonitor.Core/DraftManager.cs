using System;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace CADHealthMonitor.Core
{
    /// <summary>
    /// Manages user input drafts for preservation between sessions
    /// </summary>
    public class DraftManager : IDisposable
    {
        private readonly string _draftFilePath;
        /// <summary>
        /// The callback runs on a pool thread while Update runs on the caller's, and there is no
        /// lock; a save writes the draft it began with and leaves a newer one to be saved.
        /// </summary>
        private Timer? _autoSaveTimer;
        private string? _lastSavedContent;
        private DraftData? _currentDraft;
        private bool _isDirty;

        /// <summary>
        /// Initialize draft manager
        /// </summary>
        public DraftManager()
        {
            var appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CADHealthMonitor"
            );

            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }

            _draftFilePath = Path.Combine(appDataPath, "draft.json");

            // Auto-save every 10 seconds
            _autoSaveTimer = new Timer(_ => AutoSave(), null, 
                TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// Update the current draft data
        /// </summary>
        public void Update(string? userDescription, string? selectedProduct = null)
        {
            // Each call replaces the whole draft, so omitting selectedProduct clears the previous
            // one.
            _currentDraft = new DraftData
            {
                UserDescription = userDescription,
                SelectedProduct = selectedProduct,
                LastModified = DateTime.Now
            };
            _isDirty = true;
        }

        /// <summary>
        /// Load draft from file
        /// </summary>
        public DraftData? Load()
        {
            try
            {
                if (!File.Exists(_draftFilePath))
                {
                    return null;
                }

                var json = File.ReadAllText(_draftFilePath);
                var draft = JsonSerializer.Deserialize<DraftData>(json);

                // Only return if less than 24 hours old
                if (draft != null && draft.LastModified > DateTime.Now.AddHours(-24))
                {
                    Logger.Info("Draft loaded from previous session");
                    return draft;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Clear draft after successful submission
        /// </summary>
        public void Clear()
        {
            _currentDraft = null;
            _isDirty = false;

            try
            {
                if (File.Exists(_draftFilePath))
                {
                    File.Delete(_draftFilePath);
                }
            }
            catch { }
        }

        /// <summary>
        /// Force save now
        /// </summary>
        public void SaveNow()
        {
            AutoSave();
        }

        private void AutoSave()
        {
            // Nothing is written until Update has been called since the last successful save.
            var draft = _currentDraft;
            if (!_isDirty || draft == null) return;

            // Don't save empty drafts; one emptied by the user removes the draft saved before.
            if (string.IsNullOrWhiteSpace(draft.UserDescription))
            {
                try { File.Delete(_draftFilePath); } catch { }
                return;
            }

            try
            {
                var json = JsonSerializer.Serialize(draft, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                // Only write if content changed
                if (json == _lastSavedContent)
                {
                    return;
                }

                File.WriteAllText(_draftFilePath, json);
                _lastSavedContent = json;
                _isDirty = _currentDraft != draft;
            }
            catch { }
        }

        public void Dispose()
        {
            // A final save runs before the timer is disposed so the last edit is not lost on
            // shutdown; a tick already in flight can still run concurrently.
            AutoSave();
            _autoSaveTimer?.Dispose();
        }
    }

    /// <summary>
    /// Draft data model
    /// </summary>
    public class DraftData
    {
        public string? UserDescription { get; set; }
        public string? SelectedProduct { get; set; }
        public DateTime LastModified { get; set; }
    }
}
