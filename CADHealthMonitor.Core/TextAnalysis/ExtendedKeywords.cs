/*
 * Supplies a fixed table of symptom phrases for text analysis, grouped into four lists by
 * KeywordCategory: crash, performance, file and system. Each KeywordEntry pairs user-side phrases
 * with a category, a weight and log words tied to the same symptom. The user-side phrases are
 * Patterns, mostly in Arabic script, and PatternsEn, in English. GetAll merges the four lists into
 * one fresh list. The lists are static and built once when the class is first used, so GetAll
 * always finds them filled.
 */
using CADHealthMonitor.Core.Models;

namespace CADHealthMonitor.Core.TextAnalysis;

/// <summary>
/// One symptom rule, held as plain settable properties with no validation. Any array could be null
/// unless the initializer sets it, and every entry in this file sets all five.
/// </summary>
public class KeywordEntry
{
    public string[] Patterns { get; set; }
    public string[] PatternsEn { get; set; }
    public KeywordCategory Category { get; set; }
    /// <summary>
    /// Relative strength of the rule, from 1 to 3 in this file. Weight 3 appears only on crash
    /// entries and on the lost-work file entry.
    /// </summary>
    public int Weight { get; set; }
    /// <summary>
    /// Log-side words tied to the same symptom as the phrases above. Casing varies between entries,
    /// for example FATAL and crash.
    /// </summary>
    public string[] LogIndicators { get; set; }
}

public static class ExtendedKeywords
{
    /// <summary>
    /// Copies entries into a new list in the order crash, performance, file, system. A caller can
    /// add or remove items without changing the static lists, but the KeywordEntry objects
    /// themselves are shared. With the current tables it returns 7 + 4 + 4 + 4 = 19 entries.
    /// </summary>
    public static List<KeywordEntry> GetAll()
    {
        var list = new List<KeywordEntry>();
        list.AddRange(CrashExtended);
        list.AddRange(PerformanceExtended);
        list.AddRange(FileExtended);
        list.AddRange(SystemExtended);
        return list;
    }

    /// <summary>
    /// Every entry here has Category Crash. Weight 3 covers the program vanishing, closing itself
    /// or a blue screen, and weight 2 covers broader complaints such as not working or an error
    /// message.
    /// </summary>
    public static readonly List<KeywordEntry> CrashExtended = new()
    {
        new KeywordEntry { Patterns = new[] { "طار", "البرنامج طار", "طار مني", "راح", "البرنامج راح" }, PatternsEn = new[] { "gone", "disappeared", "vanished" }, Category = KeywordCategory.Crash, Weight = 3, LogIndicators = new[] { "FATAL", "terminated", "crash", "shutdown" } },
        new KeywordEntry { Patterns = new[] { "فرقع", "فرقعت", "انفجر", "فجّ", "فجأ" }, PatternsEn = new[] { "exploded", "blew up" }, Category = KeywordCategory.Crash, Weight = 3, LogIndicators = new[] { "FATAL", "ERROR", "Access Violation", "crash" } },
        new KeywordEntry { Patterns = new[] { "شاشة زرقاء", "بلو سكرين", "شاشة الموت" }, PatternsEn = new[] { "blue screen", "bsod", "blue screen of death" }, Category = KeywordCategory.Crash, Weight = 3, LogIndicators = new[] { "FATAL", "system crash", "BSOD", "kernel" } },
        new KeywordEntry { Patterns = new[] { "اتقطع", "اتقفل", "اتسكر", "سكّر حاله", "قفل نفسه" }, PatternsEn = new[] { "shut itself", "closed itself", "killed itself" }, Category = KeywordCategory.Crash, Weight = 3, LogIndicators = new[] { "terminated", "shutdown", "crash", "exit" } },
        new KeywordEntry { Patterns = new[] { "مش شغال", "ما يشتغل", "مو شغال", "ماشي شغال" }, PatternsEn = new[] { "not working", "doesn't work", "broken" }, Category = KeywordCategory.Crash, Weight = 2, LogIndicators = new[] { "ERROR", "failed", "cannot", "unable" } },
        new KeywordEntry { Patterns = new[] { "شاشة سوداء", "شاشة بيضاء", "الشاشة فاضية" }, PatternsEn = new[] { "black screen", "white screen", "blank screen" }, Category = KeywordCategory.Crash, Weight = 2, LogIndicators = new[] { "display", "render", "GPU", "graphics" } },
        new KeywordEntry { Patterns = new[] { "رسالة خطأ", "ايرور", "error", "خطأ" }, PatternsEn = new[] { "error message", "error dialog", "error popup" }, Category = KeywordCategory.Crash, Weight = 2, LogIndicators = new[] { "ERROR", "EXCEPTION", "dialog" } },
    };

    /// <summary>
    /// Performance entries: the single weight 1 entry covers heat and fan noise, and the other
    /// three have weight 2.
    /// </summary>
    public static readonly List<KeywordEntry> PerformanceExtended = new()
    {
        new KeywordEntry { Patterns = new[] { "سلحفاة", "زي السلحفاة", "بطيء جداً", "بطيء مرة" }, PatternsEn = new[] { "super slow", "extremely slow", "crawling", "snail" }, Category = KeywordCategory.Performance, Weight = 2, LogIndicators = new[] { "slow", "performance", "timeout", "long operation" } },
        new KeywordEntry { Patterns = new[] { "يرمش", "يفلش", "يومض", "الشاشة ترمش" }, PatternsEn = new[] { "flicker", "flickering", "flashing", "blinking" }, Category = KeywordCategory.Performance, Weight = 2, LogIndicators = new[] { "display", "refresh", "redraw", "flicker", "GPU" } },
        new KeywordEntry { Patterns = new[] { "المروحة", "المروحه بتزن", "الجهاز بيسخن", "حار" }, PatternsEn = new[] { "fan noise", "overheating", "hot", "thermal" }, Category = KeywordCategory.Performance, Weight = 1, LogIndicators = new[] { "performance", "memory", "CPU", "thermal" } },
        new KeywordEntry { Patterns = new[] { "يتأخر بالرسم", "التحريك بطيء", "الزوم بطيء" }, PatternsEn = new[] { "slow rendering", "slow zoom", "slow pan", "slow orbit" }, Category = KeywordCategory.Performance, Weight = 2, LogIndicators = new[] { "display", "render", "regenerate", "regen" } },
    };

    /// <summary>
    /// File entries: lost work is the only one at weight 3, and version mismatch is the only one at
    /// weight 1.
    /// </summary>
    public static readonly List<KeywordEntry> FileExtended = new()
    {
        new KeywordEntry { Patterns = new[] { "ضاع الملف", "ضاع شغلي", "راح الشغل", "ما اتحفظ" }, PatternsEn = new[] { "lost file", "lost work", "lost changes", "not saved" }, Category = KeywordCategory.File, Weight = 3, LogIndicators = new[] { "save failed", "lost", "corrupt", "recovery" } },
        new KeywordEntry { Patterns = new[] { "ريكفري", "استرجاع", "ملف الاسترجاع", "باك فايل" }, PatternsEn = new[] { "recovery", "bak file", "backup", "autosave" }, Category = KeywordCategory.File, Weight = 2, LogIndicators = new[] { "recovery", "backup", "autosave", ".bak" } },
        new KeywordEntry { Patterns = new[] { "الملف فاضي", "الرسمة فاضية", "مفيش حاجة ظاهرة" }, PatternsEn = new[] { "empty file", "nothing showing", "blank drawing" }, Category = KeywordCategory.File, Weight = 2, LogIndicators = new[] { "corrupt", "empty", "zero", "invalid" } },
        new KeywordEntry { Patterns = new[] { "نسخة قديمة", "اصدار قديم", "ملف قديم", "incompatible" }, PatternsEn = new[] { "old version", "incompatible", "version mismatch" }, Category = KeywordCategory.File, Weight = 1, LogIndicators = new[] { "version", "incompatible", "convert", "upgrade" } },
    };

    /// <summary>
    /// System entries, weighted 1 for network and OS update phrases and 2 for license and disk
    /// space. The lists are readonly references, but their contents can still be changed at run
    /// time.
    /// </summary>
    public static readonly List<KeywordEntry> SystemExtended = new()
    {
        new KeywordEntry { Patterns = new[] { "الانترنت", "النت", "الاتصال", "الشبكة" }, PatternsEn = new[] { "internet", "network", "connection", "offline" }, Category = KeywordCategory.System, Weight = 1, LogIndicators = new[] { "network", "connection", "timeout", "server" } },
        new KeywordEntry { Patterns = new[] { "الترخيص", "اللايسنس", "license", "تفعيل" }, PatternsEn = new[] { "license", "activation", "trial", "expired" }, Category = KeywordCategory.System, Weight = 2, LogIndicators = new[] { "license", "activation", "subscription", "expired" } },
        new KeywordEntry { Patterns = new[] { "الهارد ديسك", "المساحة", "القرص ممتلئ", "مساحة" }, PatternsEn = new[] { "disk space", "hard drive", "storage full", "no space" }, Category = KeywordCategory.System, Weight = 2, LogIndicators = new[] { "disk", "space", "storage", "write error" } },
        new KeywordEntry { Patterns = new[] { "ويندوز ابديت", "تحديث ويندوز", "بعد ما حدثت ويندوز" }, PatternsEn = new[] { "windows update", "after updating windows", "os update" }, Category = KeywordCategory.System, Weight = 1, LogIndicators = new[] { "update", "compatibility", "version", "Windows" } },
    };
}
