using CaltaTor.Core;
using CaltaTor.Windows.Auth;
using CaltaTor.Windows.Platform;

namespace CaltaTor.Windows;

/// <summary>
/// The program's services, built once at start and disposed on exit. Every HTTP call, sign-in
/// included, goes through one handler: the network normally, the OfflineFixture under --ui-test.
/// </summary>
internal sealed class ShellServices : IDisposable
{
    private readonly HttpMessageHandler handler;
    private readonly PublicationWorkingDirectory working;

    public ShellServices(Uri origin, string? key, WindowsVault vault, OfflineFixture? fixture, string? mediaToolRoot)
    {
        Vault = vault;
        Fixture = fixture;
        handler = fixture ?? (HttpMessageHandler)new SocketsHttpHandler();
        Accounts = new Accounts(vault);
        Api = new BackendClient(origin, handler, Accounts, key);
        SignIn = new PhoneSignIn(origin, handler, key);
        Chats = new ChatService(Api, Accounts, vault);
        Crypto = new ChatCrypto(Api, Accounts, vault);
        Outbox = new Outbox(Api, Accounts, vault);
        Avatars = new AvatarCache(Api);
        Publications = new PublicationService(Api, Accounts);
        PublicationUpload = new PublicationUploadService(Accounts, vault);
        PublicationBatch = new PublicationBatchUpload(Api, Accounts, vault);
        // One owned session folder for the program's lifetime; folders of earlier runs that ended
        // without cleaning up are removed when it is created.
        working = new PublicationWorkingDirectory(Path.Combine(Path.GetTempPath(), "CaltaTor-editor"));
        EditorWorkingPath = working.Path;
        PublicationEditor = new PublicationEditorStore(vault, Accounts, EditorWorkingPath);
        PublicationMedia = new PublicationMediaTool(mediaToolRoot);
        PublicationRenderer = new PublicationRenderEngine(PublicationEditor, PublicationMedia, Accounts, EditorWorkingPath);
        VoiceOnce = new VoiceOnceService(Api, Accounts);
        VoiceOnceOutbox = new VoiceOnceJournal(VoiceOnce, Accounts, vault);
        RealtimeConnector = fixture is null ? new RealtimeConnector(origin, key) : null;
    }

    public Accounts Accounts { get; }
    public BackendClient Api { get; }
    public WindowsVault Vault { get; }
    public OfflineFixture? Fixture { get; }
    public PhoneSignIn SignIn { get; }
    public Outbox Outbox { get; }
    public ChatService Chats { get; }
    public ChatCrypto Crypto { get; }
    public AvatarCache Avatars { get; }
    public PublicationService Publications { get; }
    public PublicationEditorStore PublicationEditor { get; }
    public PublicationBatchUpload PublicationBatch { get; }
    public PublicationRenderEngine PublicationRenderer { get; }
    public PublicationMediaTool PublicationMedia { get; }
    public PublicationUploadService PublicationUpload { get; }
    public string EditorWorkingPath { get; }
    public VoiceOnceService VoiceOnce { get; }
    public VoiceOnceJournal VoiceOnceOutbox { get; }
    public RealtimeConnector? RealtimeConnector { get; set; }

    /// <summary>
    /// Retiring the account first cancels every lease, so running requests stop before the
    /// services and the handler under them go away. The stored session stays for the next start.
    /// </summary>
    public void Dispose()
    {
        Accounts.Dispose();
        working.Dispose();
        handler.Dispose();
    }
}
