/*
 * Turns a free-text problem description, in Arabic or English, into weighted keyword hits, then
 * scores how well the detected log issues and the session context support those hits. A static
 * keyword table drives both steps, and the static constructor extends it once when the type loads.
 * AnalyzeUserInput scans the normalized text against each definition's patterns and builds a
 * UserDescription. CompareWithDetectedIssues takes that description and looks for each keyword's
 * log indicators in the issues' matched patterns, then in their knowledge-base indicators, then in
 * session context. The matched share of total weight, plus a small context bonus, becomes a 0–98
 * score that is mapped to a MatchLevel and to Arabic and English summaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CADHealthMonitor.Core.Models;

namespace CADHealthMonitor.Core.TextAnalysis
{
    /// <summary>
    /// محلل الوصف النصي - يستخرج الكلمات المفتاحية ويربطها بالسجلات
    /// </summary>
    public class TextAnalyzer
    {
        // تعريف الكلمات المفتاحية والأنماط
        private static readonly List<KeywordDefinition> Keywords = new()
        {
            // ========== توقف/انهيار ==========
            new KeywordDefinition
            {
                // Each definition groups Arabic patterns, English patterns, a category, a weight
                // and the log indicators that would confirm it. Order matters because
                // AnalyzeUserInput scans definitions in list order, and its English duplicate test
                // only looks at keywords already extracted. A definition yields at most one
                // keyword per analysis. Its weight is what CompareWithDetectedIssues adds to the
                // total, and to the matched share when confirmed.
                Patterns = new[] { "يقفل", "بيقفل", "يتوقف", "بيوقف", "يطفي", "يقف", "يغلق", "بيغلق", "ينهار", "بينهار" },
                PatternsEn = new[] { "crash", "crashes", "close", "closes", "stop", "stops", "freeze", "freezes", "hang", "hangs", "shut down", "shutdown" },
                Category = KeywordCategory.Crash,
                Weight = 3,
                LogIndicators = new[] { "FATAL", "ERROR", "EXCEPTION", "terminated", "shutdown", "Access Violation", "crash", "unhandled" }
            },
            new KeywordDefinition
            {
                Patterns = new[] { "فجأة", "فجاه", "بشكل مفاجئ" },
                PatternsEn = new[] { "suddenly", "unexpected", "unexpectedly", "abrupt", "abruptly" },
                Category = KeywordCategory.Crash,
                Weight = 2,
                LogIndicators = new[] { "unexpected", "abrupt", "sudden" }
            },
            new KeywordDefinition
            {
                Patterns = new[] { "يعلق", "بيعلق", "يهنج", "بيهنج", "لا يستجيب", "مش بيستجيب" },
                PatternsEn = new[] { "hang", "hangs", "hanging", "not responding", "frozen", "stuck" },
                Category = KeywordCategory.Crash,
                Weight = 3,
                LogIndicators = new[] { "timeout", "not responding", "deadlock", "freeze", "hung" }
            },
            
            // ========== بطء/تعليق ==========
            new KeywordDefinition
            {
                Patterns = new[] { "بطيء", "بطيئ", "ثقيل", "متأخر", "بطئ", "لاج" },
                PatternsEn = new[] { "slow", "lag", "laggy", "sluggish", "delay", "delayed" },
                Category = KeywordCategory.Performance,
                Weight = 2,
                LogIndicators = new[] { "slow", "timeout", "delay", "performance", "long operation" }
            },
            new KeywordDefinition
            {
                Patterns = new[] { "يأخذ وقت", "بياخد وقت", "وقت طويل" },
                PatternsEn = new[] { "takes long", "takes time", "long time" },
                Category = KeywordCategory.Performance,
                Weight = 2,
                LogIndicators = new[] { "long operation", "timeout exceeded", "slow" }
            },
            
            // ========== ملفات ==========
            new KeywordDefinition
            {
                Patterns = new[] { "ملف كبير", "مشروع كبير", "حجم كبير", "ملف ضخم" },
                PatternsEn = new[] { "large file", "big file", "huge file", "large project", "big project" },
                Category = KeywordCategory.File,
                Weight = 2,
                LogIndicators = new[] { "size", "memory", "large", "MB", "GB" }
            },
            new KeywordDefinition
            {
                Patterns = new[] { "ملف تالف", "ملف خربان", "ملف فاسد" },
                PatternsEn = new[] { "corrupt", "corrupted", "damaged", "broken file" },
                Category = KeywordCategory.File,
                Weight = 3,
                LogIndicators = new[] { "corrupt", "invalid", "damaged", "error reading" }
            },
            new KeywordDefinition
            {
                Patterns = new[] { "لا يفتح", "مش بيفتح", "ما يفتح" },
                PatternsEn = new[] { "won't open", "can't open", "doesn't open", "failed to open" },
                Category = KeywordCategory.File,
                Weight = 2,
                LogIndicators = new[] { "open failed", "load error", "cannot open", "failed to load" }
            },
            new KeywordDefinition
            {
                Patterns = new[] { "لا يحفظ", "مش بيحفظ", "ما يحفظ", "فشل الحفظ" },
                PatternsEn = new[] { "won't save", "can't save", "doesn't save", "save failed" },
                Category = KeywordCategory.File,
                Weight = 3,
                LogIndicators = new[] { "save failed", "write error", "cannot save", "access denied" }
            },
            
            // ========== مراجع/عناصر ==========
            new KeywordDefinition
            {
                Patterns = new[] { "مراجع خارجية", "اكسريف", "xref", "مرجع خارجي" },
                PatternsEn = new[] { "xref", "external reference", "external ref" },
                Category = KeywordCategory.Product,
                Weight = 2,
                LogIndicators = new[] { "XREF", "external reference", "unresolved", "reference" }
            },
            new KeywordDefinition
            {
                Patterns = new[] { "بلوكات", "بلوك", "كتل" },
                PatternsEn = new[] { "block", "blocks" },
                Category = KeywordCategory.Product,
                Weight = 1,
                LogIndicators = new[] { "block", "insert", "BLOCK" }
            },
            new KeywordDefinition
            {
                Patterns = new[] { "طبقات", "ليرات", "طبقة" },
                PatternsEn = new[] { "layer", "layers" },
                Category = KeywordCategory.Product,
                Weight = 1,
                LogIndicators = new[] { "layer", "LAYER" }
            },
            new KeywordDefinition
            {
                Patterns = new[] { "طباعة", "بلوت", "طابعة" },
                PatternsEn = new[] { "print", "plot", "printer" },
                Category = KeywordCategory.Product,
                Weight = 2,
                LogIndicators = new[] { "plot", "print", "spooler", "printer" }
            },
            new KeywordDefinition
            {
                Patterns = new[] { "هاتش", "تظليل" },
                PatternsEn = new[] { "hatch", "pattern" },
                Category = KeywordCategory.Product,
                Weight = 1,
                LogIndicators = new[] { "hatch", "pattern", "boundary" }
            },
            // ========== Revit Specific ==========
            new KeywordDefinition
            {
                Patterns = new[] { "عائلات", "فاميلي", "عائلة" },
                PatternsEn = new[] { "family", "families" },
                Category = KeywordCategory.Product,
                Weight = 2,
                LogIndicators = new[] { "family", "load family", "Family" }
            },
            new KeywordDefinition
            {
                Patterns = new[] { "مزامنة", "سينك", "تزامن" },
                PatternsEn = new[] { "sync", "synchronize", "synchronization" },
                Category = KeywordCategory.Product,
                Weight = 2,
                LogIndicators = new[] { "sync", "central model", "worksharing" }
            },
            new KeywordDefinition
            {
                Patterns = new[] { "نموذج مركزي", "سنترال" },
                PatternsEn = new[] { "central model", "central" },
                Category = KeywordCategory.Product,
                Weight = 2,
                LogIndicators = new[] { "central", "workshared", "Central Model" }
            },
            
            // ========== Civil 3D Specific ==========
            new KeywordDefinition
            {
                Patterns = new[] { "سطح", "سيرفس" },
                PatternsEn = new[] { "surface", "tin" },
                Category = KeywordCategory.Product,
                Weight = 2,
                LogIndicators = new[] { "surface", "TIN", "triangulation" }
            },
            new KeywordDefinition
            {
                Patterns = new[] { "محور", "الاينمنت", "محاور" },
                PatternsEn = new[] { "alignment", "alignments" },
                Category = KeywordCategory.Product,
                Weight = 2,
                LogIndicators = new[] { "alignment", "station", "Alignment" }
            },
            new KeywordDefinition
            {
                Patterns = new[] { "كوريدور", "ممر" },
                PatternsEn = new[] { "corridor" },
                Category = KeywordCategory.Product,
                Weight = 2,
                LogIndicators = new[] { "corridor", "region", "Corridor" }
            },
            
            // ========== AutoCAD Mechanical ==========
            new KeywordDefinition
            {
                Patterns = new[] { "تجميع", "اسمبلي" },
                PatternsEn = new[] { "assembly" },
                Category = KeywordCategory.Product,
                Weight = 2,
                LogIndicators = new[] { "assembly", "constraint", "Assembly" }
            },
            new KeywordDefinition
            {
                Patterns = new[] { "جزء", "بارت" },
                PatternsEn = new[] { "part" },
                Category = KeywordCategory.Product,
                Weight = 1,
                LogIndicators = new[] { "part", "feature", "Part" }
            },

            // ========== نظام ==========
            new KeywordDefinition
            {
                Patterns = new[] { "ذاكرة", "رام", "ميموري" },
                PatternsEn = new[] { "memory", "ram", "out of memory" },
                Category = KeywordCategory.System,
                Weight = 2,
                LogIndicators = new[] { "memory", "out of memory", "allocation", "Memory" }
            },
            new KeywordDefinition
            {
                Patterns = new[] { "كرت الشاشة", "جرافيك", "gpu" },
                PatternsEn = new[] { "graphics", "gpu", "display", "video card" },
                Category = KeywordCategory.System,
                Weight = 2,
                LogIndicators = new[] { "GPU", "display driver", "TDR", "graphics", "OpenGL", "DirectX" }
            },
            new KeywordDefinition
            {
                Patterns = new[] { "بلجن", "إضافة", "ادد ان" },
                PatternsEn = new[] { "plugin", "add-in", "addon", "extension" },
                Category = KeywordCategory.System,
                Weight = 2,
                LogIndicators = new[] { "add-in", "plugin", "extension", "load failed", "addon" }
            },
            new KeywordDefinition
            {
                Patterns = new[] { "تحديث", "ابديت" },
                PatternsEn = new[] { "update", "upgrade" },
                Category = KeywordCategory.System,
                Weight = 1,
                LogIndicators = new[] { "update", "version", "upgrade" }
            },
            
            // ========== توقيت ==========
            new KeywordDefinition
            {
                Patterns = new[] { "من الصبح", "طول اليوم", "ساعات طويلة", "شغال كتير" },
                PatternsEn = new[] { "all day", "since morning", "long time", "hours", "long session" },
                Category = KeywordCategory.Timing,
                Weight = 1,
                LogIndicators = new[] { "session", "duration", "uptime" }
            },
            new KeywordDefinition
            {
                Patterns = new[] { "كل ما افتح", "كل مرة", "دايما" },
                PatternsEn = new[] { "every time", "always", "whenever" },
                Category = KeywordCategory.Timing,
                Weight = 1,
                LogIndicators = new[] { "frequent", "recurring", "repeated" }
            },
            new KeywordDefinition
            {
                Patterns = new[] { "أحيانا", "مرات", "ساعات" },
                PatternsEn = new[] { "sometimes", "occasionally", "intermittent" },
                Category = KeywordCategory.Timing,
                Weight = 1,
                LogIndicators = new[] { "intermittent", "occasional" }
            },
            new KeywordDefinition
            {
                Patterns = new[] { "بعد التحديث", "بعد الابديت" },
                PatternsEn = new[] { "after update", "after upgrade" },
                Category = KeywordCategory.Timing,
                Weight = 1,
                LogIndicators = new[] { "version", "update", "upgrade" }
            },
            new KeywordDefinition
            {
                Patterns = new[] { "عند الفتح", "لما بفتح", "وقت الفتح" },
                PatternsEn = new[] { "when opening", "on open", "while opening" },
                Category = KeywordCategory.File,
                Weight = 1,
                LogIndicators = new[] { "open", "load", "initialize" }
            },
            new KeywordDefinition
            {
                Patterns = new[] { "عند الحفظ", "لما بحفظ", "وقت الحفظ" },
                PatternsEn = new[] { "when saving", "on save", "while saving" },
                Category = KeywordCategory.File,
                Weight = 2,
                LogIndicators = new[] { "save", "write", "commit" }
            },
            new KeywordDefinition
            {
                Patterns = new[] { "عند الطباعة", "لما بطبع" },
                PatternsEn = new[] { "when printing", "while printing", "on print" },
                Category = KeywordCategory.Product,
                Weight = 2,
                LogIndicators = new[] { "plot", "print", "spooler" }
            }
        };

        /// <summary>
        /// The extended keywords (dialect phrases and slang) join the built-in list, after it.
        /// </summary>
        static TextAnalyzer()
        {
            // Runs once before the type is first used, so the extended entries are scanned after
            // every built-in one. Each is copied into the private KeywordDefinition because the
            // list holds only that nested type.
            Keywords.AddRange(ExtendedKeywords.GetAll().Select(k => new KeywordDefinition
            {
                Patterns = k.Patterns,
                PatternsEn = k.PatternsEn,
                Category = k.Category,
                Weight = k.Weight,
                LogIndicators = k.LogIndicators
            }));
        }

        /// <summary>
        /// تحليل وصف المستخدم واستخلاص الكلمات المفتاحية
        /// </summary>
        public UserDescription? AnalyzeUserInput(string userText)
        {
            // Null, empty or whitespace-only input yields null rather than an empty description.
            // CompareWithDetectedIssues treats a null description as no description at all.
            if (string.IsNullOrWhiteSpace(userText))
                return null;
            
            // Only RawText is trimmed; matching and phrase lookup below use the untrimmed
            // userText. EnteredAt is local time.
            var description = new UserDescription
            {
                RawText = userText.Trim(),
                EnteredAt = DateTime.Now,
                ExtractedKeywords = new List<ExtractedKeyword>()
            };
            
            // تحويل النص للبحث (لكن نحتفظ بالنص الأصلي)
            var normalizedText = NormalizeText(userText);
            
            // البحث عن الكلمات المفتاحية
            foreach (var keyword in Keywords)
            {
                // Arabic patterns are normalized the same way as the input, so spelling variants
                // compare equal. The test is a plain substring check, so a pattern also hits
                // inside a longer word.
                foreach (var pattern in keyword.Patterns)
                {
                    // For example, the pattern فجأة normalizes to فجاه, so input written either
                    // way matches the same definition. The patterns are normalized again on every
                    // call.
                    if (normalizedText.Contains(NormalizeText(pattern)))
                    {
                        // The stored Keyword is the pattern as written in the table, not its
                        // normalized form. Each keyword gets its own copy of the indicator list.
                        description.ExtractedKeywords.Add(new ExtractedKeyword
                        {
                            Keyword = pattern,
                            OriginalPhrase = FindOriginalPhrase(userText, pattern),
                            Category = keyword.Category,
                            Weight = keyword.Weight,
                            LogIndicators = keyword.LogIndicators.ToList()
                        });
                        // Only the first Arabic pattern that hits is kept for this definition,
                        // even if several appear in the text.
                        break; // كلمة مفتاحية واحدة لكل مجموعة
                    }
                }
                
                // إضافة النسخة الإنجليزية أيضاً
                foreach (var pattern in keyword.PatternsEn)
                {
                    // English patterns are only lower-cased, which is enough because the other
                    // replacements in NormalizeText touch Arabic letters only. Being a substring
                    // test, "crash" matches both "crashes" and "crashed".
                    if (normalizedText.Contains(pattern.ToLowerInvariant()))
                    {
                        // تجنب التكرار
                        if (!description.ExtractedKeywords.Any(k => 
                            k.LogIndicators.SequenceEqual(keyword.LogIndicators)))
                        {
                            // The duplicate test compares indicator sequences, not definitions. It
                            // skips the English hit when this same definition already produced an
                            // Arabic hit. It also skips it when an earlier definition with an
                            // identical indicator array, in the same order, was extracted.
                            description.ExtractedKeywords.Add(new ExtractedKeyword
                            {
                                Keyword = pattern,
                                OriginalPhrase = FindOriginalPhrase(userText, pattern),
                                Category = keyword.Category,
                                Weight = keyword.Weight,
                                LogIndicators = keyword.LogIndicators.ToList()
                            });
                            // The break sits inside the duplicate check, so a skipped duplicate
                            // keeps the loop going. Every later pattern of the same definition
                            // then fails the same test, which leaves at most one English keyword
                            // per definition.
                            break;
                        }
                    }
                }
            }
            
            // بناء ملخص التفسير
            description.InterpretationSummary = GenerateInterpretationSummary(description.ExtractedKeywords);
            
            // Trace with the built-in entries: "it crashes suddenly when saving" yields "crash"
            // (Crash, weight 3), "suddenly" (Crash, 2) and "when saving" (File, 2). The summary
            // then names the crash and file categories.
            return description;
        }

        /// <summary>
        /// مقارنة وصف المستخدم مع النتائج المكتشفة
        /// </summary>
        public MatchResult CompareWithDetectedIssues(
            UserDescription userDescription,
            List<DetectedIssue> detectedIssues,
            SessionContext context)
        {
            // A missing or blank description scores 0 at level None with no items, so callers can
            // pass the null returned by AnalyzeUserInput directly.
            if (userDescription == null || string.IsNullOrWhiteSpace(userDescription.RawText))
            {
                return new MatchResult
                {
                    MatchScore = 0,
                    MatchLevel = MatchLevel.None,
                    MatchItems = new List<MatchItem>(),
                    SummaryText = "لم يتم إدخال وصف للمشكلة",
                    SummaryTextEn = "No problem description was provided"
                };
            }
            
            // Text with no recognised terms still returns one unmatched item, so the result always
            // has something to display.
            if (!userDescription.ExtractedKeywords.Any())
            {
                return new MatchResult
                {
                    MatchScore = 0,
                    MatchLevel = MatchLevel.None,
                    MatchItems = new List<MatchItem> 
                    { 
                        new MatchItem 
                        { 
                            // Texts longer than 50 characters are cut to their first 50 characters
                            // plus "...". Shorter texts are shown whole.
                            UserPhrase = userDescription.RawText.Length > 50 
                                ? userDescription.RawText.Substring(0, 50) + "..." 
                                : userDescription.RawText,
                            IsMatched = false,
                            DetectedEvidence = "لم يتم التعرف على مصطلحات تقنية"
                        } 
                    },
                    SummaryText = $"الوصف: \"{userDescription.RawText}\" - لم يتضمن كلمات تقنية معروفة",
                    SummaryTextEn = $"Description: \"{userDescription.RawText}\" - No known technical terms found"
                };
            }
            
            // One MatchItem is produced per extracted keyword, in extraction order.
            var matchItems = new List<MatchItem>();
            // Sums every extracted keyword's weight, matched or not, and serves as the score's
            // denominator.
            int totalWeight = 0;
            // Gains each keyword's weight at most once, from the first source that confirms it:
            // log evidence, the knowledge base or session context. It therefore never exceeds
            // totalWeight.
            int matchedWeight = 0;
            
            foreach (var keyword in userDescription.ExtractedKeywords)
            {
                totalWeight += keyword.Weight;
                // Starts unmatched with both evidence fields null. The null checks further down
                // rely on this to tell whether each source was found.
                var matchItem = new MatchItem
                {
                    UserPhrase = keyword.OriginalPhrase ?? keyword.Keyword,
                    Weight = keyword.Weight,
                    IsMatched = false,
                    LogEvidence = null,  // تجربة السجلات
                    KnowledgeBaseMatch = null  // المشاكل المعروفة
                };
                
                // البحث في السجلات
                foreach (var issue in detectedIssues)
                {
                    // Log search: the first issue whose MatchedPattern contains any of the
                    // keyword's indicators, ignoring case, is used. A null MatchedPattern makes
                    // the comparison not true, so that issue is skipped.
                    foreach (var indicator in keyword.LogIndicators)
                    {
                        if (issue.MatchedPattern?.Contains(indicator, StringComparison.OrdinalIgnoreCase) == true)
                        {
                            // Shows at most the first 50 characters of the matched pattern, always
                            // followed by "..." and the occurrence count, e.g. "✓ Access
                            // Violation... (4x)". MatchedPattern is known to be non-null here
                            // because Contains succeeded.
                            matchItem.LogEvidence = $"✓ {issue.MatchedPattern?.Substring(0, Math.Min(50, issue.MatchedPattern.Length))}... ({issue.OccurrenceCount}x)";
                            matchItem.IsMatched = true;
                            matchedWeight += keyword.Weight;
                            break;
                        }
                    }
                    // Leaves the issue loop once evidence is set, so only the first matching issue
                    // is reported.
                    if (matchItem.LogEvidence != null) break;
                }
                
                // البحث في النتائج (قاعدة المعرفة)
                foreach (var issue in detectedIssues)
                {
                    var problem = issue.Problem;
                    // The knowledge-base search runs whatever the log search found. An issue
                    // counts if any indicator of its Problem contains one of the keyword's log
                    // indicators, ignoring case. A missing Problem or Indicators list counts as no
                    // match.
                    bool indicatorsMatch = problem?.Indicators?.Any(i => 
                        keyword.LogIndicators.Any(li => i.Contains(li, StringComparison.OrdinalIgnoreCase))) == true;
                    if (indicatorsMatch)
                    {
                        // The translated title is preferred, with ProblemId used when there is no
                        // Translation or title.
                        matchItem.KnowledgeBaseMatch = $"✓ {issue.Translation?.Title ?? issue.ProblemId}";
                        // If the log search already matched, only the knowledge-base text is
                        // recorded and the weight is not added a second time.
                        if (matchItem.IsMatched) break;
                        matchItem.IsMatched = true;
                        matchedWeight += keyword.Weight;
                        break;
                    }
                }
                
                // if not found anything, explicitly mark as not found
                if (matchItem.LogEvidence == null)
                    matchItem.LogEvidence = "✗ لم يُعثر عليه";
                // After these defaults both evidence fields are non-null, holding either a hit or
                // the not-found marker.
                if (matchItem.KnowledgeBaseMatch == null)
                    matchItem.KnowledgeBaseMatch = "✗ لم يُعثر عليه";
                
                // إضافة النتيجة في الحقل الأساسي
                matchItem.DetectedEvidence = matchItem.LogEvidence;
                
                // التحقق من السياق
                if (!matchItem.IsMatched)
                {
                    // DetectedEvidence mirrors the log result, so it shows the not-found marker
                    // even when only the knowledge base matched. Context is consulted only for
                    // keywords neither search confirmed.
                    var contextMatch = CheckContextMatch(keyword, context);
                    if (contextMatch != null)
                    {
                        matchItem.IsMatched = true;
                        // A context hit replaces DetectedEvidence with a description of the
                        // context value, while LogEvidence and KnowledgeBaseMatch keep their
                        // not-found markers.
                        matchItem.DetectedEvidence = contextMatch;
                        matchedWeight += keyword.Weight;
                    }
                }
                
                // Items are added whether matched or not, so the summaries can report
                // matched/total counts.
                matchItems.Add(matchItem);
            }
            
            // حساب النسبة
            int matchScore = totalWeight > 0 ? (matchedWeight * 100 / totalWeight) : 0;
            
            // معاملة خاصة: لو السياق يدعم الوصف بقوة
            var contextBonus = CalculateContextBonus(userDescription, context);
            // The score is an integer percentage, truncated. For example, weights 3, 2 and 2 with
            // 3 and 2 matched give 500 / 7 = 71, and a 5-point context bonus raises it to 76
            // (Good). The cap keeps the final score at or below 98, even for a full match plus a
            // bonus.
            matchScore = Math.Min(98, matchScore + contextBonus);
            
            // The level and both summaries are derived from the same final, capped score.
            return new MatchResult
            {
                MatchScore = matchScore,
                MatchLevel = GetMatchLevel(matchScore),
                MatchItems = matchItems,
                SummaryText = GetMatchSummaryAr(matchScore, matchItems),
                SummaryTextEn = GetMatchSummaryEn(matchScore, matchItems)
            };
        }

        /// <summary>
        /// Produces a lower-cased form in which letter variants compare equal. It must be applied
        /// to both sides of a comparison, as AnalyzeUserInput and FindOriginalPhrase do.
        /// </summary>
        private string NormalizeText(string text)
        {
            // Null and empty input both give an empty string instead of throwing.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            
            // Invariant lower-casing keeps the result independent of the machine's culture. It
            // affects Latin text; the Arabic handling is done by the replacements below.
            text = text.ToLowerInvariant();
            
            // إزالة التشكيل
            text = System.Text.RegularExpressions.Regex.Replace(text, @"[\u064B-\u065F]", "");
            
            // توحيد الألف
            text = text.Replace("أ", "ا").Replace("إ", "ا").Replace("آ", "ا");
            
            // توحيد التاء المربوطة والهاء
            text = text.Replace("ة", "ه");
            
            // توحيد الياء
            text = text.Replace("ى", "ي");
            
            // Each replacement is one-for-one or a removal, so punctuation positions survive and
            // sentence splitting still lines up with the original text.
            return text;
        }

        /// <summary>
        /// Returns the first fragment of the input that contains the keyword, with normalization
        /// applied to both. Fragments are split on period, Arabic comma, Latin comma, exclamation
        /// mark and question mark, and trimmed. If no fragment contains the keyword, the keyword
        /// itself is returned, so the result is never null.
        /// </summary>
        private string? FindOriginalPhrase(string text, string keyword)
        {
            var phrases = text.Split(new[] { '.', '،', ',', '!', '?' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var phrase in phrases)
            {
                // Example: in "يعمل جيدا، لكنه بيقفل فجأة", the keyword بيقفل is found in the
                // second fragment, and "لكنه بيقفل فجأة" is returned.
                if (NormalizeText(phrase).Contains(NormalizeText(keyword)))
                    return phrase.Trim();
            }
            return keyword;
        }

        /// <summary>
        /// Builds the label text from the distinct categories present, joined with " + ".
        /// </summary>
        private string GenerateInterpretationSummary(List<ExtractedKeyword> keywords)
        {
            // An empty keyword list gives an empty summary.
            if (!keywords.Any()) return string.Empty;
            
            var categories = new List<string>();
            
            // Labels always appear in this fixed order, whatever order the keywords were found in,
            // and each category appears once.
            if (keywords.Any(k => k.Category == KeywordCategory.Crash))
                categories.Add("مشكلة توقف/انهيار");
            if (keywords.Any(k => k.Category == KeywordCategory.Performance))
                categories.Add("مشكلة أداء");
            if (keywords.Any(k => k.Category == KeywordCategory.File))
                categories.Add("مشكلة ملفات");
            if (keywords.Any(k => k.Category == KeywordCategory.Product))
                categories.Add("مشكلة خاصة بالمنتج");
            // Timing has no label, so a description with only timing keywords gets an empty
            // summary.
            if (keywords.Any(k => k.Category == KeywordCategory.System))
                categories.Add("مشكلة نظام");
            
            return string.Join(" + ", categories);
        }

        /// <summary>
        /// Applies four fixed rules in order. Each rule requires the keyword's category, an
        /// indicator containing a marker word (ignoring case) and a context value above a
        /// threshold. The first rule that fits returns a short description of that value; otherwise
        /// the result is null and the keyword stays unmatched.
        /// </summary>
        private string? CheckContextMatch(ExtractedKeyword keyword, SessionContext context)
        {
            // File مع Large File
            if (keyword.Category == KeywordCategory.File && 
                keyword.LogIndicators.Any(i => i.Contains("size", StringComparison.OrdinalIgnoreCase)) &&
                context.FileSizeMB > 500)
            {
                // Among the built-in entries, only the large-file definition has a "size"
                // indicator. Example: FileSizeMB of 750 produces the file-size text with 750; a
                // value of exactly 500 does not qualify.
                return $"حجم الملف: {context.FileSizeMB} MB";
            }
            
            // Timing مع Session االطويلة
            if (keyword.Category == KeywordCategory.Timing &&
                keyword.LogIndicators.Any(i => i.Contains("session", StringComparison.OrdinalIgnoreCase)) &&
                context.SessionMinutes > 360)
            {
                // Among the built-in entries, only the first timing definition carries "session".
                // Minutes are divided by 60 for the displayed hours.
                return $"مدة الجلسة: {context.SessionMinutes / 60} ساعات";
            }
            
            // Product مع XRef
            if (keyword.Category == KeywordCategory.Product &&
                keyword.LogIndicators.Any(i => i.Contains("XREF", StringComparison.OrdinalIgnoreCase)) &&
                context.XRefCount > 0)
            {
                // The marker check ignores case, so the indicator "XREF" of the external-reference
                // definition qualifies, provided at least one reference exists.
                return $"عدد المراجع: {context.XRefCount}";
            }
            
            // System مع Memory
            if (keyword.Category == KeywordCategory.System &&
                keyword.LogIndicators.Any(i => i.Contains("memory", StringComparison.OrdinalIgnoreCase)) &&
                context.MemoryUsagePercent > 80)
            {
                // Within the System category, only the built-in memory definition has a "memory"
                // indicator. Usage must exceed 80 percent.
                return $"استخدام الذاكرة: {context.MemoryUsagePercent}%";
            }
            
            return null;
        }

        /// <summary>
        /// Adds 5 points when a file keyword with a size indicator is present and FileSizeMB
        /// exceeds 500. It adds another 5 when any timing keyword is present and SessionMinutes
        /// exceeds 360. Unlike CheckContextMatch, the timing rule needs no session indicator. The
        /// bonus is added even when those keywords were already counted as matched.
        /// </summary>
        private int CalculateContextBonus(UserDescription description, SessionContext context)
        {
            int bonus = 0;
            
            // لو ذكر ملف كبير والنظام فيه ملف كبير
            if (description.ExtractedKeywords.Any(k => k.Category == KeywordCategory.File &&
                k.LogIndicators.Any(i => i.Contains("size", StringComparison.OrdinalIgnoreCase))) &&
                context.FileSizeMB > 500)
            {
                bonus += 5;
            }
            
            // لو ذكر جلسة طويلة والنظام فيه جلسة طويلة
            if (description.ExtractedKeywords.Any(k => k.Category == KeywordCategory.Timing) &&
                context.SessionMinutes > 360)
            {
                bonus += 5;
            }
            
            // Two rules of 5 points each give at most 10, so the 15 cap does not bind with these
            // rules.
            return Math.Min(15, bonus); // حد أقصى 15%
        }

        /// <summary>
        /// Bounds are inclusive lower limits checked from the top. For example, 90 is Excellent, 76
        /// is Good, 50 is Partial and 29 is None.
        /// </summary>
        private MatchLevel GetMatchLevel(int score)
        {
            return score switch
            {
                >= 90 => MatchLevel.Excellent,
                >= 70 => MatchLevel.Good,
                >= 50 => MatchLevel.Partial,
                >= 30 => MatchLevel.Weak,
                _ => MatchLevel.None
            };
        }

        /// <summary>
        /// Uses the same cut points as GetMatchLevel. The counts include items matched by logs, the
        /// knowledge base or context alike.
        /// </summary>
        private string GetMatchSummaryAr(int score, List<MatchItem> items)
        {
            var matchedCount = items.Count(i => i.IsMatched);
            var totalCount = items.Count;
            
            // Below 30 the text leaves out the counts and just reports no clear match.
            return score switch
            {
                >= 90 => $"✅ وصفك يتطابق بشكل ممتاز مع النتائج ({matchedCount}/{totalCount} تطابق)",
                >= 70 => $"✅ وصفك يتطابق مع معظم النتائج ({matchedCount}/{totalCount} تطابق)",
                >= 50 => $"⚠️ وجدنا بعض التطابقات ({matchedCount}/{totalCount} تطابق)",
                >= 30 => $"⚠️ التطابق محدود ({matchedCount}/{totalCount} تطابق)",
                _ => "❌ لم نجد تطابقاً واضحاً مع وصفك"
            };
        }

        /// <summary>
        /// English counterpart of GetMatchSummaryAr. Its thresholds must stay in step with that
        /// method and with GetMatchLevel, or the level and the text will disagree.
        /// </summary>
        private string GetMatchSummaryEn(int score, List<MatchItem> items)
        {
            var matchedCount = items.Count(i => i.IsMatched);
            var totalCount = items.Count;
            
            return score switch
            {
                >= 90 => $"✅ Your description matches excellently with results ({matchedCount}/{totalCount} matched)",
                >= 70 => $"✅ Your description matches most results ({matchedCount}/{totalCount} matched)",
                >= 50 => $"⚠️ Found some matches ({matchedCount}/{totalCount} matched)",
                >= 30 => $"⚠️ Limited match ({matchedCount}/{totalCount} matched)",
                _ => "❌ No clear match found with your description"
            };
        }

        /// <summary>
        /// Private row type of the keyword table. Arrays default to empty, so a definition that
        /// leaves a list unset simply never matches on it.
        /// </summary>
        private class KeywordDefinition
        {
            /// <summary>
            /// Compared only after both these patterns and the input pass through NormalizeText.
            /// </summary>
            public string[] Patterns { get; set; } = Array.Empty<string>();
            /// <summary>
            /// Compared lower-cased only, against the normalized input.
            /// </summary>
            public string[] PatternsEn { get; set; } = Array.Empty<string>();
            public KeywordCategory Category { get; set; }
            /// <summary>
            /// Each keyword adds this amount to totalWeight and, when confirmed, to matchedWeight,
            /// so a larger weight moves the score more.
            /// </summary>
            public int Weight { get; set; }
            /// <summary>
            /// Serves three roles: log search, knowledge-base search, and the English duplicate
            /// test, where both content and order must match.
            /// </summary>
            public string[] LogIndicators { get; set; } = Array.Empty<string>();
        }
    }
}
