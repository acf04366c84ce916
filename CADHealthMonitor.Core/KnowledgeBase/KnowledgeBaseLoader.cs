using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CADHealthMonitor.Core.Models;

namespace CADHealthMonitor.Core.KnowledgeBase
{
    /// <summary>
    /// محمل قاعدة المعرفة - Knowledge Base Loader
    /// يقرأ المشاكل المعروفة (problems.json) وترجماتها (Locales/{lang}.json)
    /// </summary>
    public class KnowledgeBaseLoader
    {
        internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        private readonly string _dataPath;
        private ProblemsDatabase _database = new();
        private readonly Dictionary<string, Dictionary<string, ProblemTranslation>> _translations = new();

        public KnowledgeBaseLoader()
        {
            _dataPath = Path.Combine(AppContext.BaseDirectory, "Data");
        }

        public KnowledgeBaseLoader(string dataPath)
        {
            _dataPath = dataPath;
        }

        /// <summary>
        /// تحميل قاعدة المشاكل - a missing or broken file leaves the database empty and is logged.
        /// </summary>
        public void LoadDatabase()
        {
            var path = Path.Combine(_dataPath, "problems.json");
            try
            {
                _database = JsonSerializer.Deserialize<ProblemsDatabase>(File.ReadAllText(path), JsonOptions) ?? new ProblemsDatabase();
                Logger.Info($"Knowledge base {_database.Version} loaded: {_database.Problems.Count} problems");
            }
            catch (Exception ex)
            {
                _database = new ProblemsDatabase();
                Logger.Error($"Failed to load knowledge base: {path}", ex);
            }
        }

        /// <summary>
        /// تحميل ترجمات لغة - a missing or broken file leaves that language empty and is logged.
        /// </summary>
        public void LoadTranslations(string lang)
        {
            var path = Path.Combine(_dataPath, "Locales", $"{lang}.json");
            try
            {
                var file = JsonSerializer.Deserialize<TranslationFile>(File.ReadAllText(path), JsonOptions);
                var translations = file?.Translations ?? new Dictionary<string, ProblemTranslation>();
                foreach (var (id, translation) in translations)
                    translation.Id = id;
                _translations[lang] = translations;
                Logger.Info($"Loaded {translations.Count} problem translations for '{lang}'");
            }
            catch (Exception ex)
            {
                _translations[lang] = new Dictionary<string, ProblemTranslation>();
                Logger.Error($"Failed to load translations: {path}", ex);
            }
        }

        /// <summary>
        /// مشاكل المنتج بترتيب الملف - the order decides which problem takes a shared indicator.
        /// </summary>
        public List<Problem> GetProductProblems(AutodeskProduct product)
        {
            return _database.Problems.Where(p => p.Product == product.ToString()).ToList();
        }

        public ProblemTranslation? GetTranslation(string problemId, string lang)
        {
            if (_translations.TryGetValue(lang, out var translations) &&
                translations.TryGetValue(problemId, out var translation))
                return translation;
            return null;
        }
    }
}
