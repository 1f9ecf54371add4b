/*
 * A window owned by the shell lets the user settle a saved, unfinished publication batch upload,
 * either by sending it again or by cancelling it. The constructor captures an account lease and
 * throws if the batch has nothing pending. Both buttons run the same local Recover routine, and
 * only one run can be active at a time. Closing the window cancels the window's own token. When
 * the lease's token is cancelled, the window is closed.
 */
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using CaltaTor.Core;

namespace CaltaTor.Windows;

internal sealed class PublicationRecoveryWindow : Window
{
    public PublicationRecoveryWindow(Shell shell, Action complete)
    {
        Lease lease = shell.Services.Accounts.Capture();
        PublicationBatchUpload batch = shell.Services.PublicationBatch;
        PublicationBatchIntent pending = batch.Pending(lease) ?? throw new ClientException("Отправка уже завершена. Откройте редактор заново.");
        Owner = shell;
        Title = "Проверка публикации — CaltaTor";
        Width = 510;
        Height = 350;
        Background = Ui.Background;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        TextBlock status = Ui.Label($"Сохранена отправка {(pending.Destination == PublicationDestination.Reel ? "Reels" : "истории")}. Сначала проверьте её результат; новые копии не создаются.");
        StackPanel panel = new() { Margin = new Thickness(24) };
        panel.Children.Add(status);
        Button check = Ui.Button("Проверить отправку", () => { });
        Button cancel = Ui.Button("Отменить отправку", () => { });
        panel.Children.Add(check);
        panel.Children.Add(cancel);
        Content = panel;
        bool busy = false;
        bool closed = false;
        CancellationTokenSource lifetime = new();
        CancellationToken token = lifetime.Token;
        // The lease callback may fire off the UI thread, so Close is queued through the
        // Dispatcher.
        CancellationTokenRegistration retired = lease.Token.Register(() => Dispatcher.BeginInvoke(Close));
        // If a Recover run is still awaiting, disposal waits until its finally block runs.
        Closed += (_, _) => { closed = true; lifetime.Cancel(); retired.Unregister(); if (!busy) lifetime.Dispose(); };
        async Task Recover(bool cancelRequest)
        {
            // This guard stops a second click from starting an overlapping run.
            if (busy) return;
            busy = true;
            check.IsEnabled = cancel.IsEnabled = false;
            try
            {
                if (cancelRequest)
                {
                    await batch.Cancel(lease);
                    status.Text = "Отправка отменена. Черновик сохранён.";
                }
                else
                {
                    // The passed callback throws OperationCanceledException once the window has
                    // closed. That exception is ignored below.
                    await batch.Send(lease, () => token.ThrowIfCancellationRequested());
                    PublicationBatchIntent? intent = batch.Completed(lease, pending.DraftId);
                    PublicationEditorRecipe? draft = shell.Services.PublicationEditor.Load(lease, pending.Destination);
                    // The draft is discarded only if it still has the pending DraftId and its
                    // current serialization hashes to the recorded RecipeSha256, so edits made
                    // after the upload are kept.
                    if (intent != null && draft?.DraftId == pending.DraftId
                        && intent.RecipeSha256 == Convert.ToHexStringLower(SHA256.HashData(PublicationEditorModel.Serialize(draft, lease.Owner))))
                        shell.Services.PublicationEditor.Discard(lease, draft);
                    // complete runs even when the draft is kept.
                    complete();
                }
                if (!closed) Close();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (!closed) status.Text = Ui.Error(ex); }
            finally { busy = false; if (closed) lifetime.Dispose(); else check.IsEnabled = cancel.IsEnabled = true; }
        }
        check.Click += (_, _) => _ = Recover(false);
        cancel.Click += (_, _) => _ = Recover(true);
    }
}
