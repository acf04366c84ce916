/*
 * Supplies German, Spanish and Japanese text for report problems and actions. Per-problem titles,
 * descriptions and action lists come from a {lang}.json file that LoadLanguage finds through
 * FindJsonFile, parses once and keeps in a shared cache guarded by a lock, and every getter goes
 * through that cache. Generic action strings are instead matched by substring against a
 * per-language table built in code. A missing file, a missing entry or an unknown language yields
 * null rather than an exception.
 */
using System.Reflection;
using System.Text.Json;

namespace CADHealthMonitor.Core.Reports
{
    /// <summary>
    /// Loads problem/action translations from external JSON (.NET 8 compatible).
    /// </summary>
    public static class ProblemTranslations
    {
        /// <summary>
        /// Maps a language code to its parsed data, or to null once a load has failed or found no
        /// file, so a missing or broken file is not tried again for the life of the process.
        /// </summary>
        private static readonly Dictionary<string, LanguageData> _cache = new();
        /// <summary>
        /// Guards every read and write of _cache, and file lookup and JSON parsing run while it is
        /// held.
        /// </summary>
        private static readonly object _lock = new();
        /// <summary>
        /// Only HasLanguage consults this set; GetTitle, GetDescription and GetActions will try to
        /// load any code they are given.
        /// </summary>
        private static readonly HashSet<string> _supportedLangs = new() { "de", "es", "ja" };

        /// <summary>
        /// Parsed form of one {lang}.json, with Problems keyed by problem id and Actions filled
        /// from the top-level "actions" object.
        /// </summary>
        private class LanguageData
        {
            public Dictionary<string, ProblemEntry> Problems { get; set; }
            public Dictionary<string, string> Actions { get; set; }
        }

        /// <summary>
        /// One entry under "problems"; after loading, Actions is a list, empty when the JSON has no
        /// "actions" array, while Title and Description stay null when their properties are absent.
        /// </summary>
        private class ProblemEntry
        {
            public string Title { get; set; }
            public string Description { get; set; }
            public List<string> Actions { get; set; }
        }

        /// <summary>
        /// Returns true if the language is supported and its {lang}.json translation file could be loaded.
        /// </summary>
        public static bool HasLanguage(string lang)
        {
            // For example, HasLanguage("fr") returns false even if an fr.json file exists.
            if (!_supportedLangs.Contains(lang)) return false;
            // This first call may trigger the file search and parse, and its result is cached
            // either way.
            return LoadLanguage(lang) != null;
        }

        public static string GetTitle(string problemId, string lang)
        {
            // Comparing with true folds a language that failed to load, a null Problems and an
            // unknown id into the same null return.
            if (LoadLanguage(lang)?.Problems?.TryGetValue(problemId, out var e) == true)
                return e.Title;
            return null;
        }

        public static string GetDescription(string problemId, string lang)
        {
            if (LoadLanguage(lang)?.Problems?.TryGetValue(problemId, out var e) == true)
                return e.Description;
            return null;
        }

        public static List<string> GetActions(string problemId, string lang)
        {
            // Returns the cached list itself, so a caller that modifies it changes what later
            // calls return.
            if (LoadLanguage(lang)?.Problems?.TryGetValue(problemId, out var e) == true)
                return e.Actions;
            return null;
        }

        /// <summary>
        /// Translates a generic action string (e.g. "Save a safe copy immediately")
        /// using the hardcoded common-action dictionary per language.
        /// </summary>
        public static string TranslateAction(string arTitle, string enTitle, string lang)
        {
            // Only the English text drives the lookup; null or empty input gives null.
            if (string.IsNullOrEmpty(enTitle)) return null;

            // The keys are lowercased on the next comparison too, so matching ignores case and
            // surrounding spaces.
            var enLower = enTitle.Trim().ToLowerInvariant();
            // The table is rebuilt on every call; for a language outside the switch it is empty,
            // so the loop never runs and null is returned.
            foreach (var kv in GetCommonActions(lang))
            {
                // A key matches when it appears anywhere in the text, and the first match the
                // dictionary enumerates wins. Example: "  Restart AutoCAD now" with "de" becomes
                // "restart autocad now", which contains "restart autocad" and returns "AutoCAD neu
                // starten".
                if (enLower.Contains(kv.Key.ToLowerInvariant()))
                    return kv.Value;
            }
            return null;
        }

        private static Dictionary<string, string> GetCommonActions(string lang)
        {
            // Each supported language uses the same twenty English keys, and any other code gets
            // an empty table.
            return lang switch
            {
                "de" => new Dictionary<string, string>
                {
                    ["save a safe copy"]              = "Sichere Kopie sofort speichern",
                    ["save backup"]                   = "Sicherungskopie speichern",
                    ["restart the application every 4 hours"] = "Alle 4 Stunden neu starten",
                    ["restart the application"]       = "Anwendung neu starten",
                    ["restart autocad"]               = "AutoCAD neu starten",
                    ["restart revit"]                 = "Revit neu starten",
                    ["restart civil 3d"]              = "Civil 3D neu starten",
                    ["restart inventor"]              = "Inventor neu starten",
                    ["rebuild data"]                  = "Daten neu aufbauen",
                    ["run recover"]                   = "RECOVER-Befehl ausführen",
                    ["run audit"]                     = "Audit ausführen",
                    ["save regularly"]                = "Regelmäßig speichern",
                    ["save your work every"]          = "Arbeit alle 30 Minuten speichern",
                    ["check data integrity"]          = "Datenintegrität prüfen",
                    ["update drivers"]                = "Treiber aktualisieren",
                    ["check for updates"]             = "Nach Updates suchen",
                    ["reduce complexity"]             = "Komplexität reduzieren",
                    ["purge unused"]                  = "Unbenutzte Elemente bereinigen",
                    ["compact the model"]             = "Modell komprimieren",
                    ["optimize settings"]             = "Einstellungen optimieren",
                },
                "es" => new Dictionary<string, string>
                {
                    ["save a safe copy"]              = "Guardar copia segura inmediatamente",
                    ["save backup"]                   = "Guardar copia de seguridad",
                    ["restart the application every 4 hours"] = "Reiniciar cada 4 horas",
                    ["restart the application"]       = "Reiniciar la aplicación",
                    ["restart autocad"]               = "Reiniciar AutoCAD",
                    ["restart revit"]                 = "Reiniciar Revit",
                    ["restart civil 3d"]              = "Reiniciar Civil 3D",
                    ["restart inventor"]              = "Reiniciar Inventor",
                    ["rebuild data"]                  = "Reconstruir datos",
                    ["run recover"]                   = "Ejecutar comando RECOVER",
                    ["run audit"]                     = "Ejecutar auditoría",
                    ["save regularly"]                = "Guardar periódicamente",
                    ["save your work every"]          = "Guardar trabajo cada 30 minutos",
                    ["check data integrity"]          = "Verificar integridad de datos",
                    ["update drivers"]                = "Actualizar controladores",
                    ["check for updates"]             = "Buscar actualizaciones",
                    ["reduce complexity"]             = "Reducir complejidad",
                    ["purge unused"]                  = "Purgar elementos no usados",
                    ["compact the model"]             = "Comprimir el modelo",
                    ["optimize settings"]             = "Optimizar configuración",
                },
                "ja" => new Dictionary<string, string>
                {
                    ["save a safe copy"]              = "安全なコピーをすぐに保存",
                    ["save backup"]                   = "バックアップを保存",
                    ["restart the application every 4 hours"] = "4時間ごとに再起動",
                    ["restart the application"]       = "アプリケーションを再起動",
                    ["restart autocad"]               = "AutoCADを再起動",
                    ["restart revit"]                 = "Revitを再起動",
                    ["restart civil 3d"]              = "Civil 3Dを再起動",
                    ["restart inventor"]              = "Inventorを再起動",
                    ["rebuild data"]                  = "データを再構築",
                    ["run recover"]                   = "RECOVERコマンドを実行",
                    ["run audit"]                     = "監査を実行",
                    ["save regularly"]                = "定期的に保存",
                    ["save your work every"]          = "30分ごとに作業を保存",
                    ["check data integrity"]          = "データ整合性を確認",
                    ["update drivers"]                = "ドライバーを更新",
                    ["check for updates"]             = "アップデートを確認",
                    ["reduce complexity"]             = "複雑さを軽減",
                    ["purge unused"]                  = "未使用の要素をパージ",
                    ["compact the model"]             = "モデルを圧縮",
                    ["optimize settings"]             = "設定を最適化",
                },
                _ => new Dictionary<string, string> { }
            };
        }

        private static LanguageData LoadLanguage(string lang)
        {
            lock (_lock)
            {
                // A cached null counts as a hit, which is what stops repeated searches for a
                // missing file.
                if (_cache.TryGetValue(lang, out var cached)) return cached;

                try
                {
                    var filePath = FindJsonFile(lang);
                    if (filePath == null)
                    {
                        Logger.Warning($"Translation file not found: {lang}.json");
                        _cache[lang] = null;
                        return null;
                    }

                    // Both the read and the parse sit inside the try, so an I/O error or malformed
                    // JSON goes to the catch below.
                    using var doc = JsonDocument.Parse(File.ReadAllText(filePath));
                    var data = new LanguageData
                    {
                        Problems = new Dictionary<string, ProblemEntry>(),
                        Actions = new Dictionary<string, string>()
                    };

                    // A file with no "problems" property still loads successfully with an empty
                    // dictionary and is cached as data, not null.
                    if (doc.RootElement.TryGetProperty("problems", out var problems))
                    {
                        // EnumerateObject throws if "problems" is not an object, which makes the
                        // whole language fail rather than just this section.
                        foreach (var probProp in problems.EnumerateObject())
                        {
                            var entry = new ProblemEntry();
                            // GetString throws when the value is neither a string nor null, again
                            // failing the whole file.
                            if (probProp.Value.TryGetProperty("title", out var t))
                                entry.Title = t.GetString();
                            if (probProp.Value.TryGetProperty("description", out var d))
                                entry.Description = d.GetString();
                            entry.Actions = new List<string>();
                            // EnumerateArray likewise throws when "actions" is not an array.
                            if (probProp.Value.TryGetProperty("actions", out var acts))
                                foreach (var act in acts.EnumerateArray())
                                    entry.Actions.Add(act.GetString());
                            // If the same id occurs twice, the later entry replaces the earlier
                            // one.
                            data.Problems[probProp.Name] = entry;
                        }
                    }

                    // The top-level "actions" object fills data.Actions, and each value must be a
                    // string or null.
                    if (doc.RootElement.TryGetProperty("actions", out var actions))
                        foreach (var act in actions.EnumerateObject())
                            data.Actions[act.Name] = act.Value.GetString();

                    _cache[lang] = data;
                    // The count can be zero, so this message also appears for a file with no
                    // problem entries.
                    Logger.Info($"Loaded {data.Problems.Count} problem translations from {filePath}");
                    return data;
                }
                catch (Exception ex)
                {
                    // Any exception from reading, parsing or type mismatches is logged and the
                    // language is cached as null.
                    Logger.Error($"Failed to load {lang}.json", ex);
                    _cache[lang] = null;
                    return null;
                }
            }
        }

        /// <summary>
        /// Search multiple locations — next to the EXE, in the current
        /// directory, and finally as an embedded resource.
        /// </summary>
        private static string FindJsonFile(string lang)
        {
            var fileName = $"{lang}.json";

            // Candidates are checked in this order and the first existing path is returned, so a
            // file under Translations next to the executable beats one in the current directory.
            foreach (var candidate in new[]
            {
                Path.Combine(AppContext.BaseDirectory, "Translations", fileName),
                Path.Combine(AppContext.BaseDirectory, "translations", fileName),
                Path.Combine(AppContext.BaseDirectory, "Lang", fileName),
                Path.Combine(AppContext.BaseDirectory, fileName),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Translations", fileName),
                Path.Combine(Directory.GetCurrentDirectory(), "Translations", fileName),
                Path.Combine(Directory.GetCurrentDirectory(), fileName),
            })
            {
                if (File.Exists(candidate)) return candidate;
            }

            // Last resort: embedded resource compiled into the EXE
            try
            {
                var asm = Assembly.GetEntryAssembly();
                if (asm != null)
                {
                    // Takes the first resource whose name ends with the file name, ignoring case,
                    // so a resource named with a namespace prefix ending in ".de.json" matches
                    // "de.json".
                    var resName = Array.Find(asm.GetManifestResourceNames(),
                        r => r.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
                    if (resName != null)
                    {
                        using var stream = asm.GetManifestResourceStream(resName);
                        if (stream != null)
                        {
                            // The resource is copied to a fixed temp path so LoadLanguage can read
                            // it like any other file, and a later extraction for the same language
                            // overwrites it.
                            var temp = Path.Combine(Path.GetTempPath(), "ahm_" + fileName);
                            // The using declaration disposes the stream when the method returns,
                            // so the copy is flushed and closed before the caller reads the path.
                            using var fs = File.Create(temp);
                            stream.CopyTo(fs);
                            return temp;
                        }
                    }
                }
            }
            catch { /* Embedded resource lookup is optional */ }

            // Reached when no path exists and no resource matches or extraction failed;
            // LoadLanguage then logs a warning and caches null.
            return null;
        }
    }
}
