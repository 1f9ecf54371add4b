/*
 * Searches one conversation's history through HistoryService and lists matching messages as rows
 * with media previews, a star toggle and a jump-to-message button. The account lease captured at
 * construction is re-linked to a local cancellation source, so disposing the panel cancels work
 * tied to its token, and cancelling the account token closes the panel. Start builds a fresh
 * HistorySearch from the filter controls, More pages further into it, and Render rebuilds rows and
 * the author list from everything loaded so far. Each async path rechecks the closed flag and the
 * revision counter after awaiting, so output from a superseded search or a closed panel is
 * dropped. A one-second timer prunes ineligible results and, every fifteenth tick, rechecks access
 * to the chat.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;

namespace CaltaTor.Windows;

internal sealed class HistoryPanel : UserControl, IDisposable
{
  /// <summary>
  /// Raised by Close after Dispose has run, so handlers see a panel that is already torn down.
  /// </summary>
  public event Action? CloseRequested;

  private readonly Shell shell;
  private readonly Conversation chat;
  /// <summary>
  /// The captured lease with its token swapped for lifetime's token; cancelling lifetime ends this
  /// panel's work without cancelling the account's own token.
  /// </summary>
  private readonly Lease owner;
  private readonly HistoryService service;
  private readonly CancellationTokenSource lifetime;
  private readonly MediaStore media;
  /// <summary>
  /// Registration on the original account token; Dispose removes it so the close callback cannot
  /// fire after the panel is gone.
  /// </summary>
  private readonly CancellationTokenRegistration retired;
  private readonly Func<string, CancellationToken, Task> open;
  private readonly StackPanel rows = new();
  private readonly TextBox query = Ui.Input("Текст сообщения или подпись");
  private readonly TextBox from;
  private readonly TextBox through;
  private readonly ComboBox kind = new();
  private readonly ComboBox sender = new();
  private readonly CheckBox dates = new()
  {
    Content = "Выбрать период",
    Foreground = Ui.Text,
    Margin = new Thickness(0, 10, 0, 10),
  };
  private readonly TextBlock status = Ui.Label("", 13, Ui.Muted);
  public HistoryPanel(
    Shell shell,
    Conversation chat,
    HistoryKind initial,
    Func<string, CancellationToken, Task> open)
  {
    this.shell = shell;
    this.chat = chat;
    this.open = open;
    Lease captured = shell.Services.Accounts.Capture();
    // Linked to the account token, so lifetime is cancelled either when the account token is or
    // when Dispose cancels it directly.
    lifetime = CancellationTokenSource.CreateLinkedTokenSource(captured.Token);
    owner = captured with { Token = lifetime.Token };
    service = new HistoryService(
      shell.Services.Api,
      shell.Services.Accounts,
      shell.Services.Crypto);
    // The media store shares the panel's lease, so its token is cancelled when the panel is
    // disposed.
    media = new MediaStore(shell.Services.Api, shell.Services.Accounts, owner);
    Background = Ui.Panel;
    Foreground = Ui.Text;
    DockPanel root = new() { Margin = new Thickness(16) };
    Content = root;
    DockPanel header = new();
    Button close = Ui.Icon("close", "Закрыть поиск", Close);
    close.Width = close.Height = 36;
    close.MinHeight = 36;
    DockPanel.SetDock(close, Dock.Right);
    header.Children.Add(close);
    header.Children.Add(Ui.Label("Поиск в чате", 21, Ui.Text, true));
    StackPanel top = Ui.Stack(
      header,
      new Border { Child = Ui.LineLabel(chat.Name, 13, Ui.Muted), Margin = new Thickness(0, 4, 0, 14) });
    kind.ItemsSource = titles;
    // The index maps straight onto HistoryKind, and Filter casts it back, so titles must keep the
    // enum's order.
    kind.SelectedIndex = (int)initial;
    kind.Tag = "history-kind";
    // Only the two fixed choices at first; Render replaces this list once results name other
    // senders.
    sender.ItemsSource = new[] { new Choice("", "Все авторы"), new Choice(owner.Owner, "Я") };
    sender.SelectedIndex = 0;
    sender.Tag = "history-sender";
    query.MaxLength = 300;
    query.Tag = "Текст сообщения или подпись";
    Grid selectors = new();
    selectors.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    selectors.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    kind.Margin = new Thickness(0, 6, 8, 8);
    sender.Margin = new Thickness(8, 6, 0, 8);
    Grid.SetColumn(sender, 1);
    selectors.Children.Add(kind);
    selectors.Children.Add(sender);
    Grid period = new() { Visibility = Visibility.Collapsed };
    period.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    period.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    StackPanel fromBox = Ui.Stack(Ui.Label("С (дд.мм.гггг)", 12, Ui.Muted), from = Ui.Input("дд.мм.гггг"));
    fromBox.Margin = new Thickness(0, 0, 8, 0);
    StackPanel throughBox = Ui.Stack(Ui.Label("По (включительно)", 12, Ui.Muted), through = Ui.Input("дд.мм.гггг"));
    throughBox.Margin = new Thickness(8, 0, 0, 0);
    Grid.SetColumn(throughBox, 1);
    period.Children.Add(fromBox);
    period.Children.Add(throughBox);
    // Default period is the last month up to today; it is read only while the dates box is
    // checked.
    from.Text = DateTime.Today.AddMonths(-1).ToString("dd.MM.yyyy");
    through.Text = DateTime.Today.ToString("dd.MM.yyyy");
    dates.Checked += (_, _) => period.Visibility = Visibility.Visible;
    dates.Unchecked += (_, _) => period.Visibility = Visibility.Collapsed;
    find = Ui.Button("Найти", () => Start(), true);
    find.HorizontalAlignment = HorizontalAlignment.Right;
    find.MinWidth = 130;
    top.Children.Add(Ui.Glass(
      Ui.Stack(query, selectors, dates, period, find),
      10,
      20));
    DockPanel.SetDock(top, Dock.Top);
    root.Children.Add(top);
    more = Ui.Button("Продолжить поиск", () => More(), false);
    StackPanel footer = Ui.Stack(status, more);
    footer.Margin = new Thickness(0, 10, 0, 0);
    DockPanel.SetDock(footer, Dock.Bottom);
    root.Children.Add(footer);
    ScrollViewer results = Ui.Scroll(rows);
    results.Tag = "history-results-scroll";
    root.Children.Add(results);
    results.ScrollChanged += (_, e) =>
    {
      // Infinite scroll: only a downward move ending within 100 pixels of the bottom loads more,
      // and More ignores calls while a page is loading, so bursts of scroll events do not stack
      // requests.
      if (e.VerticalChange > 0 && results.ScrollableHeight - results.VerticalOffset < 100) _ = More();
    };
    query.KeyDown += (_, e) => { if (e.Key == Key.Return) { e.Handled = true; _ = Start(); } };
    // Restarting the timer on every keystroke means a search runs only after 350 ms without
    // typing; the IsLoaded guard ignores text set before the panel is shown.
    query.TextChanged += (_, _) => { if (IsLoaded) { debounce.Stop(); debounce.Start(); } };
    debounce.Tick += (_, _) => { debounce.Stop(); _ = Start(); };
    // updatingFilters stops Render's own reassignment of the sender list from starting a new
    // search.
    kind.SelectionChanged += (_, _) => { if (IsLoaded && !updatingFilters) _ = Start(); };
    sender.SelectionChanged += (_, _) => { if (IsLoaded && !updatingFilters) _ = Start(); };
    Loaded += async (_, _) =>
    {
      timer.Start();
      await Start();
      // Focus moves to the query box only after the first search has finished or failed.
      query.Focus();
    };
    // The token may be cancelled on any thread, so Close is queued onto the UI dispatcher.
    retired = captured.Token.Register(
      () => Dispatcher.BeginInvoke(Close));
    timer.Tick += async (_, _) => await ValidateVisible();
    // Unloading also disposes; the closed flag makes a later Close or Dispose call harmless.
    Unloaded += (_, _) => Dispose();
  }
  public void Close()
  {
    Dispose();
    CloseRequested?.Invoke();
  }
  public void Dispose()
  {
    if (closed) return;
    closed = true;
    // Bumping revision makes every pending operation's Check throw once it resumes.
    revision++;
    timer.Stop();
    debounce.Stop();
    searching?.Cancel();
    searching?.Dispose();
    // Cancelling lifetime cancels owner's token and, through the link, any searching source
    // derived from it.
    lifetime.Cancel();
    retired.Dispose();
    media.Dispose();
    lifetime.Dispose();
    rows.Children.Clear();
    search?.Results.Clear();
    search?.Senders.Clear();
  }
  /// <summary>
  /// Throws OperationCanceledException, which every caller swallows, when the panel closed or a
  /// newer search started since the caller recorded expected.
  /// </summary>
  private void Check(long expected)
  {
    shell.Services.Accounts.Check(owner);
    if (closed || revision != expected) throw new OperationCanceledException();
  }
  private HistoryFilter Filter()
  {
    DateTime? first = null;
    DateTime? last = null;
    // Both dates must match dd.MM.yyyy exactly, so a day written without its leading zero fails;
    // the ClientException is caught by Start and shown in the status line.
    if (dates.IsChecked == true)
    {
      if (!DateTime.TryParseExact(from.Text, "dd.MM.yyyy",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateTime fromDate) ||
          !DateTime.TryParseExact(through.Text, "dd.MM.yyyy",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateTime throughDate))
        throw new ClientException("Укажите даты в формате дд.мм.гггг.");
      first = fromDate;
      last = throughDate;
    }
    return new HistoryFilter(
      query.Text,
      (HistoryKind)kind.SelectedIndex,
      (sender.SelectedItem as Choice)?.Id ?? "",
      first,
      last);
  }
  private async Task Start()
  {
    // Ignored while a star toggle or jump is running, so those cannot race a result reset.
    if (closed || acting) return;
    debounce.Stop();
    searching?.Cancel();
    searching?.Dispose();
    searching = CancellationTokenSource.CreateLinkedTokenSource(owner.Token);
    long version = ++revision;
    // Rows and search are cleared before awaiting, so More cannot page the old search while the
    // new one loads.
    rows.Children.Clear();
    search = null;
    busy = true;
    status.Text = "Ищем в истории…";
    more.IsEnabled = false;
    try
    {
      HistoryFilter filter = Filter();
      activeKind = filter.Kind;
      // The search gets its own linked token, letting the next Start cancel just this search while
      // Dispose still reaches it through lifetime.
      search = service.Search(owner with { Token = searching.Token }, chat, filter);
      await search.LoadMore();
      Check(version);
      Render();
    }
    catch (OperationCanceledException) { }
    catch (Exception ex)
    {
      // Only the newest search may report an error; a superseded one fails quietly.
      if (!closed && version == revision)
      {
        search = null;
        status.Text = Ui.Error(ex);
      }
    }
    finally
    {
      // A superseded run leaves busy alone, because the newer Start owns it now.
      if (!closed && version == revision)
      {
        busy = false;
        UpdateButtons();
      }
    }
  }
  /// <summary>
  /// Keeps the current revision instead of bumping it; if Start runs during the await, Check
  /// discards the page.
  /// </summary>
  private async Task More()
  {
    if (busy || acting || closed || search is null) return;
    long version = revision;
    busy = true;
    UpdateButtons();
    try
    {
      await search.LoadMore();
      Check(version);
      Render();
    }
    catch (OperationCanceledException) { }
    catch (Exception ex)
    {
      if (!closed && version == revision)
      {
        rows.Children.Clear();
        status.Text = Ui.Error(ex);
      }
    }
    finally
    {
      if (!closed && version == revision)
      {
        busy = false;
        UpdateButtons();
      }
    }
  }
  private void UpdateButtons()
  {
    // More stays enabled only while a search exists and has neither finished nor hit its result
    // limit.
    more.IsEnabled = !busy && !acting && search is { Finished: false, LimitReached: false };
    find.IsEnabled = !acting;
  }
  /// <summary>
  /// Rebuilds every row from the accumulated results on each call rather than appending the newest
  /// page.
  /// </summary>
  private void Render()
  {
    if (search is null || closed) return;
    rows.Children.Clear();
    // The chosen author is restored by Id after the list is rebuilt, falling back to all authors
    // if that sender is no longer listed.
    string selected = (sender.SelectedItem as Choice)?.Id ?? "";
    List<Choice> choices = [new Choice("", "Все авторы"), new Choice(owner.Owner, "Я")];
    // The user's own Id is excluded because it already appears as the fixed "Я" entry; the other
    // senders are sorted by display name.
    choices.AddRange(search.Senders
      .Where(x => x.Key != owner.Owner)
      .OrderBy(x => x.Value)
      .Select(x => new Choice(x.Key, x.Value)));
    updatingFilters = true;
    sender.ItemsSource = choices;
    sender.SelectedItem = choices.FirstOrDefault(c => c.Id == selected) ?? choices[0];
    updatingFilters = false;
    // Only eligible messages become rows, and the status count below uses the same predicate, so
    // the two agree.
    foreach (Message message in search.Results.Where(HistoryService.Eligible))
    {
      DockPanel row = new() { Margin = new Thickness(0, 2, 0, 2) };
      // Previews appear only for images, videos and round video notes; the third argument marks
      // anything but an image as video.
      if (!string.IsNullOrWhiteSpace(message.Media) &&
          message.Kind is "image" or "video" or "video_note")
      {
        MediaPreview preview = new(
          media, message.Media,
          message.Kind != "image", "", () => _ = Open(message),
          message.Kind == "video_note")
        {
          MinWidth = 70,
          MaxWidth = 96,
          Margin = new Thickness(0, 0, 10, 0),
        };
        DockPanel.SetDock(preview, Dock.Left);
        row.Children.Add(preview);
      }
      Button star = Ui.Icon("star", Json.Flag(message.Data, "windows_starred")
        ? "Убрать звёздочку"
        : "Добавить звёздочку", () => _ = Star(message));
      star.Content = Ui.Symbol("star", 20, Json.Flag(message.Data, "windows_starred")
        ? Ui.Brush("#FFB340")
        : Ui.Muted);
      star.Width = star.Height = 42;
      DockPanel.SetDock(star, Dock.Right);
      row.Children.Add(star);
      string author = message.Sender == owner.Owner
        ? "Вы"
        : search!.Senders.GetValueOrDefault(message.Sender, "Участник");
      // The timestamp comes from created_at in the message data and is shown in local time with
      // Russian month names.
      DateTimeOffset stamp = DateTimeOffset.Parse(Json.Text(message.Data, "created_at", ""));
      string date = stamp.ToLocalTime().ToString("d MMM yyyy · HH:mm",
        System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));
      // Long text is cut to 260 characters plus an ellipsis, so a 300-character message shows its
      // first 260; a decryption error replaces the text, and blank text falls back to the data
      // preview.
      string body = message.Content.Length > 260 ? message.Content[..260] + "…" : message.Content;
      if (Json.Flag(message.Data, "decryption_error"))
        body = "Зашифрованное сообщение — нужны ключи этого аккаунта";
      if (string.IsNullOrWhiteSpace(body)) body = Message.PreviewOf(message.Data);
      Button openButton = Ui.Button("Перейти к сообщению", () => _ = Open(message));
      openButton.Content = Ui.Stack(
        Ui.Label($"{author} · {date}", 12, Ui.Muted),
        Ui.Label(body),
        Ui.Label(message.Kind switch
        {
          "image" => "Фотография",
          "video" or "video_note" => "Видео",
          "voice" => "Голосовое сообщение",
          "file" => "Файл",
          _ => "Перейти к сообщению",
        }, 12, Ui.Accent));
      openButton.Tag = "history-result";
      openButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
      openButton.Margin = new Thickness();
      openButton.Padding = new Thickness(8);
      openButton.Background = System.Windows.Media.Brushes.Transparent;
      openButton.BorderThickness = new Thickness();
      row.Children.Add(openButton);
      rows.Children.Add(Ui.Box(row, Ui.Card, 8, 23));
    }
    // The empty-state text tells a finished search with no hits apart from a partial scan that may
    // still find matches further back.
    if (rows.Children.Count == 0)
      rows.Children.Add(Ui.Label(
        search.Finished
          ? "Сообщений по этим условиям не найдено."
          : "В просмотренной части совпадений нет. Продолжите поиск.",
        16, Ui.Muted));
    // Reads, for example, "Найдено: 3 · просмотрено: 200", with the undecrypted count added only
    // when it is above zero.
    status.Text = $"Найдено: {search.Results.Count(HistoryService.Eligible)} · просмотрено: {search.Inspected}" +
      (search.Unreadable > 0 ? $" · не расшифровано: {search.Unreadable}" : "") +
      (search.LimitReached ? "\nДостигнут лимит результатов. Уточните запрос или период." :
       search.Finished ? "\nПоиск завершён." : "\nЕсть более ранние сообщения.");
    UpdateButtons();
  }
  /// <summary>
  /// The message is confirmed through service.Current before the host callback runs with the
  /// panel's token, then the panel closes; on failure the results are cleared and the error is
  /// shown.
  /// </summary>
  private async Task Open(Message message)
  {
    if (acting || busy || closed) return;
    acting = true;
    UpdateButtons();
    long version = revision;
    try
    {
      await service.Current(owner, chat.Id, message.Id);
      Check(version);
      await open(message.Id, owner.Token);
      Check(version);
      Close();
    }
    catch (OperationCanceledException) { }
    catch (Exception ex)
    {
      if (!closed)
      {
        rows.Children.Clear();
        search?.Results.Clear();
        status.Text = Ui.Error(ex);
      }
    }
    finally
    {
      acting = false;
      if (!closed) UpdateButtons();
    }
  }
  private async Task Star(Message message)
  {
    if (acting || busy || closed) return;
    acting = true;
    UpdateButtons();
    long version = revision;
    try
    {
      // The toggle is based on the flag currently held in the message data; that data changes only
      // after the server call succeeds.
      bool desired = !Json.Flag(message.Data, "windows_starred");
      await service.SetStar(owner, chat.Id, message.Id, desired);
      Check(version);
      message.Data["windows_starred"] = desired;
      // In the starred view an unstarred message drops out of the results at once instead of
      // waiting for a new search.
      if (activeKind == HistoryKind.Starred && !desired)
        search?.Results.Remove(message);
      Render();
    }
    catch (OperationCanceledException) { }
    catch (Exception ex)
    {
      if (!closed) status.Text = Ui.Error(ex);
    }
    finally
    {
      acting = false;
      if (!closed) UpdateButtons();
    }
  }
  /// <summary>
  /// Runs on every tick of the one-second timer; the local pruning happens every tick, while the
  /// remote access check runs only on every fifteenth.
  /// </summary>
  private async Task ValidateVisible()
  {
    if (closed || search is null) return;
    if (!busy && !acting)
    {
      int removed = search.Results.RemoveAll(static m => !HistoryService.Eligible(m));
      if (removed > 0) Render();
    }
    // ticks advances on every call, so a fifteenth tick that lands while busy is skipped until the
    // next multiple of fifteen, not retried on the next second.
    if (++ticks % 15 != 0 || busy || acting || validating)
      return;
    validating = true;
    long version = revision;
    try
    {
      await service.Accessible(owner, chat.Id);
      Check(version);
    }
    catch (OperationCanceledException) { }
    catch (Exception ex)
    {
      // Losing access to the chat clears both the results and the rows rather than leaving stale
      // matches visible.
      if (!closed && version == revision)
      {
        search.Results.Clear();
        rows.Children.Clear();
        status.Text = Ui.Error(ex);
      }
    }
    finally
    {
      validating = false;
    }
  }
  private readonly Button find;
  private readonly Button more;
  private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
  private HistorySearch? search;
  private readonly DispatcherTimer debounce = new() { Interval = TimeSpan.FromMilliseconds(350) };
  /// <summary>
  /// busy covers a page load, acting covers a jump or star toggle, validating blocks overlapping
  /// access checks, and updatingFilters suppresses selection events during Render.
  /// </summary>
  private bool closed, busy, acting, validating, updatingFilters;
  /// <summary>
  /// Increases with each Start and on Dispose; async work compares it after awaiting to detect that
  /// it was superseded.
  /// </summary>
  private long revision;
  private int ticks;
  private CancellationTokenSource? searching;
  private HistoryKind activeKind;

  private static readonly string[] titles =
  [
    "Все сообщения", "Текст", "Фотографии", "Видео",
    "Голосовые", "Файлы", "Ссылки", "Закреплённые", "Со звёздочкой",
  ];
  /// <summary>
  /// ToString returns Label so the combo box shows the name; an empty Id means all authors.
  /// </summary>
  private sealed record Choice(string Id, string Label)
  {
    public override string ToString() => Label;
  }
}
