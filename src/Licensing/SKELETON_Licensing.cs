// TEMPORARY SKELETON - replaced by the real files
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
namespace Rosub.Licensing;
public static class LicenseConfig { public static string PluginVersion => "1.0.0"; }
public sealed class LicenseState
{
    public string? LicenseKey { get; set; } public string? Kind { get; set; } public JsonObject? License { get; set; }
    public string[] Products { get; set; } = Array.Empty<string>();
    public DateTimeOffset? ExpiresAt { get; set; } public DateTimeOffset? GraceUntil { get; set; } public DateTimeOffset? UpdatesUntil { get; set; }
    public DateTimeOffset? LastCheckAt { get; set; } public DateTimeOffset? LastCheckOkAt { get; set; } public string? LastError { get; set; }
    public string? CheckoutUrl { get; set; } public string? ClaimToken { get; set; } public string? LatestVersion { get; set; }
    public bool LatestDownloadAllowed { get; set; } public string? LockedRunning { get; set; } public string? RollbackVersion { get; set; }
    public bool RollbackAllowed { get; set; } public string? RollbackUrl { get; set; } public string? LatestReason { get; set; }
    public string? UpgradeUrl { get; set; } public bool AutoSendLogs { get; set; } public DateTimeOffset? LastLogUploadAt { get; set; }
}
public sealed class LicenseClient
{
    public LicenseState State { get; } = new(); public string ServerId { get; } = string.Empty;
    public LicenseMode Mode => LicenseMode.None; public bool AllowsFull => false; public bool IsLocked => false;
    public string? LimitedCause => null; public string? ActionError => null;
    public Task<JsonObject> StartTrialAsync(string email, string plan, string product, string locale) => throw new NotImplementedException();
    public Task<JsonObject> StartCheckoutAsync(string email, string kind, string product, string? currentKey, string locale) => throw new NotImplementedException();
    public Task<string> ActivateAsync(string key) => throw new NotImplementedException();
    public Task<string> ManualCheckAsync() => throw new NotImplementedException();
    public Task<string> DeactivateAsync() => throw new NotImplementedException();
    public Task<string> ClaimAsync() => throw new NotImplementedException();
    public Task<string> UpdateAsync() => throw new NotImplementedException();
    public Task<string> RollbackAsync() => throw new NotImplementedException();
    public void Forget() => throw new NotImplementedException();
}
public static class LicenseGate
{
    public static LicenseClient? Client { get; set; }
    public static bool AllowsFull => Client?.AllowsFull ?? false;
    public static string Reason => "no";
    public static void Require() { if (!AllowsFull) throw new InvalidOperationException(Reason); }
}
public sealed class LicenseEntryPoint : IHostedService
{
    public static LicenseEntryPoint? Instance { get; private set; }
    public bool? AutoUpdate => null;
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
