/*
 * Checks LicenseManager's trial, activation and deactivation, with each manager's DataDir pointed
 * at a temp folder owned by the test. The first Check starts a trial, and a later manager on the
 * same folder sees it. Keys are made with GenerateKeyPair and SignLicense. The tests show a key is
 * refused when it is blank, is not base64, or is signed by another private key, and show separate
 * results for an expired key and a key for another machine.
 */
using CADHealthMonitor.License;
using Licensing;

namespace CADHealthMonitor.Tests;

public class LicenseManagerTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    private LicenseManager NewManager(string? publicKey = null)
    {
        var manager = new LicenseManager { DataDir = _dir.Path };
        // Without a key argument the manager keeps whatever PublicKeyXml it starts with, so a key
        // from a fresh pair fails its signature check.
        if (publicKey != null) manager.PublicKeyXml = publicKey;
        return manager;
    }

    private static LicensePayload Payload(string machineId, DateTime? expiry) => new()
    {
        Email = "user@example.com",
        MachineId = machineId,
        Product = "cad-health-monitor",
        Expiry = expiry
    };

    [Fact]
    public void FirstCheckStartsTrialThatANewManagerSees()
    {
        var status = NewManager().Check();

        Assert.True(status.IsValid);
        Assert.True(status.IsTrial);
        Assert.Equal(14, status.DaysRemaining);
        // A trial counts as a valid status, but HasValidLicense stays false.
        Assert.False(NewManager().HasValidLicense());

        var again = NewManager().Check();
        Assert.True(again.IsTrial);
        // A second Check does not restart or shorten the trial on the same day.
        Assert.Equal(14, again.DaysRemaining);
    }

    [Fact]
    public void ActivateRefusesEmptyMalformedAndForeignKeys()
    {
        var manager = NewManager();
        Assert.False(manager.Activate("  ").IsValid);
        Assert.Contains("base64", manager.Activate("abc!.def!").Message);

        var (foreignPrivate, _) = LicenseManager.GenerateKeyPair();
        var foreignKey = LicenseManager.SignLicense(Payload(manager.GetMachineId(), null), foreignPrivate);
        var status = manager.Activate(foreignKey);
        Assert.False(status.IsValid);
        Assert.Contains("signature", status.Message);
        // A refused key leaves no .clf file in the data folder.
        Assert.False(File.Exists(Path.Combine(_dir.Path, ".clf")));
    }

    [Fact]
    public void SignedKeyActivatesPersistsAndDeactivates()
    {
        var (privateKey, publicKey) = LicenseManager.GenerateKeyPair();
        var manager = NewManager(publicKey);
        var machine = manager.GetMachineId();

        // Spaces and a newline around the key are tolerated.
        var status = manager.Activate(" " + LicenseManager.SignLicense(Payload(machine, DateTime.UtcNow.AddDays(30)), privateKey) + "\n");
        Assert.True(status.IsValid);
        Assert.False(status.IsTrial);
        Assert.Equal("user@example.com", status.Email);

        var reloaded = NewManager(publicKey);
        Assert.True(reloaded.HasValidLicense());

        var expired = manager.Activate(LicenseManager.SignLicense(Payload(machine, DateTime.UtcNow.AddDays(-1)), privateKey));
        Assert.True(expired.IsExpired);
        Assert.False(expired.IsValid);

        // A machine id other than GetMachineId's sets IsMachineMismatch.
        var otherMachine = manager.Activate(LicenseManager.SignLicense(Payload("0000-0000-0000-0000", null), privateKey));
        Assert.True(otherMachine.IsMachineMismatch);

        // Deactivating through the other manager shares the data folder, so Check falls back to
        // the trial.
        reloaded.Deactivate();
        var afterDeactivate = reloaded.Check();
        Assert.True(afterDeactivate.IsTrial);
        Assert.False(reloaded.HasValidLicense());
    }
}
