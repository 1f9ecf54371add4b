using System.Windows;
using System.Windows.Controls;
using CaltaTor.Core;

namespace CaltaTor.Windows;

/// <summary>
/// Edits the caption of one of the owner's Reels. Save commits only over the caption read on
/// opening, so a change made elsewhere is reported, not overwritten; an unconfirmed save keeps its
/// attempt (the text is locked) and the next Save retries that same attempt. Refresh reads the
/// current caption again and drops any kept attempt.
/// </summary>
public sealed class ReelCaptionWindow : Window
{
    private readonly Lease lease; private readonly string id; private readonly ReelCaptionService service;
    private readonly TextBox input = Ui.Input("Описание Reels", "", true);
    private readonly TextBlock status = Ui.Label("Загрузка…", 13, Ui.Muted);
    private readonly Button save, refresh;
    private ReelCaptionSnapshot? snapshot; private ReelCaptionAttempt? unconfirmed;
    /// <summary>Raised with the confirmed caption after a save.</summary>
    public event Action<string>? Saved;

    public ReelCaptionWindow(Shell shell, Lease lease, string id)
    {
        this.lease = lease; this.id = id;
        service = new(shell.Services.Api, shell.Services.Accounts);
        Title = "Описание Reels — CaltaTor";
        Width = 480; Height = 420; MinWidth = 360; MinHeight = 320;
        Background = Ui.Background; Foreground = Ui.Text; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        input.Tag = "reel-caption-text"; input.MaxLength = ReelCaptionService.CaptionLimit; input.MinHeight = 160;
        status.Tag = "reel-caption-status";
        save = Ui.Button("Сохранить", () => _ = Call(Save)); save.Tag = "reel-caption-save";
        refresh = Ui.Button("Перечитать", () => _ = Call(Open), false); refresh.Tag = "reel-caption-refresh";
        save.IsEnabled = refresh.IsEnabled = false;
        var layout = new DockPanel { Margin = new(20) };
        var header = Ui.Label("Описание Reels", 20, Ui.Text, true);
        var footer = Ui.Stack(status, Ui.Row(save, refresh));
        DockPanel.SetDock(header, Dock.Top); DockPanel.SetDock(footer, Dock.Bottom);
        header.Margin = new(0, 0, 0, 12); input.Margin = new(0, 0, 0, 12);
        layout.Children.Add(header); layout.Children.Add(footer); layout.Children.Add(input);
        Content = layout;
        var retired = lease.Token.Register(() => Dispatcher.BeginInvoke(Close));
        Closed += (_, _) => retired.Dispose();
        Loaded += (_, _) => _ = Call(Open);
    }

    private async Task Open()
    {
        snapshot = null; unconfirmed = null; input.IsReadOnly = false;
        status.Text = "Загрузка…";
        snapshot = await service.Open(lease, id);
        input.Text = snapshot.Caption; status.Text = "";
    }

    private async Task Save()
    {
        status.Text = "Сохранение…";
        var saved = unconfirmed is { } attempt ? await service.Retry(lease, attempt) : await service.Edit(lease, snapshot!, input.Text);
        snapshot = saved; unconfirmed = null; input.IsReadOnly = false;
        input.Text = saved.Caption; status.Text = "Описание сохранено";
        Saved?.Invoke(saved.Caption);
    }

    /// <summary>Both buttons are off while a call runs; Save stays off without a snapshot.</summary>
    private async Task Call(Func<Task> work)
    {
        save.IsEnabled = refresh.IsEnabled = false;
        try { await work(); }
        catch (OperationCanceledException) when (lease.Token.IsCancellationRequested) { return; }
        catch (ReelCaptionUnconfirmed error) { unconfirmed = error.Attempt; input.IsReadOnly = true; status.Text = error.Message; }
        // The caption changed elsewhere: the typed text stays in the box, and only Refresh is offered.
        catch (ReelCaptionConflict error) { snapshot = null; status.Text = error.Message; }
        catch (Exception error) { status.Text = Ui.Error(error); }
        save.IsEnabled = snapshot is not null; refresh.IsEnabled = true;
    }
}
