/*
 * Checks how Accounts hands out leases, persists sessions and renews them. MemoryVault keeps each
 * value as a JSON string under its name, so a second Accounts built over the same vault reads back
 * only what the first one wrote. Account builds a session with fixed phone and 32-character tokens
 * that expires an hour from now.
 */
using System.Text.Json;
using CaltaTor.Core;

namespace CaltaTor.Core.Tests;

public sealed class AccountsTests
{
    internal sealed class MemoryVault : IVault
    {
        public readonly Dictionary<string, string> Data = [];
        /// <summary>
        /// Deserializing on each read returns a new object, never the instance written; a missing
        /// name gives default.
        /// </summary>
        public T? Read<T>(string name) => Data.TryGetValue(name, out var json) ? JsonSerializer.Deserialize<T>(json) : default;
        public void Write<T>(string name, T value) => Data[name] = JsonSerializer.Serialize(value);
        public void Delete(string name) => Data.Remove(name);
    }

    /// <summary>
    /// The default id is GUID-shaped; the one-hour expiry keeps the session from counting as
    /// expiring during a test.
    /// </summary>
    internal static Session Account(string id = "10000000-0000-0000-0000-000000000001") =>
        new(id, "+79990000000", new string('t', 32), new string('r', 32), DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600);

    [Fact]
    public void AcceptRetiresThePreviousGenerationAndPersistsTheSession()
    {
        var vault = new MemoryVault();
        using var accounts = new Accounts(vault);
        accounts.Accept(Account());
        var first = accounts.Capture();
        accounts.Check(first);

        // Accepting even the session that is already current retires every lease captured before
        // it.
        accounts.Accept(accounts.Current!);

        Assert.True(first.Token.IsCancellationRequested);
        Assert.Throws<OperationCanceledException>(() => accounts.Check(first));
        accounts.Check(accounts.Capture());
        using var restarted = new Accounts(vault);
        Assert.Equal(accounts.Current, restarted.Current);
    }

    [Fact]
    public void CloseActiveKeepsTheSessionForTheNextStartAndLogoutForgetsIt()
    {
        var vault = new MemoryVault();
        using var accounts = new Accounts(vault);
        accounts.Accept(Account());
        var lease = accounts.Capture();

        // CloseActive cancels leases and blocks Capture, yet leaves the vault entry, which the
        // restarted instance reads.
        accounts.CloseActive();

        Assert.Throws<OperationCanceledException>(() => accounts.Check(lease));
        Assert.Throws<OperationCanceledException>(() => accounts.Capture());
        using var restarted = new Accounts(vault);
        Assert.Equal(Account().UserId, restarted.Current!.UserId);
        restarted.Logout();
        // After Logout a session whose id is not GUID-shaped is refused, and the vault holds no
        // session any more.
        Assert.Throws<ClientException>(() => restarted.Accept(Account("not-an-id")));
        Assert.Null(new Accounts(vault).Current);
    }

    [Fact]
    public async Task AnExpiringSessionIsRenewedOnceWithoutRetiringItsLeases()
    {
        var backend = new Backend(); backend.Fixture.Auth.Enabled = true;
        // ExpiresAt set to now makes the session expiring, so the two parallel requests must share
        // a single renewal (Passwords equals 1) while the lease stays valid.
        backend.Accounts.Accept(Account() with { ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
        var lease = backend.Accounts.Capture();

        await Task.WhenAll(backend.Api.Rows(lease, "messages", []), backend.Api.Rows(lease, "messages", []));

        backend.Accounts.Check(lease);
        Assert.Equal((new string('p', 32), 1), (backend.Accounts.Current!.AccessToken, backend.Fixture.Auth.Passwords));
        Assert.Equal(backend.Accounts.Current, new Accounts(backend.Vault).Current);
    }
}
