/*
 * Jumps to a message inside a fetched history window, toggles stars and reactions, acknowledges
 * messages the user has fully seen, and turns realtime change notifications into debounced
 * refreshes. Reaction reads and writes share reactionVersion and reactionWrites, so a read
 * overlapping a write drops its result; failed write choices are kept in reactionRetry. Seen
 * messages flow from ObserveViewport or ObserveMediaItem into observedMessages and then
 * AcknowledgeVisible, which sends receipts and advances the read watermark. Realtime changes
 * accumulate in queuedChanges until DrainRealtime starts the debounce timer.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;
using Path=System.IO.Path;

namespace CaltaTor.Windows;

public sealed partial class ChatView : Grid, IDisposable
{
    /// <summary>
    /// Replaces the live history with a window around the target. Bumping historyRevision makes
    /// earlier loads stale, and setting historyAnchor suspends the read watermark until the latest
    /// messages are reopened.
    /// </summary>
    internal async Task FocusMessage(Conversation chat,string id,CancellationToken cancellation=default)
    {
        if(loading||current?.Id!=chat.Id)throw new ClientException("Переписка изменилась. Повторите переход.");
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(lease.Token,cancellation);
        var request=lease with{Token=linked.Token};
        var version=++historyRevision;
        loading=true;
        try
        {
            var values=await History.Context(request,chat,id).ConfigureAwait(true);
            S.Accounts.Check(request);
            // Thrown so the caller learns the jump was superseded rather than showing another
            // chat's context.
            if(disposed||current?.Id!=chat.Id||version!=historyRevision)throw new OperationCanceledException();
            ResetHistoryPaging();
            history=values;
            olderCursor=history.FirstOrDefault()?.Data;
            historyAnchor=id;
            historyNotice.Visibility=Visibility.Visible;
            rendered="";
            RenderMessages(autoScroll:false,ownMessage:false);
            // Deferred to ContextIdle so the new cards exist and are laid out before one is looked
            // up and scrolled into view.
            await Dispatcher.InvokeAsync(()=>
            {
                if(disposed||version!=historyRevision)return;
                var target=messageCards.GetValueOrDefault(id)
                    ??messages.Children.OfType<Border>().FirstOrDefault(b=>b.Tag as string==id);
                if(target is null)return;
                target.BringIntoView();
                target.BorderBrush=Ui.Accent;
                target.BorderThickness=new Thickness(2);
                target.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(.55,1,TimeSpan.FromMilliseconds(300)));
                var group=ChatAlbums.Project(history).FirstOrDefault(item=>item.Grouped
                    &&item.Items.Any(message=>message.Id==id));
                // A target inside an album but not among its directly visible items is opened
                // through OpenMedia instead.
                if(group is not null&&!group.DirectlyVisible.Any(message=>message.Id==id))
                {
                    var child=group.Items.Single(message=>message.Id==id);
                    shell.Run(()=>OpenMedia(child));
                }
            },System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
        finally
        {
            // Runs on failure too, so a failed jump never leaves loading set, and queued realtime
            // changes are drained afterwards.
            loading=false;
            DrainRealtime();
        }
    }
    /// <summary>
    /// starWrites allows one write per message, so a second click while saving is ignored. The new
    /// state inverts the shown flag and is stored locally only if that chat is still open.
    /// </summary>
    private async Task SetStar(Message message,string chat)
    {
        if(!starWrites.Add(message.Id))return;
        var desired=!Json.Flag(message.Data,"windows_starred");
        try
        {
            await History.SetStar(lease,chat,message.Id,desired).ConfigureAwait(true);
            S.Accounts.Check(lease);
            if(current?.Id==chat)
            {
                message.Data["windows_starred"]=desired;
                rendered="";
                RenderMessages(autoScroll:false,ownMessage:false);
            }
            shell.Status(desired?"Сообщение отмечено звёздочкой":"Звёздочка убрана",false);
        }
        catch(OperationCanceledException){}
        catch(Exception error){shell.Status(Ui.Error(error),true);}
        finally{starWrites.Remove(message.Id);}
    }
    MessageReactionService Reactions=>new(S.Api,S.Accounts);
    private void ConfigureReactions()
    {
        var retry=Ui.Button("Повторить загрузку реакций",()=>
        {
            if(current is not null)RefreshReactions(current,historyRevision,
                chatLifetime?.Token??lease.Token);
        });
        reactionNotice.Child=Ui.Glass(Ui.Stack(
            Ui.Label("Реакции пока недоступны. Сообщения продолжают работать.",12,Ui.Muted),retry),8,18);
    }
    /// <summary>
    /// Only one read runs at a time. A call during a read just sets reactionsQueued, and the
    /// finally block then runs one more read for whichever chat is current.
    /// </summary>
    private async Task RefreshReactions(Conversation chat,long revision,CancellationToken cancellation)
    {
        if(reactionsLoading)
        {
            reactionsQueued=true;
            return;
        }
        reactionsLoading=true;
        // Writes bump reactionVersion, so a read that began before a write, or ends while one is
        // pending, is discarded instead of overwriting newer counts.
        var version=reactionVersion;
        try
        {
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            var ids=history.Where(HistoryService.Eligible).Select(message=>message.Id).ToArray();
            var values=await Reactions.Read(lease with{Token=timeout.Token},ids).ConfigureAwait(true);
            if(!IsCurrent(chat,revision)||version!=reactionVersion||reactionWrites.Count>0)return;
            foreach(var message in history)if(values.TryGetValue(message.Id,out var groups))
                message.Data["windows_reactions"]=MessageReactionPolicy.Encode(groups);
            reactionNotice.Visibility=Visibility.Collapsed;
            RenderMessages(autoScroll:false,ownMessage:false);
        }
        catch(OperationCanceledException) when(cancellation.IsCancellationRequested){}
        catch
        {
            // A timeout or server error shows the retry notice; cancellation by the caller stays
            // silent.
            if(IsCurrent(chat,revision))reactionNotice.Visibility=Visibility.Visible;
        }
        finally
        {
            reactionsLoading=false;
            if(reactionsQueued&&!disposed&&current is not null&&!lease.Token.IsCancellationRequested)
            {
                reactionsQueued=false;
                RefreshReactions(current,historyRevision,chatLifetime?.Token??lease.Token);
            }
        }
    }
    /// <summary>
    /// Each group becomes a button whose content is swapped for a compact emoji-and-count label.
    /// Buttons stay disabled while a write for this message is pending.
    /// </summary>
    private void AddReactionBar(StackPanel body,Message message)
    {
        if(!HistoryService.Eligible(message))return;
        var groups=MessageReactionPolicy.Decode(message.Data["windows_reactions"]);
        if(groups.Count==0)return;
        var panel=new WrapPanel{Margin=new Thickness(0,7,0,0),MaxWidth=480};
        foreach(var group in groups)
        {
            var button=Ui.Button($"{(group.Reacted?"Убрать":"Добавить")} реакцию {group.Emoji} · {group.Count}",
                ()=>SetReaction(message,group.Emoji));
            button.Content=Ui.Label($"{group.Emoji}  {group.Count}",14,
                group.Reacted?Ui.Accent:Ui.Text,true);
            button.MinWidth=52;button.MinHeight=36;
            button.Padding=new Thickness(9,5,9,5);button.Margin=new Thickness(0,0,5,4);
            button.Background=group.Reacted?Ui.Card:Ui.GlassFill();
            button.BorderBrush=group.Reacted?Ui.Accent:Ui.GlassEdge;
            button.IsEnabled=!reactionWrites.Contains(message.Id);
            button.Tag="message-reaction";
            AutomationProperties.SetItemStatus(button,group.Reacted?"Ваша реакция":"");
            panel.Children.Add(button);
        }
        body.Children.Add(panel);
    }
    /// <summary>
    /// Offers the fixed palette plus any emoji already on the message, without duplicates. An emoji
    /// whose last save failed is labelled for retry.
    /// </summary>
    private void AddReactionMenu(ContextMenu menu,Message message)
    {
        if(!HistoryService.Eligible(message))return;
        var chat=current?.Id;if(chat is null)return;
        var groups=MessageReactionPolicy.Decode(message.Data["windows_reactions"]);
        var menuItem=new MenuItem{Header="Реакция",IsEnabled=!reactionWrites.Contains(message.Id)};
        foreach(var emoji in MessageReactionPolicy.Palette.Concat(groups.Select(group=>group.Emoji)).Distinct())
        {
            var key=chat+"|"+message.Id+"|"+emoji;
            var reacted=groups.Any(group=>group.Emoji==emoji&&group.Reacted);
            var item=new MenuItem
            {
                Header=reactionRetry.ContainsKey(key)?emoji+" · повторить сохранение":
                    emoji+(reacted?" · убрать вашу реакцию":""),
                IsCheckable=true,IsChecked=reacted
            };
            item.Click+=(_,_)=>SetReaction(message,emoji);menuItem.Items.Add(item);
        }
        menu.Items.Insert(0,menuItem);
    }
    /// <summary>
    /// The wanted state toggles the stored history row, unless an earlier attempt for the same
    /// chat, message and emoji failed. That attempt is repeated as is: if removing 👍 failed,
    /// clicking 👍 again retries the removal rather than adding it back. The retry entry is dropped
    /// only on success.
    /// </summary>
    private async Task SetReaction(Message displayed,string emoji)
    {
        var chat=current;if(chat is null||!reactionWrites.Add(displayed.Id))return;
        var revision=historyRevision;
        var key=chat.Id+"|"+displayed.Id+"|"+emoji;
        var stored=history.FirstOrDefault(message=>message.Id==displayed.Id);
        var groups=MessageReactionPolicy.Decode(stored?.Data["windows_reactions"]);
        var desired=!reactionRetry.TryGetValue(key,out var retry)?
            !groups.Any(group=>group.Emoji==emoji&&group.Reacted):retry;
        reactionRetry[key]=desired;
        // Bumped before and after the write so any overlapping reaction read is discarded.
        reactionVersion++;
        try
        {
            var request=lease with{Token=chatLifetime?.Token??lease.Token};
            var saved=await Reactions.Set(request,chat.Id,displayed.Id,emoji,desired).ConfigureAwait(true);
            S.Accounts.Check(request);reactionRetry.Remove(key);
            if(IsCurrent(chat,revision))
            {
                var updated=history.FirstOrDefault(message=>message.Id==displayed.Id);
                // The server's groups are stored only on a row that is still visible in history.
                if(updated?.Visible==true)
                    updated.Data["windows_reactions"]=MessageReactionPolicy.Encode(saved.Groups);
                reactionNotice.Visibility=Visibility.Collapsed;
                shell.Status(desired?"Реакция добавлена":"Реакция убрана",false);
            }
        }
        catch(OperationCanceledException){}
        catch(Exception error)
        {
            if(IsCurrent(chat,revision))
            {
                reactionNotice.Visibility=Visibility.Visible;
                shell.Status(Ui.Error(error)+" Повторите ту же реакцию для сохранения.",true);
            }
        }
        finally
        {
            reactionWrites.Remove(displayed.Id);reactionVersion++;
            if(IsCurrent(chat,revision))
            {
                rendered="";bubbleVersions.Remove(displayed.Id);
                RenderMessages(autoScroll:false,ownMessage:false);
            }
        }
    }
    MessageReadReceipts ReadReceipts=>new(S.Api,S.Accounts,S.Vault);
    private void ResetReadVisibility()
    {
        observedMessages.Clear();acknowledgedMessages.Clear();
        receiptRetry.Clear();lastWatermark=null;
    }
    /// <summary>
    /// Opening a visible message's media counts as seeing it, even if its card was never wholly in
    /// view.
    /// </summary>
    private void ObserveMediaItem(Message message)
    {
        if(!message.Visible||current is null)return;
        observedMessages.Add(message.Id);AcknowledgeVisible();
    }
    /// <summary>
    /// Counts messages as seen only while this view and the window are active, no load runs, and
    /// the element lies wholly inside ReadableViewport.
    /// </summary>
    private void ObserveViewport()
    {
        if(disposed||!active||!shell.IsActive||current is null||loading)return;
        foreach(var (id,element) in visibleMessageElements)if(IsFullyVisibleForRead(element))
            observedMessages.Add(id);
        AcknowledgeVisible();
    }
    /// <summary>
    /// The part of the scroll viewport not covered by the floating header or the composer. For
    /// example, bars ending at 70 and the composer starting at 600 in a 680-high viewport give a
    /// rectangle from 70 with height 530.
    /// </summary>
    internal Rect ReadableViewport
    {
        get
        {
            var obscuredTop=floatingReadBars is null||!floatingReadBars.IsVisible?0:Math.Max(0,
                floatingReadBars.TranslatePoint(new Point(0,floatingReadBars.ActualHeight),scroll).Y);
            var toolbarBottom=obscuredTop;
            var composerTop=composerHost.IsVisible?Math.Min(scroll.ViewportHeight,
                composerHost.TranslatePoint(new Point(),scroll).Y):scroll.ViewportHeight;
            return new Rect(0,obscuredTop,Math.Max(0,scroll.ViewportWidth),Math.Max(0,composerTop-toolbarBottom));
        }
    }
    internal bool IsFullyVisibleForRead(FrameworkElement element)
    {
        // TransformToAncestor throws InvalidOperationException when scroll is not an ancestor,
        // which counts as not visible.
        if(!element.IsLoaded||!element.IsVisible||element.ActualWidth<1||element.ActualHeight<1)return false;
        try{var viewport=ReadableViewport;return viewport.Contains(element.TransformToAncestor(scroll)
            .TransformBounds(new Rect(element.RenderSize)));}catch(InvalidOperationException){return false;}
    }
    /// <summary>
    /// markingVisible allows one pass at a time; calls made during a pass are dropped, not queued.
    /// </summary>
    private async Task AcknowledgeVisible()
    {
        if(markingVisible||disposed||!active||!shell.IsActive||current is null)return;
        markingVisible=true;
        var chat=current;var revision=historyRevision;
        var request=lease with{Token=chatLifetime?.Token??lease.Token};
        try
        {
            var rows=history.Where(m=>m.Visible).ToArray();
            // A missing retry time defaults to DateTimeOffset.MinValue, so never-tried messages
            // qualify. At most 100 ids go out per pass.
            var eligible=rows.Where(m=>m.Sender!=lease.Owner&&observedMessages.Contains(m.Id)
                &&!acknowledgedMessages.Contains(m.Id)&&receiptRetry.GetValueOrDefault(m.Id)<=DateTimeOffset.UtcNow)
                .Select(m=>m.Id).Take(100).ToArray();
            if(eligible.Length>0)
            {
                // Set ten seconds ahead before sending, so a failed receipt is not retried sooner
                // than that.
                foreach(var id in eligible)receiptRetry[id]=DateTimeOffset.UtcNow.AddSeconds(10);
                try
                {
                    var acknowledged=await ReadReceipts.Read(request,chat.Id,eligible).ConfigureAwait(true);
                    if(!IsCurrent(chat,revision))return;
                    acknowledgedMessages.UnionWith(acknowledged);
                }
                catch(OperationCanceledException){throw;}
                catch{}
            }
            // While an anchored context window is shown, the watermark stays where it is.
            if(!IsCurrent(chat,revision)||historyAnchor is not null)return;
            var retained=ReadReceipts.Confirmed(request,chat);
            var ambiguous=new HashSet<string>();
            // With older pages still unloaded, the oldest row's album may continue past the
            // window, so an unresolved album key is passed to SafeWatermark as ambiguous.
            if(olderAvailable&&rows.FirstOrDefault() is{} oldest)
            {
                var key=ChatAlbums.Key(oldest);
                if(key is not null&&!resolvedAlbums.Contains(key))ambiguous.Add(key);
            }
            var safe=ChatAlbums.SafeWatermark(rows,observedMessages,retained,ambiguous,lease.Owner);
            // MarkRead is sent only when the safe watermark differs from the last one sent.
            if(safe is not null&&safe.Id!=lastWatermark)
            {
                var value=await S.Chats.MarkRead(request,chat.Id,safe.Id).ConfigureAwait(true);
                if(!IsCurrent(chat,revision))return;
                ReadReceipts.Remember(request,chat.Id,value);lastWatermark=safe.Id;
            }
        }
        catch(OperationCanceledException){}
        catch{}
        finally{markingVisible=false;}
    }
    internal bool RealtimeHealthy=>realtime?.Ready??false;
    internal TimeSpan RealtimePollInterval=>timer.Interval;
    internal Task RunRealtimeFallbackForCheck()=>Refresh(realtime?.Ready??false);
    private void ConfigureRealtime()
    {
        // One-shot debounce: the tick stops the timer. If a refresh or load is running, the
        // changes stay queued for the DrainRealtime that follows that work.
        realtimeDebounce.Tick+=async(_,_)=>
        {
            realtimeDebounce.Stop();
            if(disposed||refreshing||loading||olderLoading||queuedChanges==ChatChange.None)return;
            queuedChanges=ChatChange.None;await Refresh(true);
        };
    }
    private void RestartRealtime()
    {
        realtime?.Dispose();realtime=null;remoteActivity="";
        timer.Interval=TimeSpan.FromSeconds(3);
        // With a fixture but no connector, no realtime connection is made, though the poll
        // interval is still reset to three seconds.
        if(disposed||S.Fixture is not null&&S.RealtimeConnector is null)return;
        var next=new ChatRealtime(S.Api,S.Accounts,lease,current?.Id,
            current?.Type!="saved",S.RealtimeConnector);
        realtime=next;
        // Change flags are ORed into queuedChanges. A conversation change while the list is hidden
        // reloads the conversation list through shell and closes the chat actions popup.
        next.Changed+=changes=>
        {
            queuedChanges|=changes;
            if(!listVisible&&changes.HasFlag(ChatChange.Conversation))
                shell.Run(async()=>
                {
                    var request=lease with{Token=chatLifetime?.Token??lease.Token};
                    var snapshot=await S.Chats.Load(request).ConfigureAwait(true);
                    S.Accounts.Check(request);
                    shell.UpdateConversations(snapshot);chatActions.IsOpen=false;
                });
            DrainRealtime();
        };
        // Connection and activity changes refresh the remote status 80 ms later.
        next.ConnectionChanged+=_=>DispatcherAfter(80,RefreshRemoteStatus);
        next.ActivityChanged+=_=>DispatcherAfter(80,RefreshRemoteStatus);
        next.Start();
    }
    /// <summary>
    /// Starts the debounce only when it is not already running, so a burst of changes produces one
    /// refresh.
    /// </summary>
    private void DrainRealtime()
    {
        if(!disposed&&queuedChanges!=ChatChange.None&&!realtimeDebounce.IsEnabled)
            realtimeDebounce.Start();
    }
    /// <summary>
    /// Typing is reported only while the view and window are active, no load runs, the composer has
    /// focus and its text is not blank.
    /// </summary>
    private void PublishTyping()=>
        realtime?.SetTyping(active&&shell.IsActive&&!loading&&composer.IsKeyboardFocusWithin
            &&!string.IsNullOrWhiteSpace(composer.Text));
    private void StopRealtime()
    {
        realtimeDebounce.Stop();realtime?.Dispose();realtime=null;
        queuedChanges=ChatChange.None;remoteActivity="";
    }
    internal bool RecordingForSound=>HasRecording;
    private bool HasRecording=>capture is not null||voiceReady is not null;
}
