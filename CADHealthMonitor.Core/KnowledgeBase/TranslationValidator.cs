/*
 * Checks a data folder's problem list and locale files for missing translations, and can write a
 * JSON template of the gaps. Validate reads the problem ids from problems.json and the "ui" key
 * names from Locales/en.json. It passes both to ValidateLanguage for each of five fixed language
 * codes and collects one LanguageValidation per code in a ValidationReport.
 * GenerateTranslationTemplate runs a fresh Validate and turns one language's missing problem ids
 * into a placeholder file. The only state kept between calls is the data folder path set at
 * construction, so every call reads the files again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace CADHealthMonitor.Core.KnowledgeBase
{
    /// <summary>
    /// مدقق الترجمة - Translation Validator
    /// يتحقق من اكتمال الترجمات وتجهيز الملفات
    /// </summary>
    public class TranslationValidator
    {
        /// <summary>
        /// Folder holding problems.json and a Locales subfolder; every path this class reads is
        /// built from it.
        /// </summary>
        private readonly string _dataPath;

        /// <summary>
        /// Defaults to a Data folder beside the running application's base directory.
        /// </summary>
        public TranslationValidator()
        {
            _dataPath = Path.Combine(AppContext.BaseDirectory, "Data");
        }

        /// <summary>
        /// Takes the folder as given without checking it, so a bad path shows up later as "not
        /// found" errors.
        /// </summary>
        public TranslationValidator(string dataPath)
        {
            _dataPath = dataPath;
        }

        /// <summary>
        /// التحقق من اكتمال الترجمات
        /// </summary>
        public ValidationReport Validate()
        {
            // With no problems.json the report carries one error and an empty Languages map.
            // Otherwise parsing problems.json is not guarded: malformed JSON, a missing "problems"
            // array or an entry without "id" throws to the caller.
            var report = new ValidationReport();
            
            // قراءة المشاكل
            var problemsPath = Path.Combine(_dataPath, "problems.json");
            if (!File.Exists(problemsPath))
            {
                report.Errors.Add("problems.json not found");
                return report;
            }

            using var problemsDoc = JsonDocument.Parse(File.ReadAllText(problemsPath));
            var allProblems = problemsDoc.RootElement.GetProperty("problems");
            // This is a list, not a set, so a repeated id counts twice in TotalProblems and in the
            // missing lists.
            var problemIds = new List<string>();
            
            foreach (var problem in allProblems.EnumerateArray())
            {
                problemIds.Add(problem.GetProperty("id").GetString()!);
            }
            
            report.TotalProblems = problemIds.Count;

            // قراءة UI keys من الملف الإنجليزي (المرجع)
            var enPath = Path.Combine(_dataPath, "Locales", "en.json");
            // GetUIKeys swallows read and parse failures, so a missing or broken en.json gives an
            // empty reference set. Every language then reports 0% UI completion and no missing UI
            // keys.
            var referenceUIKeys = GetUIKeys(enPath);
            report.ReferenceUIKeys = referenceUIKeys.Count;

            // فحص كل لغة
            foreach (var lang in new[] { "ar", "en", "de", "es", "ja" })
            {
                // en is also checked against itself, so its missing UI list is empty whenever its
                // file parses.
                var langReport = ValidateLanguage(lang, problemIds, referenceUIKeys);
                report.Languages[lang] = langReport;
            }

            return report;
        }

        /// <summary>
        /// توليد ملف ترجمة فارغ للإكمال
        /// </summary>
        public string GenerateTranslationTemplate(string language, string? outputPath = null)
        {
            // Returns null when the code is not one of the five validated languages or when
            // nothing is missing. A language whose file is absent or not valid JSON also has an
            // empty missing list, so it yields null rather than a template.
            var report = Validate();
            
            if (!report.Languages.ContainsKey(language))
                return null;

            var langReport = report.Languages[language];
            
            if (!langReport.MissingProblemTranslations.Any())
                return null; // Nothing to generate

            // إنشاء template
            var template = new Dictionary<string, object>
            {
                ["language"] = language,
                ["generated_at"] = DateTime.Now.ToString("yyyy-MM-dd"),
                ["note"] = "Fill in the translations below. Each problem needs: title, description, actions[]",
                ["translations"] = new Dictionary<string, object>()
            };

            // Cast back so the loop can fill the nested map that the serializer writes under
            // "translations".
            var translations = (Dictionary<string, object>)template["translations"];
            
            // Limit to first 50 missing for manageability
            foreach (var problemId in langReport.MissingProblemTranslations.Take(50))
            {
                // Ids are taken in problems.json order, so these are the earliest missing ones.
                // For example, a 120-id gap needs three rounds of translating and regenerating
                // (50, 50, 20) to cover it all.
                translations[problemId] = new Dictionary<string, object>
                {
                    ["title"] = $"[TODO: Translate {problemId}]",
                    ["description"] = "[TODO]",
                    ["actions"] = new List<string> { "[TODO: Action 1]" }
                };
            }

            var json = JsonSerializer.Serialize(template, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });

            // Without a path, the file goes to the user's desktop as
            // translation_template_<code>.json.
            outputPath ??= Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                $"translation_template_{language}.json"
            );

            // Overwrites any existing file at that path.
            File.WriteAllText(outputPath, json, System.Text.Encoding.UTF8);
            
            return outputPath;
        }

        /// <summary>
        /// Compares one locale file against the problem ids and the reference UI keys. Any
        /// exception after the existence check is caught and reported as a parse error, including
        /// one from a "translations" value or entry that is not a JSON object. Counts set before
        /// the failure are kept.
        /// </summary>
        private LanguageValidation ValidateLanguage(string lang, List<string> allProblemIds, HashSet<string> referenceUIKeys)
        {
            var validation = new LanguageValidation { Language = lang };
            
            var langPath = Path.Combine(_dataPath, "Locales", $"{lang}.json");
            if (!File.Exists(langPath))
            {
                validation.Errors.Add($"File not found: {lang}.json");
                return validation;
            }

            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(langPath));
                var root = doc.RootElement;

                // فحص UI keys
                var langKeys = GetUIKeys(langPath);
                validation.UIKeysCount = langKeys.Count;
                // Set difference: only reference keys absent here are listed, and keys present
                // only in this locale are ignored.
                validation.MissingUIKeys = referenceUIKeys.Except(langKeys).ToList();

                // فحص problem translations
                if (root.TryGetProperty("translations", out var translations))
                {
                    // Ids are counted from property names, so entries for ids not in problems.json
                    // still raise TranslatedProblems. The printed ratio can then exceed the total.
                    var translatedIds = new HashSet<string>();
                    
                    foreach (var problem in translations.EnumerateObject())
                    {
                        translatedIds.Add(problem.Name);
                        
                        // Check if it has required fields
                        var p = problem.Value;
                        // Only "title" is checked; description and actions are not. An entry
                        // without a title still counts as translated.
                        if (!p.TryGetProperty("title", out _))
                            validation.Warnings.Add($"{problem.Name}: missing 'title'");
                    }
                    
                    validation.TranslatedProblems = translatedIds.Count;
                    // Keeps problems.json order, which the template generator depends on for its
                    // first-50 cut.
                    validation.MissingProblemTranslations = allProblemIds.Where(id => !translatedIds.Contains(id)).ToList();
                }
                else
                {
                    validation.TranslatedProblems = 0;
                    validation.MissingProblemTranslations = allProblemIds.ToList();
                }

                // Only keys of en.json count, so extra keys don't raise the figure. The cast
                // truncates: 37 of 40 keys gives 92.5, reported as 92.
                validation.UICompletionPercent = referenceUIKeys.Count > 0 
                    ? (int)((double)(referenceUIKeys.Count - validation.MissingUIKeys.Count) / referenceUIKeys.Count * 100) 
                    : 0;
                // Only ids of problems.json count, not translations of ids no longer there. With 0
                // problems it reports 0, not 100.
                validation.ProblemCompletionPercent = allProblemIds.Count > 0 
                    ? (int)((double)(allProblemIds.Count - validation.MissingProblemTranslations.Count) / allProblemIds.Count * 100) 
                    : 0;
            }
            catch (Exception ex)
            {
                validation.Errors.Add($"Parse error: {ex.Message}");
            }

            return validation;
        }

        /// <summary>
        /// Returns the property names of the root "ui" object. A missing file, bad JSON, or an
        /// absent or non-object "ui" all give an empty set rather than an error.
        /// </summary>
        private HashSet<string> GetUIKeys(string filePath)
        {
            var keys = new HashSet<string>();
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(filePath));
                if (doc.RootElement.TryGetProperty("ui", out var ui))
                {
                    foreach (var prop in ui.EnumerateObject())
                        keys.Add(prop.Name);
                }
            }
            catch { }
            return keys;
        }
    }

    /// <summary>
    /// Result of Validate. Errors holds only problems with problems.json itself, while each
    /// language's own errors live in its LanguageValidation.
    /// </summary>
    public class ValidationReport
    {
        public int TotalProblems { get; set; }
        public int ReferenceUIKeys { get; set; }
        public Dictionary<string, LanguageValidation> Languages { get; set; } = new();
        public List<string> Errors { get; set; } = new();

        /// <summary>
        /// Prints one block per validated language. The report's own Errors list is not included,
        /// so a missing problems.json shows only zero totals.
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== Translation Validation Report ===");
            sb.AppendLine($"Total problems: {TotalProblems}");
            sb.AppendLine($"Reference UI keys: {ReferenceUIKeys}");
            sb.AppendLine();
            
            foreach (var (lang, report) in Languages)
            {
                sb.AppendLine($"--- {lang.ToUpper()} ---");
                sb.AppendLine($"  UI: {report.UICompletionPercent}% ({report.UIKeysCount} keys)");
                // The denominator is the report's TotalProblems, so 45 translated of 60 ids reads
                // 45/60.
                sb.AppendLine($"  Problems: {report.ProblemCompletionPercent}% ({report.TranslatedProblems}/{TotalProblems})");
                sb.AppendLine($"  Missing UI keys: {report.MissingUIKeys.Count}");
                sb.AppendLine($"  Missing problems: {report.MissingProblemTranslations.Count}");
                if (report.Warnings.Any()) sb.AppendLine($"  Warnings: {report.Warnings.Count}");
                if (report.Errors.Any()) sb.AppendLine($"  Errors: {string.Join(", ", report.Errors)}");
            }
            
            return sb.ToString();
        }
    }

    /// <summary>
    /// Per-language result. When the locale file is missing or not valid JSON, the counts stay 0
    /// and the missing lists stay empty, so zeros here do not by themselves mean a complete or
    /// empty translation.
    /// </summary>
    public class LanguageValidation
    {
        public string Language { get; set; }
        public int UIKeysCount { get; set; }
        public int UICompletionPercent { get; set; }
        public int TranslatedProblems { get; set; }
        public int ProblemCompletionPercent { get; set; }
        public List<string> MissingUIKeys { get; set; } = new();
        public List<string> MissingProblemTranslations { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
        public List<string> Errors { get; set; } = new();
    }
}
