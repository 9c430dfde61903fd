/*
 * Checks the licence gate, LicenseClient and the controllers against ServicesApp, which refuses
 * every activation, trial and checkout, and against a port with nothing listening. Each test gets
 * its own directory for the saved state; reloading a new LicenseClient from that directory shows
 * what was kept. DisposeAsync clears the static LicenseGate.Client, stops any replacement service
 * that was started and deletes the directory.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using Rosub.Api;
using Rosub.Licensing;
using Rosub.Provider;
using Rosub.Stubs.Services;
using Xunit;

namespace Rosub.Tests;

/// <summary>
/// The licence gate against the always-refusing stand-in: nothing here may open it.
/// </summary>
public sealed class LicensingTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test has its own directory.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "rosub-lic-" + Guid.NewGuid().ToString("N"));
    private WebApplication? _app;

    public Task InitializeAsync()
    {
        Directory.CreateDirectory(_dir);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // The gate's client is static; clearing it keeps this test's client from reaching later
        // tests.
        LicenseGate.Client = null;
        if (_app != null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }

        Directory.Delete(_dir, true);
    }

    [Fact]
    public void Status_OnNewClient_IsNoneAndClosed()
    {
        LicenseGate.Client = new LicenseClient(_dir, "server-1", "http://127.0.0.1:9");

        var status = (LicenseStatusDto)new LicenseController().GetLicenseStatus(null);

        Assert.Equal("None", status.Mode);
        Assert.False(status.AllowsFull);
        Assert.False(LicenseGate.AllowsFull);
        Assert.NotEmpty(status.Reason);
        Assert.Equal("server-1", status.ServerId);
        // With no key there is nothing to mask.
        Assert.Null(status.KeyMasked);
    }

    [Fact]
    public async Task GatedCallers_ThrowTheReason()
    {
        var client = new LicenseClient(_dir, "server-1", "http://127.0.0.1:9");
        LicenseGate.Client = client;

        // The controllers get null dependencies, which works only because the gate throws before
        // any of them is used.
        var run = Assert.Throws<InvalidOperationException>(() => new RosubController(null!).PostRun(new PostRun()));
        var retry = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new RosubController(null!).PostRetry(Guid.NewGuid().ToString(), new PostRetry()));
        var provider = new RosubSubtitleProvider(null!, NullLoggerFactory.Instance);
        var get = await Assert.ThrowsAsync<InvalidOperationException>(() => provider.GetSubtitles("1-x", CancellationToken.None));

        Assert.Equal(LicenseMode.None, client.Mode);
        Assert.All(new[] { run, retry, get }, e => Assert.Equal(LicenseGate.Reason, e.Message));
    }

    [Fact]
    public async Task Activate_AgainstStandIn_IsRefusedAndSaved()
    {
        var url = await StandInUrlAsync();
        LicenseGate.Client = new LicenseClient(_dir, "server-1", url);

        // The key is typed with spaces around it.
        var status = (LicenseStatusDto)await new LicenseController()
            .PostLicenseActivate(new PostLicenseActivate { Key = " RSB-0000-1111-2222 " });

        Assert.Equal("refused", status.LastAction);
        Assert.Equal(LicenseServer.RefusalMessage, status.ActionError);
        Assert.Equal("None", status.Mode);
        Assert.False(LicenseGate.AllowsFull);
        // A fresh client from the same directory shows no key was saved but the refusal message
        // was.
        var reloaded = new LicenseClient(_dir, "server-1", url).State;
        Assert.Null(reloaded.LicenseKey);
        Assert.Equal(LicenseServer.RefusalMessage, reloaded.LastError);
    }

    [Fact]
    public async Task TrialAndCheckout_AgainstStandIn_ReturnRefusalAndLeaveNothingPending()
    {
        var url = await StandInUrlAsync();
        var client = new LicenseClient(_dir, "server-1", url);
        LicenseGate.Client = client;
        var controller = new LicenseController();

        var trial = (LicenseFlowResult)await controller.PostLicenseTrial(new PostLicenseTrial { Email = " a@b.example " });
        Assert.Equal("refused", trial.Status);
        Assert.Equal(LicenseServer.RefusalMessage, trial.Message);
        // The client keeps the refusal as its action error.
        Assert.Equal(LicenseServer.RefusalMessage, client.ActionError);

        var checkout = (LicenseFlowResult)await controller.PostLicenseCheckout(new PostLicenseCheckout { Email = "a@b.example" });
        Assert.Equal("refused", checkout.Status);
        // A refused checkout yields no payment link.
        Assert.Null(checkout.CheckoutUrl);

        Assert.Equal(LicenseMode.None, client.Mode);
        Assert.NotEmpty(LicenseGate.Reason);
        var reloaded = new LicenseClient(_dir, "server-1", url).State;
        // Nothing that a later step could complete is left on disk.
        Assert.Null(reloaded.CheckoutUrl);
        Assert.Null(reloaded.ClaimToken);
        Assert.Equal(LicenseServer.RefusalMessage, reloaded.LastError);
    }

    [Fact]
    public async Task StoredKey_StaysLimited_WhenCheckedAgainstStandIn_AndForgetClearsIt()
    {
        // A key on disk with nothing the server said about it: the gate stays closed.
        new LicenseState { LicenseKey = "RSB-0000-1111-2222" }.Save(Path.Combine(_dir, "license.json"));
        var url = await StandInUrlAsync();
        var client = new LicenseClient(_dir, "server-1", url);
        LicenseGate.Client = client;
        // A saved key with no server answer behind it gives Limited with cause "expired".
        Assert.Equal(LicenseMode.Limited, client.Mode);
        Assert.Equal("expired", client.LimitedCause);

        // Checking against the replacement service is refused and the mode stays Limited.
        var status = (LicenseStatusDto)await new LicenseController().PostLicenseCheck(null);
        Assert.Equal("refused", status.LastAction);
        Assert.Equal("Limited", status.Mode);
        Assert.Equal("refused", status.Status);
        Assert.False(status.AllowsFull);
        Assert.NotEmpty(status.Reason);

        // Forgetting drops to None, changes the reason and removes the key from disk.
        var forgotten = (LicenseStatusDto)new LicenseController().PostLicenseForget(null);
        Assert.Equal("None", forgotten.Mode);
        Assert.Null(forgotten.KeyMasked);
        Assert.NotEqual(status.Reason, forgotten.Reason);
        // No URL is needed just to read the saved state.
        Assert.Null(new LicenseClient(_dir, "server-1").State.LicenseKey);
    }

    [Fact]
    public async Task Actions_WhenServerUnreachable_Fail_AndNothingIsKept()
    {
        // Nothing listens on this port, so each action fails to connect.
        var client = new LicenseClient(_dir, "server-1", "http://127.0.0.1:" + ClosedPort());

        Assert.Equal("failed", await client.ActivateAsync("RSB-0000-1111-2222"));
        Assert.NotNull(client.ActionError);
        Assert.Equal(LicenseMode.None, client.Mode);

        var trial = await client.StartTrialAsync("a@b.example", "monthly", "jf-rosub", "en");
        Assert.Equal("error", (string?)trial["status"]);
        // An http value of 0 goes with no HTTP answer at all.
        Assert.Equal(0, (int?)trial["http"]);
        Assert.Equal(LicenseMode.None, client.Mode);
        Assert.Equal(client.ActionError, new LicenseClient(_dir, "server-1").State.LastError);

        // With no key saved, a manual check reports "none".
        Assert.Equal("none", await client.ManualCheckAsync());
        Assert.NotNull(client.ActionError);
    }

    private async Task<string> StandInUrlAsync()
    {
        // Port 0 lets the system choose a free port; after StartAsync, Urls holds the bound
        // address.
        _app = ServicesApp.Create(Path.Combine(_dir, "services"), "http://127.0.0.1:0");
        await _app.StartAsync();
        return _app.Urls.First();
    }

    private static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The listener is stopped so the port it was given refuses connections.
        listener.Stop();
        return port;
    }
}
