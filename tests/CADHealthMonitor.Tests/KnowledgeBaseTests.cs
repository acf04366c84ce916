/*
 * Checks the knowledge base loader, the updater that installs a new problems file, and the
 * translation validator. Most checks run against the Data folder copied next to the test binary,
 * and some run against broken files in a temp folder. The loader test reads problems.json itself
 * with JsonDocument and requires the loader to return the same ids, in the same order, for every
 * product enum value. The updater tests copy problems.json into the test's own folder first, so
 * installing or refusing an update never touches the shipped copy. TempDir gives each test its own
 * folder and removes it in Dispose.
 */
using System.Text.Json;
using CADHealthMonitor.Core.KnowledgeBase;
using CADHealthMonitor.Core.Models;
using CADHealthMonitor.Core.Reports;

namespace CADHealthMonitor.Tests;

public class KnowledgeBaseTests : IDisposable
{
    /// <summary>
    /// The Data folder beside the test assembly; tests that only read use it directly.
    /// </summary>
    private static readonly string ShippedData = Path.Combine(AppContext.BaseDirectory, "Data");
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void LoaderGivesEachProductItsOwnProblemsInFileOrderAndTranslations()
    {
        // The parameterless constructor reads the shipped data. LoadDatabase runs first, and
        // translations are loaded one language at a time.
        var kb = new KnowledgeBaseLoader();
        kb.LoadDatabase();
        kb.LoadTranslations("ar");
        kb.LoadTranslations("de");

        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(ShippedData, "problems.json")));
        // Every enum value must have at least one problem in the file, so adding a product that
        // has no problems fails here.
        foreach (var product in Enum.GetValues<AutodeskProduct>())
        {
            var expected = doc.RootElement.GetProperty("problems").EnumerateArray()
                .Where(p => p.GetProperty("product").GetString() == product.ToString())
                .Select(p => p.GetProperty("id").GetString()).ToList();
            Assert.NotEmpty(expected);
            Assert.Equal(expected, kb.GetProductProblems(product).Select(p => p.Id));
        }

        var surface = kb.GetProductProblems(AutodeskProduct.Civil3D).Single(p => p.Id == "CIV-002");
        Assert.Equal("Surface", surface.Category);
        Assert.Equal(Severity.High, surface.GetSeverity());
        var de = kb.GetTranslation("CIV-002", "de");
        Assert.Equal("DGM-Erstellung fehlgeschlagen", de?.Title);
        // The German translation has exactly one action for each immediate action of the problem.
        Assert.Equal(surface.ImmediateActions.Count, de!.Actions.Count);
        Assert.Equal("فشل بناء السطح", kb.GetTranslation("CIV-002", "ar")?.Title);
        // An unknown id, or a language that was never loaded, gives null rather than throwing.
        Assert.Null(kb.GetTranslation("CIV-999", "de"));
        Assert.Null(kb.GetTranslation("CIV-002", "ja"));
    }

    [Fact]
    public void MissingOrBrokenLocaleLeavesThatLanguageEmpty()
    {
        Directory.CreateDirectory(Path.Combine(_dir.Path, "Locales"));
        // The German locale is truncated JSON, Spanish has no file at all, and English is valid.
        // The folder has no problems.json either.
        File.WriteAllText(Path.Combine(_dir.Path, "Locales", "de.json"), "{ \"translations\": { \"X-1\": ");
        File.WriteAllText(Path.Combine(_dir.Path, "Locales", "en.json"), "{ \"translations\": { \"X-1\": { \"title\": \"One\" } } }");
        var kb = new KnowledgeBaseLoader(_dir.Path);

        kb.LoadDatabase();
        kb.LoadTranslations("de");
        kb.LoadTranslations("es");
        kb.LoadTranslations("en");

        // With no problems file, the product lists are empty instead of throwing.
        Assert.Empty(kb.GetProductProblems(AutodeskProduct.Revit));
        Assert.Null(kb.GetTranslation("X-1", "de"));
        Assert.Null(kb.GetTranslation("X-1", "es"));
        // The valid English locale still loads, and its entry takes the id from its key.
        Assert.Equal("X-1", kb.GetTranslation("X-1", "en")?.Id);
    }

    /// <summary>
    /// Copies only problems.json and returns the Data folder that the updater and the loader are
    /// pointed at.
    /// </summary>
    private string CopyShippedData()
    {
        var data = Path.Combine(_dir.Path, "Data");
        Directory.CreateDirectory(data);
        File.Copy(Path.Combine(ShippedData, "problems.json"), Path.Combine(data, "problems.json"));
        return data;
    }

    /// <summary>
    /// Writing the same name again overwrites the file, so the refusal loop reuses a single update
    /// file.
    /// </summary>
    private string WriteUpdate(string name, string json)
    {
        var path = Path.Combine(_dir.Path, name);
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public void UpdaterInstallsAGoodFileAndKeepsTheOldOneAsBackup()
    {
        var data = CopyShippedData();
        var installed = Path.Combine(data, "problems.json");
        var old = File.ReadAllText(installed);
        var update = WriteUpdate("kb.json", """
            { "version": "2.0", "lastUpdated": "2027-01-01", "problems": [
              { "id": "RVT-900", "product": "Revit", "severity": "High", "category": "Workset",
                "indicators": ["sync failed"], "immediateActions": ["Check network"], "preventiveActions": ["Regular saves"] } ] }
            """);

        // The update holds a single Revit problem.
        var result = new KnowledgeBaseUpdater(data).InstallUpdate(update);

        Assert.True(result.Success, result.Message);
        Assert.Contains("version 2.0 (1 problems)", result.Message);
        // The previous file is kept byte for byte as problems.json.bak.
        Assert.Equal(old, File.ReadAllText(installed + ".bak"));
        var kb = new KnowledgeBaseLoader(data);
        kb.LoadDatabase();
        Assert.Equal("RVT-900", Assert.Single(kb.GetProductProblems(AutodeskProduct.Revit)).Id);
        // The new file replaces the whole database with no merge, so a product it doesn't list
        // ends up with no problems.
        Assert.Empty(kb.GetProductProblems(AutodeskProduct.AutoCAD));
    }

    [Fact]
    public void UpdaterRefusesBadFilesAndLeavesTheInstalledFileAlone()
    {
        var data = CopyShippedData();
        var installed = Path.Combine(data, "problems.json");
        var old = File.ReadAllText(installed);
        var updater = new KnowledgeBaseUpdater(data);
        // Four ways to be refused: not JSON, an empty problem list, a problem with no id, and a
        // product name that isn't in the enum.
        var bad = new Dictionary<string, string>
        {
            ["not json"] = "problems: none",
            ["no problems"] = """{ "version": "2.0", "problems": [] }""",
            ["no id"] = """{ "version": "2.0", "problems": [ { "product": "Revit" } ] }""",
            ["unknown product"] = """{ "version": "2.0", "problems": [ { "id": "X-1", "product": "Maya" } ] }""",
        };

        foreach (var (name, json) in bad)
        {
            var result = updater.InstallUpdate(WriteUpdate("kb.json", json));
            Assert.False(result.Success, name);
            Assert.False(string.IsNullOrWhiteSpace(result.Message), name);
        }
        // A path that doesn't exist is refused as well.
        Assert.False(updater.InstallUpdate(Path.Combine(_dir.Path, "missing.json")).Success);

        Assert.Equal(old, File.ReadAllText(installed));
        // No backup exists after the refusals, so refusing happens before the installed file is
        // moved.
        Assert.False(File.Exists(installed + ".bak"));
    }

    [Fact]
    public void ShippedDataIsTranslatedInEveryLanguage()
    {
        // The parameterless validator reads the shipped Data folder.
        var report = new TranslationValidator().Validate();

        Assert.Empty(report.Errors);
        Assert.True(report.TotalProblems > 0);
        // Keys must come in this exact order: ar, en, de, es, ja.
        Assert.Equal(new[] { "ar", "en", "de", "es", "ja" }, report.Languages.Keys);
        foreach (var (lang, validation) in report.Languages)
        {
            Assert.True(validation.Errors.Count == 0, $"{lang}: {string.Join(", ", validation.Errors)}");
            Assert.Empty(validation.Warnings);
            Assert.Equal(report.TotalProblems, validation.TranslatedProblems);
            Assert.Empty(validation.MissingProblemTranslations);
            Assert.Empty(validation.MissingUIKeys);
            Assert.Equal(report.ReferenceUIKeys, validation.UIKeysCount);

            using var locale = JsonDocument.Parse(File.ReadAllText(Path.Combine(ShippedData, "Locales", $"{lang}.json")));
            // The validator's counts are not enough here; each locale's status object is read
            // directly to check that it holds these five system status keys.
            foreach (var key in new[] { "systemExcellent", "systemGood", "systemWarning", "systemCritical", "systemEmergency" })
                Assert.True(locale.RootElement.GetProperty("status").TryGetProperty(key, out _), $"{lang}: {key}");
        }

        var kb = new KnowledgeBaseLoader();
        kb.LoadDatabase();
        // For each problem and each of three languages, the translated action count must equal the
        // immediate action count. A null count fails because it never equals an int.
        foreach (var problem in Enum.GetValues<AutodeskProduct>().SelectMany(kb.GetProductProblems))
            foreach (var lang in new[] { "de", "es", "ja" })
                Assert.Equal(problem.ImmediateActions.Count, ProblemTranslations.GetActions(problem.Id, lang)?.Count);
    }
}
