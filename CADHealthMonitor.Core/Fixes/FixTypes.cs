using CADHealthMonitor.Core.Models;

namespace CADHealthMonitor.Core.Fixes;

/// <summary>
/// نتیجه اجرای یک Fix
/// </summary>
public class FixResult
{
    /// <summary>شناسه Fix</summary>
    public string FixId { get; set; }

    /// <summary>نام Fix</summary>
    public string FixName { get; set; }

    /// <summary>آیا موفق بود؟</summary>
    public bool Success { get; set; }

    /// <summary>پیام نتیجه (فارسی)</summary>
    public string Message { get; set; }

    /// <summary>پیام نتیجه (انگلیسی)</summary>
    public string MessageEn { get; set; }

    /// <summary>زمان اجرا</summary>
    public DateTime ExecutedAt { get; set; }

    /// <summary>مسیر بکاپ (اگر تغییری اعمال شد)</summary>
    public string? BackupPath { get; set; }

    /// <summary>آیا ریستارت لازم است؟</summary>
    public bool RequiresRestart { get; set; }

    /// <summary>آیا قابل بازگشت است؟</summary>
    public bool CanUndo { get; set; }

    /// <summary>دستور بازگشت</summary>
    public string? UndoInstructions { get; set; }

    /// <summary>جزئیات بیشتر</summary>
    public Dictionary<string, string> Details { get; set; } = new();

    /// <summary>آیا dry run بود؟</summary>
    public bool IsDryRun { get; set; }
}

/// <summary>
/// وضعیت پیشرفت Fix
/// </summary>
public class FixProgressEventArgs : EventArgs
{
    /// <summary>درصد پیشرفت</summary>
    public int PercentComplete { get; set; }

    /// <summary>وضعیت فعلی (فارسی)</summary>
    public string Status { get; set; }

    /// <summary>وضعیت فعلی (انگلیسی)</summary>
    public string StatusEn { get; set; }
}

/// <summary>
/// توضیحات یک Fix موجود
/// </summary>
public class AvailableFix
{
    /// <summary>شناسه</summary>
    public string Id { get; set; }

    /// <summary>نام</summary>
    public string Name { get; set; }

    /// <summary>نام انگلیسی</summary>
    public string NameEn { get; set; }

    /// <summary>توضیحات</summary>
    public string Description { get; set; }

    /// <summary>توضیحات انگلیسی</summary>
    public string DescriptionEn { get; set; }

    /// <summary>سطح ریسک</summary>
    public FixRisk Risk { get; set; }

    /// <summary>دسته بندی</summary>
    public FixCategory Category { get; set; }

    /// <summary>زمان تقریبی اجرا (ثانیه)</summary>
    public int EstimatedTimeSeconds { get; set; }

    /// <summary>آیا نیاز به دسترسی Admin دارد؟</summary>
    public bool RequiresAdmin { get; set; }

    /// <summary>آیا همیشه قابل اجرا است؟</summary>
    public bool AlwaysAvailable { get; set; }

    /// <summary>دسته بندی های مرتبط</summary>
    public string[]? RelatedCategories { get; set; }

    /// <summary>آیکون بر اساس ریسک</summary>
    public string RiskIcon => Risk switch
    {
        FixRisk.Safe => "🟢",
        FixRisk.Low => "🟡",
        FixRisk.Medium => "🟠",
        FixRisk.High => "🔴",
        _ => "⚪"
    };
}
