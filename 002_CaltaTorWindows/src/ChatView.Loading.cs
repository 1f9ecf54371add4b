/*
 * Switches the view to a conversation, loads its newest history page, then starts detached
 * decoration: starred flags, reactions, group sender profiles and peer presence. Each load bumps
 * historyRevision and replaces chatLifetime. Late results are dropped unless IsCurrent still
 * accepts the chat and revision captured at their start. The loading flag blocks editing, the
 * history panel and realtime refreshes until the load's finally clears it and drains queued
 * realtime changes. The rest handles edit mode (entered by BeginEdit, left by AbandonEditor), the
 * floating glass header and composer, and the side history panel.
 */
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using CaltaTor.Core;
namespace CaltaTor.Windows;
public sealed partial class ChatView:Grid, IDisposable {
 /// <summary>
 /// Resets all per-chat state before the first await, so nothing from the previous chat shows while
 /// the new page is in flight.
 /// </summary>
 async Task LoadInitialChat(Conversation chat) {
  S.Accounts.Check(lease);
  // Skipped while a previous load is still running, so only a chat that finished loading has its
  // composer text stored as its draft.
  if(current is not null&&!loading)
   SaveCurrentDraft();
  AbandonEditor();
  // Cancelling the old source stops that chat's detached requests. The new source is linked to the
  // lease, so ending the session cancels it too.
  chatLifetime?.Cancel();chatLifetime?.Dispose();
  chatLifetime=CancellationTokenSource.CreateLinkedTokenSource(lease.Token);
  var lifetime=chatLifetime.Token;
  // Requests started for an earlier load now carry an older revision and are discarded when they
  // return.
  var revision=++historyRevision;
  loading=true;ResetReadVisibility();
  groupProfiles.Clear();resolvedAlbums.Clear();selectedAlbumMessages.Clear();reactionNotice.Visibility=Visibility.Collapsed;
  ResetHistoryPaging();historyAnchor=null;historyNotice.Visibility=Visibility.Collapsed;peerPresence=null;peerFetched=default;
  headerError="";connectionLost=false;initialHistoryFailed=false;shell.RetireOnceVoice();CancelVoice();onceCapability=false;current=chat;RestartRealtime();history=[];rendered="";reply=null;editing=null;
  replyLabel.Text="";restoringScroll=false;pendingScrollAnchor=null;
  title.Text=chat.Name;UpdateChatSubtitle();headerAvatar.Background=Ui.Brush("#092C3A");
  // A fresh avatar is built only to borrow its label, which is detached first because a WPF
  // element can have only one visual parent.
  var oldAvatar=Ui.Avatar(chat.Name,44);var avatarLabel=oldAvatar.Child;oldAvatar.Child=null;
  // Group chats get a left-aligned title with the avatar on the left; other chats centre the title
  // and dock the avatar on the right.
  bool group=chat.Type=="group";
  chatHeader.Margin=group?new(14,10,14,6):new(14,12,14,6);chatHeader.CornerRadius=new(group?20:26);
  title.TextAlignment=subtitle.TextAlignment=group?TextAlignment.Left:TextAlignment.Center;
  DockPanel.SetDock(headerAvatar,group?Dock.Left:Dock.Right);headerAvatar.Margin=group?new(0,0,12,0):new(14,0,0,0);
  headerAvatar.Child=chat.Type=="saved"?Ui.Symbol("bookmark",23,Ui.Accent):avatarLabel;
  S.Avatars.Apply(headerAvatar,lease,chat.Avatar);welcome.Visibility=Visibility.Collapsed;
  chatHeader.Visibility=composerHost.Visibility=Visibility.Visible;
  composer.Text=S.Chats.Draft(lease,chat.Id);composer.IsEnabled=true;RenderToolbar();RenderInbox();messages.Children.Clear();
  // On a failure other than a chat switch, the catch sets a retry time five seconds ahead. A
  // connection failure leaves the header error and message list empty; any other error sets a
  // header error and lists the error text.
  try {
   // Linking the timeout to the chat lifetime lets the first catch filter tell the two apart. A
   // timeout leaves lifetime uncancelled, so it reaches the general catch as a failed load.
   using var timeout=CancellationTokenSource.CreateLinkedTokenSource(lifetime);
   timeout.CancelAfter(InitialLoadTimeout);
   var request=lease with{Token=timeout.Token};
   var page=await S.Chats.HistoryPage(request,chat.Id,null);
   await S.Crypto.Decode(request,chat,page.Items);
   if(!IsCurrent(chat,revision))return;
   olderCursor=page.Before;olderAvailable=page.HasMore;
   // Sorts by the created_at text with Id as tie-breaker; a row without created_at sorts ahead as
   // an empty string.
   history=page.Items.OrderBy(x=>Json.Text(x.Data,"created_at","")).ThenBy(x=>x.Id).ToList();
   // Notifications remain current only while the companion runs, so its baseline is this loaded window,
   // not durable per-chat state that can be stale after restarts or another client's read state syncs.
   shell.Sounds.Baseline(history);
   loading=false;
   UpdateChatSubtitle();rendered="\0";RenderMessages(scrollToEnd:true);
   composer.Focus();
   // Awaiting an empty callback at Loaded priority lets the rendered messages finish layout before
   // the secondary requests start.
   await Dispatcher.InvokeAsync(()=>{},DispatcherPriority.Loaded);
   if(!IsCurrent(chat,revision))return;
   // Started without awaiting; each one checks the revision itself before touching the view.
   DecorateQuietly(chat,history,revision,lifetime);RefreshPeer(chat,revision,lifetime);LoadOnceCapability(chat,revision,lifetime);
  } catch(OperationCanceledException) when(lifetime.IsCancellationRequested) {/* newer chat or stale-session shutdown owns the header */}
  catch(Exception ex) {if(IsCurrent(chat,revision)){initialHistoryFailed=true;retryHistoryAfter=DateTimeOffset.UtcNow.AddSeconds(5);connectionLost=IsConnectionFailure(ex);headerError=connectionLost?"":"Переписка недоступна";messages.Children.Clear();if(!connectionLost)messages.Children.Add(Ui.Label(Ui.Error(ex),14,Ui.Muted));}}
  finally {
   /* Detached decoration may fail after the response; an old attempt must not unlock a newer chat. */
   if(IsCurrent(chat,revision)) {
    // Cleared on failure as well as success, so a failed load does not keep blocking editing, the
    // history panel or realtime refreshes.
    loading=false;UpdateChatSubtitle();
    // Realtime events during this load would otherwise be lost if every REST request happened to succeed quickly.
    DrainRealtime();
   }
  }
 }
 /// <summary>
 /// Decorate works on deep clones, so the live history is not mutated while it may be re-rendered.
 /// Only windows_starred is copied back, matched by Id, and every other change on the clones is
 /// discarded. A failure or the five-second timeout leaves the rendered messages as they are.
 /// </summary>
 async Task DecorateQuietly(Conversation chat,List<Message> rows,long revision,CancellationToken cancellation) {
  RefreshReactions(chat,revision,cancellation);
  if(chat.Type=="group")LoadGroupProfiles(chat,rows,revision,cancellation);
  try {
   using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation);
   timeout.CancelAfter(TimeSpan.FromSeconds(5));
   var copies=rows.Select(m=>new Message((JsonObject)m.Data.DeepClone())).ToList();
        await History.Decorate(lease with{Token=timeout.Token},copies);
   if(!IsCurrent(chat,revision))return;
   foreach(var copy in copies){var target=history.FirstOrDefault(m=>m.Id==copy.Id);if(target is not null)target.Data["windows_starred"]=copy.Data["windows_starred"]?.DeepClone();}
   RenderMessages(scrollToEnd:false);
  }catch(Exception){/* Secondary tool state arrived too late; already-rendered message stays exact. */}
 }
 /// <summary>
 /// Asks only for senders whose id parses as a GUID and that are not cached yet. Returned profiles
 /// for other keys are ignored.
 /// </summary>
 async Task LoadGroupProfiles(Conversation chat,IReadOnlyList<Message> rows,long revision,CancellationToken cancellation) {
  var ids=rows.Select(m=>m.Sender).Distinct().Where(id=>Guid.TryParse(id,out _)&&!groupProfiles.ContainsKey(id)).ToArray();
  if(ids.Length==0)return;
  try {
   using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation);timeout.CancelAfter(TimeSpan.FromSeconds(5));
   var loaded=await S.Publications.Profiles(lease with{Token=timeout.Token},ids);
   if(!IsCurrent(chat,revision))return;
   foreach(var p in loaded)if(ids.Contains(p.Key))groupProfiles[p.Key]=p.Value;
   RenderMessages(false,true);
  }catch{/* History remains useful when a sender's profile is temporarily unavailable. */}
 }
 /// <summary>
 /// Queries only direct chats with a GUID peer: at most once per 15 seconds after a success, and
 /// never while metadataBusy marks one in flight. A failure clears the presence without updating
 /// peerFetched, so the next call is not throttled.
 /// </summary>
 async Task RefreshPeer(Conversation chat,long revision,CancellationToken cancellation) {
  if(chat.Type!="direct"||!Guid.TryParse(chat.Peer,out _)||metadataBusy||DateTimeOffset.UtcNow-peerFetched<TimeSpan.FromSeconds(15))return;
  metadataBusy=true;
  try {
   using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation);
   timeout.CancelAfter(TimeSpan.FromSeconds(5));
   var presence=await new PresenceService(S.Api,S.Accounts).Read(lease with{Token=timeout.Token},chat.Peer!);
   if(!IsCurrent(chat,revision))return;peerPresence=presence;peerFetched=DateTimeOffset.UtcNow;UpdateChatSubtitle();
  } catch(Exception) {
   if(!IsCurrent(chat,revision))return;peerPresence=null;UpdateChatSubtitle();
  } finally{metadataBusy=false;}
 }
 /// <summary>Suppresses chat-only visibility commitment while a just-captured caption is being saved.</summary>
 internal bool CaptionSavePending=>staging;
 /// <summary>
 /// Escape cancels only while editing and is marked handled then; otherwise it reaches the composer
 /// normally.
 /// </summary>
 void ConfigureEditing() {
  cancelEditButton.Content=Ui.Label("Отмена",12,Ui.Accent);cancelEditButton.MinHeight=26;cancelEditButton.Padding=new(8,3,8,3);cancelEditButton.Margin=new(8,0,0,4);cancelEditButton.Visibility=Visibility.Collapsed;
  cancelEditButton.Click+=(_,_)=>CancelEdit();
  composer.PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Escape&&editing is not null){e.Handled=true;CancelEdit();}};
 }
 /// <summary>
 /// Bumping editIntentVersion makes any BeginEdit still awaiting the server, and any SameEditor
 /// check, see a changed intent and stop.
 /// </summary>
 void AbandonEditor() {
  ++editIntentVersion;
  editLifetime?.Cancel();editLifetime?.Dispose();editLifetime=null;editing=null;unresolvedEdit=null;
  draftBeforeEdit=replyBeforeEdit=labelBeforeEdit=null;cancelEditButton.Visibility=Visibility.Collapsed;
 }
 void CancelEdit() {
  // The saved draft, reply and label are read before AbandonEditor clears them, and are restored
  // only if an edit was actually active.
  var draft=draftBeforeEdit;var reply=replyBeforeEdit;var label=labelBeforeEdit;bool wasEditing=editing is not null;AbandonEditor();
  if(wasEditing) {
   this.reply=reply;replyLabel.Text=label??"";composer.Text=draft??"";composer.Focus();
  }
  UpdateComposerAction();
 }
 void ReplyTo(Message message) {
  // Cancels any edit first. The label shows at most 70 characters of the text, or of the preview
  // when there is none, so a 100-character message shows its first 70.
  CancelEdit();reply=message.Id;string text=message.Content.Length>0?message.Content:Message.PreviewOf(message.Data);replyLabel.Text="Ответ: "+text[..Math.Min(text.Length,70)];composer.Focus();
 }
 /// <summary>
 /// Asks the server for the editable message under a 12-second timeout and decodes it. Silently
 /// gives up if the chat, edit intent or composerRevision changed meanwhile.
 /// </summary>
 async Task BeginEdit(Conversation chat,Message message) {
  if(disposed||current?.Id!=chat.Id||loading)return;
  var intent=++editIntentVersion;var revision=composerRevision;
  using var timeout=CancellationTokenSource.CreateLinkedTokenSource(lease.Token,chatLifetime?.Token??lease.Token);
  timeout.CancelAfter(TimeSpan.FromSeconds(12));var request=lease with{Token=timeout.Token};
  await shell.Run(async()=>{
   var allowed=await S.Chats.OpenEdit(request,chat.Id,message);
   await S.Crypto.Decode(request,chat,[allowed]);
   S.Accounts.Check(request);
   if(disposed||current?.Id!=chat.Id||editIntentVersion!=intent||composerRevision!=revision)return;
   if(!MessageActionPolicy.CanEditOwn(allowed,lease.Owner,S.Api.Origin))throw new ClientException("Это сообщение нельзя изменить.");
   // Saved only when no edit is active, so going from one edit to another still restores the text
   // from before the first edit.
   if(editing is null){draftBeforeEdit=composer.Text;replyBeforeEdit=reply;labelBeforeEdit=replyLabel.Text;}
   editLifetime?.Cancel();editLifetime?.Dispose();
   editLifetime=CancellationTokenSource.CreateLinkedTokenSource(lease.Token,chatLifetime?.Token??lease.Token);
   editing=allowed;unresolvedEdit=null;reply=null;replyLabel.Text=allowed.Kind=="text"?"Редактирование сообщения":"Редактирование подписи";
   cancelEditButton.Visibility=Visibility.Visible;composer.Text=allowed.Content;UpdateComposerAction();composer.Focus();composer.CaretIndex=composer.Text.Length;
  });
 }
 /// <summary>
 /// ReferenceEquals requires the very Message object that began the edit, not merely one with the
 /// same Id.
 /// </summary>
 bool SameEditor(Conversation chat,Message editor,long intent)=>!disposed&&current?.Id==chat.Id&&ReferenceEquals(editing,editor)&&editIntentVersion==intent&&!lease.Token.IsCancellationRequested;
 /// <summary>
 /// Puts the scroll viewer at index 0 so it spans the whole grid under the header (z-index 2) and
 /// the bottom-aligned composer (z-index 3), then restyles both as glass.
 /// </summary>
 void InstallFloatingBars(Grid main,DockPanel oldLayout) {
  /* A future scroll surface can safely occupy the window's full client height because the composer occupies
     its own bottom glass lane.  No empty inset is reserved merely to keep the messages above the bar. */
  floatingReadBars=oldLayout;oldLayout.Children.Remove(scroll);oldLayout.Children.Remove(composerHost);
  oldLayout.VerticalAlignment=VerticalAlignment.Top;
  main.Children.Insert(0,scroll);Panel.SetZIndex(oldLayout,2);
  composerHost.VerticalAlignment=VerticalAlignment.Bottom;Panel.SetZIndex(composerHost,3);
  main.Children.Add(composerHost);
  AudioHost.Margin=new(14,0,14,6);historyNotice.Margin=new(14,0,14,6);
  chatHeader.Margin=new(14,12,14,6);chatHeader.Padding=new(10,7,10,7);chatHeader.CornerRadius=new(26);
  title.FontSize=16;subtitle.FontSize=11;headerAvatar.Width=headerAvatar.Height=36;headerAvatar.CornerRadius=new(18);
  moreButton.Width=moreButton.Height=38;moreButton.MinHeight=38;moreButton.Padding=new(8);
  composerHost.Margin=new(14,6,14,12);composer.MinHeight=42;composer.Padding=new(12,10,12,10);
  primaryAction.Width=primaryAction.Height=44;primaryAction.MinHeight=44;messages.MaxWidth=960;oldLayout.MaxWidth=1000;
  composerHost.MaxWidth=1000;
  ApplyBackdrop(chatHeader);
  foreach(var glass in FindGlass(composerHost))ApplyBackdrop(glass);
  oldLayout.SizeChanged+=(_,_)=>ApplyReadBarLayout();
  composerHost.SizeChanged+=(_,_)=>{ApplyReadBarLayout();LayoutSearch();};
  Loaded+=(_,_)=>ApplyReadBarLayout();
 }
 /// <summary>
 /// Depth-first search that stops descending at a Border with a top-left radius of at least 20 and
 /// a background, so glass nested inside a match is not returned.
 /// </summary>
 static IEnumerable<Border> FindGlass(DependencyObject root) {
  for(int i=0;i<VisualTreeHelper.GetChildrenCount(root);i++) {
   var child=VisualTreeHelper.GetChild(root,i);
   if(child is Border {CornerRadius.TopLeft:>=20,Background: not null} b)yield return b;else foreach(var nested in FindGlass(child))yield return nested;
  }
 }
 /// <summary>
 /// Rebuilds a child-bearing border as three layers: a blurred VisualBrush of the scroll viewer, a
 /// tint, and the original content with its original padding. The border's own padding is zeroed so
 /// the blur reaches its edges. The decorative layers skip hit testing.
 /// </summary>
 void ApplyBackdrop(Border glass) {
  var content=glass.Child;if(content is null)return;var padding=glass.Padding;
  glass.Child=null;glass.Padding=new(0);glass.Background=Brushes.Transparent;
  var stack=new Grid();
  var brush=new VisualBrush(scroll){ViewboxUnits=BrushMappingMode.Absolute,Stretch=Stretch.Fill};
  var blurred=new Rectangle{Fill=brush,Effect=new System.Windows.Media.Effects.BlurEffect{Radius=16,RenderingBias=System.Windows.Media.Effects.RenderingBias.Performance},
   Opacity=.58,IsHitTestVisible=false};
  stack.Children.Add(blurred);
  stack.Children.Add(new Border{Background=Ui.AdaptiveGradient(
   "#CD28292D","#D216181B"),IsHitTestVisible=false});
  stack.Children.Add(new Border{Child=content,Padding=padding});
  glass.Child=stack;
  glass.Loaded+=(_,_)=>LayoutChatbarBackdrop(glass,stack,brush);
  glass.SizeChanged+=(_,_)=>LayoutChatbarBackdrop(glass,stack,brush);
  scroll.SizeChanged+=(_,_)=>LayoutChatbarBackdrop(glass,stack,brush);
 }
 CaltaTor.Core.HistoryService History=>new(S.Api,S.Accounts,S.Crypto);
 void CloseHistory() {
  historyPanel?.Dispose();historyPanel=null;searchHost.Child=null;searchHost.Visibility=Visibility.Collapsed;
  if(ColumnDefinitions.Count>2)ColumnDefinitions[2].Width=new(0);
 }
 /// <summary>
 /// At 1200 px or wider, the panel takes column 2 at 380 px. Narrower, it overlays column 1 from
 /// the right, with its width clamped to 260–390 of the space past column 0. For example, 900 wide
 /// with a 300 first column gives 600, clamped to 390.
 /// </summary>
 void LayoutSearch() {
  if(historyPanel is null)return;
  bool inline=ActualWidth>=1200;
  Grid.SetColumn(searchHost,inline?2:1);ColumnDefinitions[2].Width=new(inline?380:0);
  searchHost.Width=inline?double.NaN:Math.Min(390,Math.Max(260,ActualWidth-ColumnDefinitions[0].ActualWidth));
  searchHost.HorizontalAlignment=inline?HorizontalAlignment.Stretch:HorizontalAlignment.Right;
 }
 /// <summary>
 /// The callback captures this chat, so FocusMessage refuses a jump from the panel once another
 /// chat is current.
 /// </summary>
 void OpenHistory(CaltaTor.Core.HistoryKind kind=CaltaTor.Core.HistoryKind.All) {
  if(current is null||loading)return;
  CloseHistory();
  var chat=current;
  historyPanel=new(shell,chat,kind,(id,ct)=>FocusMessage(chat,id,ct));
  historyPanel.CloseRequested+=CloseHistory;
  searchHost.Child=historyPanel;searchHost.Visibility=Visibility.Visible;LayoutSearch();
 }
 /// <summary>
 /// Reopening the current chat leaves the history context that FocusMessage shows.
 /// </summary>
 void ConfigureHistoryNotice()=>historyNotice.Child=Ui.Glass(Ui.Row(Ui.Label("Сообщение из истории",13,Ui.Muted),
  Ui.Button("К последним сообщениям",()=>{if(current is not null)OpenChat(current);},false)),10,24);
}
