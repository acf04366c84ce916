/*
 * Replaces the installed problems.json with an update file, but only after checks: the file is
 * parsed with the loader's JSON options, it must hold at least one problem, and every problem
 * needs a non-blank id and a product that names an AutodeskProduct member. The previous file is
 * first copied to problems.json.bak. Each outcome returns a result whose message is an Arabic line
 * followed by an English one, and a KnowledgeBaseLoader reads the new file on its next
 * LoadDatabase call.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using CADHealthMonitor.Core.Models;

namespace CADHealthMonitor.Core.KnowledgeBase
{
    /// <summary>
    /// محدّث قاعدة المعرفة - Knowledge Base Updater
    /// يتحقق من ملف التحديث ثم يستبدل problems.json مع الاحتفاظ بنسخة احتياطية
    /// </summary>
    public class KnowledgeBaseUpdater
    {
        private readonly string _dataPath;

        public KnowledgeBaseUpdater()
        {
            _dataPath = Path.Combine(AppContext.BaseDirectory, "Data");
        }

        public KnowledgeBaseUpdater(string dataPath)
        {
            _dataPath = dataPath;
        }

        /// <summary>
        /// تثبيت ملف تحديث - a file that fails the checks leaves the installed one unchanged.
        /// </summary>
        public KnowledgeBaseUpdateResult InstallUpdate(string filePath)
        {
            ProblemsDatabase? update;
            try
            {
                // These are the loader's own options, so a file that passes here is read the same
                // way there; a missing file or invalid JSON lands in the catch.
                update = JsonSerializer.Deserialize<ProblemsDatabase>(File.ReadAllText(filePath), KnowledgeBaseLoader.JsonOptions);
            }
            catch (Exception ex)
            {
                return Failed($"تعذرت قراءة ملف التحديث: {ex.Message}", $"The update file could not be read: {ex.Message}");
            }

            // A file that holds only the JSON literal null deserialises to null and is rejected
            // here too.
            if (update?.Problems == null || update.Problems.Count == 0)
                return Failed("ملف التحديث لا يحتوي على مشاكل", "The update file contains no problems");

            var products = Enum.GetNames<AutodeskProduct>();
            // Product must equal an enum name exactly, as the loader compares it with
            // product.ToString(); the index becomes 1-based in the message, so a bad third entry
            // is reported as problem 3.
            var invalid = update.Problems.FindIndex(p => p == null || string.IsNullOrWhiteSpace(p.Id) || !products.Contains(p.Product));
            if (invalid >= 0)
                return Failed($"المشكلة رقم {invalid + 1} بدون معرّف أو منتج صحيح", $"Problem {invalid + 1} has no id or no valid product");

            var target = Path.Combine(_dataPath, "problems.json");
            try
            {
                // Only one backup is kept, because an earlier .bak is overwritten; if this copy
                // fails, problems.json is still untouched.
                if (File.Exists(target))
                    File.Copy(target, target + ".bak", true);
                // The checked file's own bytes are copied, not a re-serialised object, so the
                // loader reads exactly what was validated.
                File.Copy(filePath, target, true);
            }
            catch (Exception ex)
            {
                return Failed($"تعذر تثبيت التحديث: {ex.Message}", $"The update could not be installed: {ex.Message}");
            }

            Logger.Info($"Knowledge base updated to {update.Version}: {update.Problems.Count} problems");
            return new KnowledgeBaseUpdateResult
            {
                Success = true,
                Message = $"تم تحديث قاعدة المعرفة إلى الإصدار {update.Version} ({update.Problems.Count} مشكلة)\n" +
                          $"Knowledge base updated to version {update.Version} ({update.Problems.Count} problems)"
            };
        }

        /// <summary>
        /// The English text goes to the log, and the caller gets both languages joined by a
        /// newline.
        /// </summary>
        private static KnowledgeBaseUpdateResult Failed(string message, string messageEn)
        {
            Logger.Warning($"Knowledge base update rejected: {messageEn}");
            return new KnowledgeBaseUpdateResult { Success = false, Message = $"{message}\n{messageEn}" };
        }
    }

    public class KnowledgeBaseUpdateResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = null!;
    }
}
