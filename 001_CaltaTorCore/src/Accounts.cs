namespace CaltaTor.Core;

/// <summary>
/// Named store of JSON values; a missing name reads as default and deleting it does nothing.
/// </summary>
public interface IVault
{
    T? Read<T>(string name);
    void Write<T>(string name, T value);
    void Delete(string name);
}

/// <summary>
/// A signed-in account; ExpiresAt is in Unix seconds.
/// </summary>
public sealed record Session(string UserId, string Phone, string AccessToken, string RefreshToken, long ExpiresAt);

/// <summary>
/// One account generation: the owner's id, the generation number and a token that is cancelled
/// when the generation is retired. Copies with a linked Token narrow the lifetime of one request.
/// </summary>
public sealed record Lease(string Owner, long Generation, CancellationToken Token)
{
    public void Check() => Token.ThrowIfCancellationRequested();
}

/// <summary>
/// The active account. Accept, Logout and CloseActive each retire the previous generation and
/// cancel its token synchronously, so every lease captured before fails its next Check.
/// </summary>
public sealed class Accounts : IDisposable
{
    private const string Key = "session-v1";
    private readonly object gate = new();
    private readonly IVault vault;
    private Session? current;
    private long generation;
    private CancellationTokenSource active = new();

    public Accounts(IVault vault)
    {
        this.vault = vault;
        var saved = vault.Read<Session>(Key);
        current = saved is not null && Guid.TryParse(saved.UserId, out _) ? saved : null;
    }

    public Session? Current { get { lock (gate) return current; } }

    public Lease Capture()
    {
        lock (gate)
        {
            if (current is null || active.IsCancellationRequested) throw new OperationCanceledException("Аккаунт не выбран.");
            return new(Json.Id(current.UserId), generation, active.Token);
        }
    }

    public void Check(Lease lease)
    {
        lock (gate)
        {
            if (current is null || active.IsCancellationRequested || lease.Generation != generation || lease.Owner != Json.Id(current.UserId))
                throw new OperationCanceledException("Аккаунт изменился.");
        }
    }

    /// <summary>
    /// The session is stored before the switch, so a failed write leaves the previous account
    /// active. Accepting the current session again still starts a new generation.
    /// </summary>
    public void Accept(Session session)
    {
        if (!Guid.TryParse(session.UserId, out _)) throw new ClientException("Сервер вернул некорректный аккаунт.");
        vault.Write(Key, session);
        Retire(session);
    }

    /// <summary>
    /// Stores renewed tokens of the lease's account in place, so its generation and leases stay
    /// valid; a lease that is no longer active changes nothing.
    /// </summary>
    public void Renew(Lease lease, Session session)
    {
        lock (gate)
        {
            if (current is null || lease.Generation != generation) return;
            vault.Write(Key, session);
            current = session;
        }
    }

    public void Logout()
    {
        vault.Delete(Key);
        Retire(null);
    }

    /// <summary>
    /// Ends the active generation and keeps the stored session for the next start.
    /// </summary>
    public void CloseActive() => Retire(null);

    private void Retire(Session? next)
    {
        CancellationTokenSource previous;
        lock (gate)
        {
            previous = active;
            active = new();
            generation++;
            current = next;
        }
        previous.Cancel();
    }

    public void Dispose()
    {
        CloseActive();
        lock (gate) active.Cancel();
    }
}
