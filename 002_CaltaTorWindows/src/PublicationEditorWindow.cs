/*
 * Runs the modal story and Reels editor. Media goes into a draft recipe saved on the device, and
 * the user edits it with crop, filter, overlay, drawing and trim tools, previews it, then renders,
 * stages and sends it as a publication batch. Each edit builds a new immutable recipe and passes
 * it through Change, or through a gesture, into PublicationEditorHistory; it is saved together
 * with the previously persisted recipe. Update rebuilds the controls from history.Value under the
 * syncing flag, then queues a delayed video frame load. Long work goes through Run, which disables
 * editing, ties cancellation to the window and the account lease, and reports errors in the status
 * line.
 */
global using PublicationEditor = CaltaTor.Windows.PublicationEditorWindow;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;

namespace CaltaTor.Windows;

/// <summary>
/// Every service call made by the window uses the lease captured in the constructor. When the lease
/// token is cancelled, the window closes.
/// </summary>
public sealed class PublicationEditorWindow : Window
{
    private readonly Shell shell;
    private readonly Lease lease;
    private readonly Action complete;
    private readonly PublicationEditorHistory history;
    /// <summary>
    /// Holds the recipe most recently passed to a successful Save. It is handed back as the third
    /// argument of the next Save and is replaced only after that call returns.
    /// </summary>
    private PublicationEditorRecipe persisted;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Linked token source for the Run action in progress. It is null when no action runs, and the
    /// cancel button cancels it.
    /// </summary>
    private CancellationTokenSource? operation;
    private readonly CancellationTokenRegistration accountCancellation;
    private readonly TextBlock details = Ui.Label("", 12, Ui.Muted);
    /// <summary>
    /// Colour given to new text, emoji and drawn layers. The palette combo box overwrites it.
    /// </summary>
    private string brushColor = "#FFFFFF";
    private double brushSize = 0.028;
    private bool erasing;
    /// <summary>
    /// Decoded bitmaps keyed by asset id, used by PublicationCanvas.Render. For video assets the
    /// entry holds the frame last taken at the time stored in pictureTimes.
    /// </summary>
    private readonly Dictionary<string, BitmapSource> pictures = [];
    private readonly Dictionary<string, double> pictureTimes = [];
    /// <summary>
    /// State for the single delayed video frame load. The key is item id plus start time, and the
    /// revision counter lets a finished load detect that a newer request replaced it.
    /// </summary>
    private CancellationTokenSource? thumbnailJob;
    private string? thumbnailKey;
    private int thumbnailRevision;
    private readonly Image canvas = new() { Stretch = System.Windows.Media.Stretch.Uniform };
    private readonly Viewbox viewport = new() { Stretch = System.Windows.Media.Stretch.Uniform };
    private readonly StackPanel strip = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel tools = new();
    private readonly TextBlock status = Ui.Label("", 13, Ui.Muted);
    private readonly TextBox caption = Ui.Input("Подпись публикации", "", true);
    private readonly TextBox layerText = Ui.Input("Текст или эмодзи");
    private readonly TextBox trimStart = Ui.Input("Начало, секунды");
    private readonly TextBox trimEnd = Ui.Input("Конец, секунды");
    private readonly ComboBox audience = new() { MinHeight = 40 };
    private readonly ComboBox layers = new() { MinHeight = 40 };
    private readonly CheckBox mute = new() { Content = "Без звука", Foreground = Ui.Text, Margin = new Thickness(0, 8, 0, 8) };
    private readonly Button publish;
    private readonly Button cancel;
    private readonly Button cancelSaved;
    private readonly Button toolApply;
    private readonly Button toolCancel;
    private readonly Slider trimStartSlider;
    private readonly Slider trimEndSlider;
    /// <summary>
    /// syncing is true while Update writes control values, so the change handlers ignore those
    /// writes. publicationLocked is set when a saved batch is pending or completed.
    /// </summary>
    private bool busy, closed, syncing, publicationLocked;
    /// <summary>
    /// Recipe captured when the current tool session began. CancelTool saves it back, and ApplyTool
    /// drops it.
    /// </summary>
    private PublicationEditorRecipe? toolEntry;
    private PublicationElementKind? drawTool;
    private string? selectedLayer;
    private PublicationOverlay? stroke;
    private VideoSurface? player;
    private Window? playback;

    /// <summary>
    /// Editing is allowed only when no Run action is active, the window is not closing, and no
    /// saved publication blocks the draft.
    /// </summary>
    private bool CanEdit => !busy && !closed && !publicationLocked;

    /// <summary>
    /// Picks which window to show for the captured account. A pending upload opens the composer, a
    /// pending batch opens the recovery window, an already open editor is brought forward, and
    /// otherwise a new modal editor starts.
    /// </summary>
    public static void Open(Shell shell, bool reel, Action complete)
    {
        if (shell.Services.PublicationUpload.Pending(shell.Services.Accounts.Capture()) is not null)
        {
            new PublicationComposer(shell, reel, complete).ShowDialog();
            return;
        }
        if (shell.Services.PublicationBatch.Pending(shell.Services.Accounts.Capture()) is not null)
        {
            new PublicationRecoveryWindow(shell, complete).ShowDialog();
            return;
        }
        var existing = shell.OwnedWindows.OfType<PublicationEditorWindow>().FirstOrDefault();
        if (existing is not null) { existing.Activate(); return; }
        new PublicationEditorWindow(shell, reel, complete).ShowDialog();
    }

    public PublicationEditorWindow(Shell shell, bool reel, Action complete)
    {
        this.shell = shell;
        this.complete = complete;
        lease = shell.Services.Accounts.Capture();
        Owner = shell;
        Title = (reel ? "Новый Reels" : "Редактор истории") + " — CaltaTor";
        Width = 1080; Height = 820; MinWidth = 800; MinHeight = 660;
        Background = Ui.Background;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var destination = reel ? PublicationDestination.Reel : PublicationDestination.Story;
        // Restores the saved draft for this destination or creates an empty one. It is saved at
        // once, and the history starts from that recipe.
        persisted = shell.Services.PublicationEditor.Load(lease, destination)
            ?? PublicationEditorModel.Create(lease.Owner, destination);
        shell.Services.PublicationEditor.Save(lease, persisted);
        history = new PublicationEditorHistory(persisted);
        var root = new DockPanel { Margin = new Thickness(20) };
        var footer = new StackPanel();
        publish = Ui.Button("Опубликовать", () => _ = Publish());
        cancel = Ui.Button("Отменить обработку", () => operation?.Cancel(), false);
        cancelSaved = Ui.Button("Отменить сохранённую отправку", () => CancelSaved(), false);
        // Both buttons start collapsed. Run shows the cancel button while an action runs, and
        // Update shows cancelSaved only when a batch is pending.
        cancel.Visibility = cancelSaved.Visibility = Visibility.Collapsed;
        footer.Children.Add(details);
        footer.Children.Add(status);
        footer.Children.Add(Ui.Row(publish, cancel, cancelSaved));
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        var title = Ui.Label(reel ? "Создать Reels" : "Создать историю", 26, Ui.Text, true);
        title.Margin = new Thickness(0, 0, 0, 12);
        DockPanel.SetDock(title, Dock.Top);
        root.Children.Add(title);
        var columns = new Grid();
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(335) });
        var left = new DockPanel { Margin = new Thickness(0, 0, 18, 0) };
        var stripScroll = new ScrollViewer
        {
            Content = strip,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Height = 62
        };
        DockPanel.SetDock(stripScroll, Dock.Top);
        left.Children.Add(stripScroll);
        canvas.Width = 360; canvas.Height = 640;
        canvas.MouseLeftButtonDown += DrawStart;
        canvas.MouseMove += DrawMove;
        canvas.MouseLeftButtonUp += DrawEnd;
        viewport.Child = canvas;
        left.Children.Add(new Border
        {
            Background = System.Windows.Media.Brushes.Black,
            Child = viewport,
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true
        });
        columns.Children.Add(left);
        Grid.SetColumn(tools, 1);
        var toolScroll = Ui.Scroll(tools);
        Grid.SetColumn(toolScroll, 1);
        columns.Children.Add(toolScroll);
        root.Children.Add(columns);
        Content = root;

        tools.Children.Add(Ui.Button(reel ? "Добавить видео" : "Добавить фото или видео", () => _ = Import(false), false));
        toolApply = Ui.Button("Применить инструмент", ApplyTool, false);
        toolCancel = Ui.Button("Отменить инструмент", CancelTool, false);
        toolApply.Content = "Применить";
        toolCancel.Content = "Отмена";
        tools.Children.Add(Ui.Row(toolApply, toolCancel));
        tools.Children.Add(Ui.Row(Ui.Button("Отменить", Undo, false), Ui.Button("Вернуть", Redo, false)));
        tools.Children.Add(Ui.Row(Ui.Button("↻ Поворот", () => EditItem(i => i with { Crop = i.Crop with { QuarterTurns = (i.Crop.QuarterTurns + 1) % 4 } }), false),
            Ui.Button("Отразить", () => EditItem(i => i with { Crop = i.Crop with { Mirror = !i.Crop.Mirror } }), false)));
        tools.Children.Add(Ui.Row(Ui.Button("Вписать", () => EditItem(i => i with { Crop = i.Crop with { Fit = PublicationFit.Fit } }), false),
            Ui.Button("Заполнить", () => EditItem(i => i with { Crop = i.Crop with { Fit = PublicationFit.Fill } }), false)));
        var aspect = new ComboBox();
        aspect.MinHeight = 38;
        aspect.ItemsSource = new[] { "9:16", "1:1", "4:5", "16:9", "Оригинал" };
        aspect.SelectedIndex = 0;
        // Tag holds a function that Update calls to reselect the index from the model. For
        // example, Aspect 0.8 gives index 2, a null aspect (original) gives 4, and 9/16 or any
        // unlisted value falls back to 0.
        aspect.Tag = new Func<int>(() => Current?.Crop.Aspect switch
        {
            1 => 1, 0.8 => 2, 16.0 / 9 => 3, null => 4, _ => 0
        });
        // Turns the chosen index back into an aspect ratio. Index 2 gives 0.8, index 4 gives null,
        // and index 0 gives 9/16. The syncing check stops Update's own reselection from being
        // written back as an edit.
        aspect.SelectionChanged += (_, _) => { if (!syncing) EditItem(i => i with { Crop = i.Crop with { Aspect = aspect.SelectedIndex switch { 1 => 1, 2 => .8, 3 => 16.0 / 9, 4 => (double?)null, _ => 9.0 / 16 } } }); };
        tools.Children.Add(aspect);
        AddSlider("Масштаб", 1, 4, () => Current?.Crop.Zoom ?? 1, v => EditItem(i => i with { Crop = i.Crop with { Zoom = v } }));
        AddSlider("Сдвиг по X", -1, 1, () => Current?.Crop.PanX ?? 0, v => EditItem(i => i with { Crop = i.Crop with { PanX = v } }));
        AddSlider("Сдвиг по Y", -1, 1, () => Current?.Crop.PanY ?? 0, v => EditItem(i => i with { Crop = i.Crop with { PanY = v } }));
        var filters = new ComboBox();
        filters.MinHeight = 38;
        filters.ItemsSource = new[] { "Оригинал", "Тёплый", "Холодный", "Чёрно-белый", "Плёнка", "Насыщенный" };
        filters.SelectedIndex = 0;
        // The filter index and PublicationEditorFilter are cast to each other, so the list order
        // must follow the enum values.
        filters.Tag = new Func<int>(() => Current?.Filter.Kind is { } filter ? (int)filter : 0);
        filters.SelectionChanged += (_, _) => { if (!syncing) EditItem(i => i with { Filter = i.Filter with { Kind = (PublicationEditorFilter)filters.SelectedIndex } }); };
        tools.Children.Add(filters);
        AddSlider("Сила фильтра", 0, 1, () => Current?.Filter.Intensity ?? 0.7, v => EditItem(i => i with { Filter = i.Filter with { Intensity = v } }));
        layerText.MaxLength = 120;
        tools.Children.Add(layerText);
        tools.Children.Add(Ui.Row(Ui.Button("Текст", () => AddText(false), false), Ui.Button("Эмодзи", () => AddText(true), false), Ui.Button("Фото-слой", () => _ = Import(true), false)));
        var palette = new ComboBox();
        palette.MinHeight = 38;
        palette.ItemsSource = new[] { "Белый", "Чёрный", "Красный", "Жёлтый", "Голубой", "Зелёный" };
        palette.SelectedIndex = 0;
        AutomationProperties.SetName(palette, "Цвет слоя и кисти");
        palette.SelectionChanged += (_, _) =>
        {
            if (syncing) return;
            // The colour table is indexed by the palette position, so both lists must keep the
            // same order and length. The colour also recolours the selected layer.
            brushColor = new[] { "#FFFFFF", "#000000", "#FF4D5E", "#FFD54A", "#43B9F1", "#63D487" }[palette.SelectedIndex];
            if (Selected is not null) EditLayer(e => e with { Color = brushColor });
        };
        tools.Children.Add(palette);
        AddSlider("Толщина кисти", .008, .12, () => brushSize, v => brushSize = v);
        var drawing = new WrapPanel();
        (string Name, PublicationElementKind Kind)[] drawingTools =
        [
            ("Кисть", PublicationElementKind.Stroke), ("Маркер", PublicationElementKind.Marker),
            ("Стрелка", PublicationElementKind.Arrow), ("Пиксели", PublicationElementKind.Pixelate)
        ];
        foreach (var entry in drawingTools)
        {
            var (name, kind) = entry;
            // Each button captures its own name and kind from the deconstructed tuple. Choosing a
            // tool turns off the eraser, and the next press on the canvas starts a stroke.
            drawing.Children.Add(Ui.Button(name, () =>
            {
                erasing = false; drawTool = kind; status.Text = "Рисуйте на изображении. Один жест — одно действие отмены.";
            }, false));
        }
        drawing.Children.Add(Ui.Button("Ластик", () => { erasing = true; drawTool = null; status.Text = "Нажмите на рисунок или центр слоя, чтобы удалить его целиком."; }, false));
        tools.Children.Add(drawing);
        tools.Children.Add(Ui.Button("Завершить рисование", () => { drawTool = null; erasing = false; status.Text = "Рисование выключено."; }, false));
        tools.Children.Add(layers);
        layers.SelectionChanged += (_, _) =>
        {
            if (syncing || layers.SelectedItem is not ComboBoxItem item) return;
            // Only the selected layer id is stored. Selected resolves it against the current item
            // each time, so an id from another item just yields no selection.
            selectedLayer = item.Tag as string;
            Update();
        };
        AddSlider("Слой: X", 0, 1, () => Selected?.X ?? .5, v => EditLayer(e => PositionLayer(e, v, e.Y)));
        AddSlider("Слой: Y", 0, 1, () => Selected?.Y ?? .5, v => EditLayer(e => PositionLayer(e, e.X, v)));
        AddSlider("Слой: размер", .25, 3, () => Selected?.Scale ?? 1, v => EditLayer(e => e with { Scale = v }));
        AddSlider("Слой: угол", -Math.PI, Math.PI, () => Selected?.Angle ?? 0, v => EditLayer(e => e with { Angle = v }));
        // Removal goes through Change directly, without opening a tool session.
        tools.Children.Add(Ui.Button("Удалить выбранный слой", () => { if (Current is not null && selectedLayer is not null) Change(PublicationEditorModel.RemoveElement(history.Value, Current.Id, selectedLayer)); }, false));
        tools.Children.Add(Ui.Label("Видео: начало и конец", 14, Ui.Text, true));
        // The start slider is clamped to stay at least 0.001 s below the end. If the end is 0, the
        // upper bound becomes Max(0, -0.001) = 0, so the start is pinned to 0.
        trimStartSlider = AddSlider("Начало клипа", 0, 1, () => Current?.Video.Start ?? 0, v => EditItem(i => i with { Video = i.Video with { Start = Math.Clamp(v, 0, Math.Max(0, i.Video.End - .001)) } }));
        // The end slider is kept between start + 0.001 and the asset duration. For example, with
        // Duration 10 and Start 4, dragging the end to 2 gives Clamp(2, 4.001, 10) = 4.001.
        trimEndSlider = AddSlider("Конец клипа", 0, 1, () => Current?.Video.End ?? 0, v => EditItem(i => i with { Video = i.Video with { End = Math.Clamp(v, Math.Min(Duration, i.Video.Start + .001), Duration) } }));
        tools.Children.Add(trimStart);
        tools.Children.Add(trimEnd);
        tools.Children.Add(mute);
        tools.Children.Add(Ui.Button("Применить обрезку и звук", Trim, false));
        tools.Children.Add(Ui.Button("Воспроизвести результат", () => _ = Preview(), false));
        caption.MaxLength = 1000; caption.Height = 92; caption.Text = persisted.Caption;
        // Each keystroke, unless Update is writing the text or an action runs, goes through Change
        // and is saved immediately.
        caption.TextChanged += (_, _) => { if (!syncing && !busy) Change(history.Value with { Caption = caption.Text }); };
        tools.Children.Add(caption);
        audience.ItemsSource = new[] { "Мои контакты", "Близкие друзья", "Только я" };
        audience.SelectedIndex = persisted.Audience switch { "close_friends" => 1, "nobody" => 2, _ => 0 };
        // The audience index maps to the stored values close_friends, nobody and contacts. Reels
        // never write an audience, and the combo box is added only for stories.
        audience.SelectionChanged += (_, _) => { if (!syncing && !busy && !reel) Change(history.Value with { Audience = audience.SelectedIndex switch { 1 => "close_friends", 2 => "nobody", _ => "contacts" } }); };
        if (!reel) tools.Children.Add(audience);
        tools.Children.Add(Ui.Row(Ui.Button("← Раньше", () => MoveItem(-1), false), Ui.Button("Позже →", () => MoveItem(1), false)));
        tools.Children.Add(Ui.Button("Удалить выбранный файл", RemoveItem, false));
        tools.Children.Add(Ui.Button("Удалить черновик", () => _ = Discard(), false));
        // If mouse capture is lost mid-stroke, the gesture's preview is dropped. DrawEnd clears
        // stroke before releasing capture so that this handler skips a stroke that was already
        // committed.
        canvas.LostMouseCapture += (_, _) => { if (stroke is not null) { history.CancelGesture(); stroke = null; Update(); } };
        // The token callback can run on whichever thread cancels the lease, so the close is
        // marshalled to the dispatcher.
        accountCancellation = lease.Token.Register(() => Dispatcher.BeginInvoke(Close));
        // Closing sets closed first, so that pending async continuations and Run's status writes
        // skip their UI updates.
        Closing += (_, _) => { closed = true; operation?.Cancel(); lifetime.Cancel(); playback?.Close(); player?.Dispose(); };
        Closed += (_, _) => { accountCancellation.Unregister(); lifetime.Dispose(); pictures.Clear(); };
        // Loads the asset bitmaps through Run, so editing stays disabled until all pictures of the
        // restored draft are decoded.
        Loaded += async (_, _) => await Run(LoadPictures);
    }

    private PublicationEditorItem? Current => history.Value.Items.FirstOrDefault(i => i.Id == history.Value.CurrentItemId);
    private PublicationOverlay? Selected => Current?.Elements.FirstOrDefault(e => e.Id == selectedLayer);
    /// <summary>
    /// Duration comes from the current item's asset. Single throws if the asset is missing, and
    /// Update reports that in the status line.
    /// </summary>
    private double Duration => Current is null ? 0 : history.Value.Assets.Single(a => a.Id == Current.AssetId).DurationSeconds;

    /// <summary>
    /// Pixelate and any kind not listed share the last label.
    /// </summary>
    private static string LayerName(PublicationElementKind kind) => kind switch
    {
        PublicationElementKind.Text => "Текст",
        PublicationElementKind.Emoji => "Эмодзи",
        PublicationElementKind.Photo => "Фото",
        PublicationElementKind.Stroke => "Кисть",
        PublicationElementKind.Marker => "Маркер",
        PublicationElementKind.Arrow => "Стрелка",
        _ => "Пиксели"
    };

    /// <summary>
    /// Adds a labelled slider whose Tag holds the value getter that Update uses to resync it.
    /// Pressing it starts a tool session and a history gesture. Each ValueChanged only previews
    /// through apply, and Finish saves once when the mouse is released or capture is lost, so one
    /// drag becomes one history step.
    /// </summary>
    private Slider AddSlider(string label, double min, double max, Func<double> value, Action<double> apply)
    {
        tools.Children.Add(Ui.Label(label, 12, Ui.Muted));
        var slider = new Slider { Minimum = min, Maximum = max, Value = value(), Margin = new Thickness(0, 4, 8, 12), Tag = value };
        AutomationProperties.SetName(slider, label);
        var dragging = false;
        void Finish()
        {
            // Mouse-up and lost capture can both fire for one drag. The dragging flag lets only
            // the first one finish it.
            if (!dragging) return;
            dragging = false;
            if (!history.GestureActive) return;
            try
            {
                // If editing became impossible during the drag, for example because Run started,
                // the previewed values are thrown away instead of saved.
                if (!CanEdit) { history.CancelGesture(); return; }
                shell.Services.PublicationEditor.Save(lease, history.Value, persisted);
                persisted = history.Value;
                history.CommitGesture();
            }
            catch (Exception exception)
            {
                history.CancelGesture();
                status.Text = Ui.Error(exception);
            }
            finally { Update(); }
        }
        slider.PreviewMouseLeftButtonDown += (_, _) =>
        {
            // No new gesture starts while a stroke or another slider already holds one. In that
            // case, values from this slider still go through Change as previews of the open
            // gesture.
            if (!CanEdit || Current is null || history.GestureActive) return;
            BeginTool();
            history.BeginGesture();
            dragging = true;
        };
        slider.PreviewMouseLeftButtonUp += (_, _) => Finish();
        slider.LostMouseCapture += (_, _) => Finish();
        // apply runs only for user changes. While syncing or busy, the slider just moves.
        slider.ValueChanged += (_, _) => { if (!syncing && !busy) apply(slider.Value); };
        tools.Children.Add(slider);
        return slider;
    }

    /// <summary>
    /// Serialises long actions. A call made while busy or closed returns without running. It
    /// cancels any frame load and open gesture, locks the UI, and gives the action a token that is
    /// cancelled by the cancel button, by closing the window, or by the account lease.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        if (busy || closed) return;
        thumbnailJob?.Cancel();
        // Raising the revision makes a frame load that is already running discard its result.
        thumbnailRevision++;
        if (history.GestureActive)
        {
            history.CancelGesture();
            stroke = null;
            canvas.ReleaseMouseCapture();
        }
        busy = true;
        tools.IsEnabled = false;
        strip.IsEnabled = false;
        canvas.IsHitTestVisible = false;
        publish.IsEnabled = false;
        cancelSaved.IsEnabled = false;
        cancel.Visibility = Visibility.Visible;
        operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, lease.Token);
        try
        {
            await action();
            // Checks after the action that the account captured by the lease is still valid. A
            // failure here goes to the generic error branch.
            shell.Services.Accounts.Check(lease);
        }
        catch (OperationCanceledException)
        {
            // A cancelled action leaves the last saved draft as it was. Only the status line
            // reports it.
            if (!closed) status.Text = "Обработка отменена. Черновик сохранён.";
        }
        catch (Exception exception)
        {
            if (!closed) status.Text = Ui.Error(exception);
        }
        finally
        {
            busy = false;
            operation?.Dispose();
            operation = null;
            if (!closed)
            {
                cancel.Visibility = Visibility.Collapsed;
                Update();
            }
        }
    }

    /// <summary>
    /// Applies a full recipe. Inside a gesture it is only previewed in history. Otherwise it is
    /// saved against persisted and then set as the new history value, so a failed save leaves both
    /// history and persisted unchanged.
    /// </summary>
    private void Change(PublicationEditorRecipe next)
    {
        if (!CanEdit) return;
        try
        {
            // While a saved batch for this account is pending, or this draft has a completed
            // batch, edits are refused with a message.
            if (shell.Services.PublicationBatch.Pending(lease) is not null || shell.Services.PublicationBatch.Completed(lease, persisted.DraftId) is not null)
                throw new ClientException("Сначала завершите проверку сохранённой публикации.");
            if (history.GestureActive) history.Preview(next);
            else
            {
                shell.Services.PublicationEditor.Save(lease, next, persisted);
                history.Set(next);
                persisted = next;
            }
            Update();
        }
        catch (Exception exception)
        {
            status.Text = Ui.Error(exception);
        }
    }

    /// <summary>
    /// A tool session groups several changes so that ApplyTool or CancelTool can handle them
    /// together. Only the first call records the entry recipe.
    /// </summary>
    private void BeginTool()
    {
        if (history.ToolActive) return;
        toolEntry = history.Value;
        history.BeginTool();
    }

    private void ApplyTool()
    {
        if (!CanEdit) return;
        // Apply only closes the session in history. The changes were already saved one by one.
        history.CommitTool();
        toolEntry = null;
        drawTool = null;
        status.Text = "Изменения инструмента применены.";
        Update();
    }

    private void CancelTool()
    {
        if (!CanEdit || toolEntry is null) return;
        try
        {
            // Saves the recipe from the start of the session first. If that fails, history and
            // persisted stay on the edited state.
            shell.Services.PublicationEditor.Save(lease, toolEntry, persisted);
            history.CancelTool();
            persisted = history.Value;
            toolEntry = null;
            drawTool = null;
            status.Text = "Изменения инструмента отменены.";
            Update();
        }
        catch (Exception exception)
        {
            status.Text = Ui.Error(exception);
        }
    }

    /// <summary>
    /// Rewrites only the current item and opens a tool session if none is open. It does nothing
    /// without a current item or while editing is blocked.
    /// </summary>
    private void EditItem(Func<PublicationEditorItem, PublicationEditorItem> edit)
    {
        if (!CanEdit || Current is not { } item) return;
        BeginTool();
        Change(history.Value with { Items = history.Value.Items.Select(i => i.Id == item.Id ? edit(i) : i).ToImmutableArray() });
    }

    private void EditLayer(Func<PublicationOverlay, PublicationOverlay> edit)
    {
        if (Selected is not { } layer) return;
        EditItem(i => i with { Elements = i.Elements.Select(e => e.Id == layer.Id ? edit(e) : e).ToImmutableArray() });
    }

    /// <summary>
    /// Moves a layer to a new centre. Drawn layers are shifted by a delta clamped so that every
    /// point stays within 0..1. For example, with points at X 0.2 to 0.7, centre 0.45 and target
    /// 0.9, the delta 0.45 is clamped to [-0.2, 0.3], which gives centre 0.75 and points 0.5 to
    /// 1.0.
    /// </summary>
    private static PublicationOverlay PositionLayer(PublicationOverlay layer, double x, double y)
    {
        if (layer.Points.IsEmpty) return layer with { X = x, Y = y };
        var dx = Math.Clamp(x - layer.X, -layer.Points.Min(p => p.X), 1 - layer.Points.Max(p => p.X));
        var dy = Math.Clamp(y - layer.Y, -layer.Points.Min(p => p.Y), 1 - layer.Points.Max(p => p.Y));
        return layer with
        {
            X = layer.X + dx,
            Y = layer.Y + dy,
            Points = layer.Points.Select(p => new PublicationPoint(Math.Clamp(p.X + dx, 0, 1), Math.Clamp(p.Y + dy, 0, 1))).ToImmutableArray()
        };
    }

    /// <summary>
    /// Steps history back, then saves the new value. If saving fails, Redo restores the state that
    /// was on disk.
    /// </summary>
    private void Undo()
    {
        if (!CanEdit || !history.Undo()) return;
        try
        {
            shell.Services.PublicationEditor.Save(lease, history.Value, persisted);
            persisted = history.Value;
            Update();
        }
        catch (Exception exception)
        {
            history.Redo();
            status.Text = Ui.Error(exception);
        }
    }

    /// <summary>
    /// Mirror of Undo: if the save after a redo fails, it steps back again.
    /// </summary>
    private void Redo()
    {
        if (!CanEdit || !history.Redo()) return;
        try
        {
            shell.Services.PublicationEditor.Save(lease, history.Value, persisted);
            persisted = history.Value;
            Update();
        }
        catch (Exception exception)
        {
            history.Undo();
            status.Text = Ui.Error(exception);
        }
    }

    /// <summary>
    /// Rebuilds every control from history.Value and the batch state, with syncing set so the
    /// control handlers make no edits. Errors go to the status line. The frame load is queued after
    /// syncing is cleared.
    /// </summary>
    private void Update()
    {
        if (closed) return;
        syncing = true;
        try
        {
            var pending = shell.Services.PublicationBatch.Pending(lease);
            var completed = shell.Services.PublicationBatch.Completed(lease, persisted.DraftId);
            publicationLocked = pending is not null || completed is not null;
            tools.IsEnabled = strip.IsEnabled = CanEdit;
            canvas.IsHitTestVisible = CanEdit;
            // Publishing waits until any open tool session is applied or cancelled.
            publish.IsEnabled = !busy && !history.ToolActive;
            toolApply.IsEnabled = toolCancel.IsEnabled = history.ToolActive;
            cancelSaved.IsEnabled = !busy;
            cancelSaved.Visibility = pending is not null ? Visibility.Visible : Visibility.Collapsed;
            publish.Content = completed is not null ? "Завершить сохранённую публикацию" : pending is not null ? "Проверить отправку" : "Опубликовать";
            // Counts story parts: each image is one part, and each video counts as many parts as
            // PublicationEditorGeometry.Segments returns for it.
            var parts = history.Value.Items.Sum(i => history.Value.Assets.Single(a => a.Id == i.AssetId).Kind != PublicationAssetKind.Image
                ? PublicationEditorGeometry.Segments(i, history.Value.Assets.Single(a => a.Id == i.AssetId), history.Value.Destination).Length
                : 1);
            details.Text = history.Value.Destination != PublicationDestination.Reel
                ? $"Файлов: {history.Value.Items.Length} · частей истории: {parts}/8 · видео делится на отрезки до 60 с"
                : "Публичный Reels · одно видео до 3 минут";
            // With zero parts or more than eight, publishing is disabled. The exception is a
            // locked draft, so that a saved batch can still be checked or finished. For example,
            // three images plus a video split into six segments make 9, which disables it.
            if (parts > 8 || parts == 0) publish.IsEnabled = publicationLocked && !busy;
            strip.Children.Clear();
            foreach (var item in history.Value.Items)
            {
                var id = item.Id;
                // Strip buttons show 1-based positions. Clicking one changes CurrentItemId through
                // Change, which saves it.
                var button = Ui.Button((history.Value.Items.IndexOf(item) + 1).ToString(), () => Change(history.Value with { CurrentItemId = id }), false);
                button.Background = id == history.Value.CurrentItemId ? Ui.Accent : Ui.Card;
                strip.Children.Add(button);
            }
            var current = Current;
            // The canvas renders only once the current asset's bitmap is in pictures. Before that,
            // it stays empty.
            if (current is not null && pictures.ContainsKey(current.AssetId))
            {
                canvas.Source = PublicationCanvas.Render(history.Value, current, id => pictures[id], 360, 640);
                trimStart.Text = current.Video.Start.ToString("0.###", CultureInfo.InvariantCulture);
                trimEnd.Text = current.Video.End.ToString("0.###", CultureInfo.InvariantCulture);
                mute.IsChecked = current.Video.Muted;
            }
            else canvas.Source = null;
            caption.Text = history.Value.Caption;
            audience.SelectedIndex = history.Value.Audience switch { "close_friends" => 1, "nobody" => 2, _ => 0 };
            trimStartSlider.Maximum = trimEndSlider.Maximum = Duration;
            trimStartSlider.IsEnabled = trimEndSlider.IsEnabled = Duration > 0;
            layers.Items.Clear();
            foreach (var layer in Current?.Elements ?? ImmutableArray<PublicationOverlay>.Empty)
            {
                // Entries show the kind label and at most the first 18 characters of the text. The
                // Tag carries the layer id that the selection handler reads.
                var entry = new ComboBoxItem { Content = LayerName(layer.Kind) + " " + (layer.Text.Length > 18 ? layer.Text[..18] : layer.Text), Tag = layer.Id };
                layers.Items.Add(entry);
                if (layer.Id == selectedLayer) layers.SelectedItem = entry;
            }
            // Resyncs every slider and every tagged combo box from its getter. The syncing flag
            // stops these writes from producing edits.
            foreach (var slider in tools.Children.OfType<Slider>())
                if (slider.Tag is Func<double> value) slider.Value = value();
            foreach (var box in tools.Children.OfType<ComboBox>())
                if (box.Tag is Func<int> index) box.SelectedIndex = index();
        }
        catch (Exception exception)
        {
            status.Text = Ui.Error(exception);
        }
        finally { syncing = false; }
        QueueSelectedFrame();
    }

    private async Task LoadPictures()
    {
        status.Text = "Восстановление черновика…";
        // Decodes the assets one at a time, in recipe order.
        foreach (var asset in history.Value.Assets) await Picture(asset);
        status.Text = history.Value.Items.IsEmpty
            ? "Добавьте фото или видео. Черновик сохраняется автоматически."
            : "Черновик восстановлен. Изменения сохранены на этом устройстве.";
    }

    private async Task Picture(PublicationEditorAsset asset)
    {
        if (pictures.ContainsKey(asset.Id)) return;
        // When called inside Run, loading follows the action's token. Otherwise it ends only with
        // the window's lifetime.
        var token = operation?.Token ?? lifetime.Token;
        if (asset.Kind == PublicationAssetKind.Image)
        {
            var source = shell.Services.PublicationEditor.ReadSource(lease, persisted.DraftId, asset);
            // Images are decoded from the stored source with a limit of 2160. The source bytes are
            // zeroed afterwards, even if decoding fails.
            try { pictures[asset.Id] = PublicationRenderEngine.DecodeImage(source.Bytes, 2160); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(source.Bytes); }
        }
        else
        {
            using var input = await shell.Services.PublicationEditor.OpenWorkingFile(lease, persisted.DraftId, asset, token);
            // A video's first picture is the frame at second 0, recorded in pictureTimes so that
            // QueueSelectedFrame can compare it with the clip start.
            pictures[asset.Id] = await Thumbnail(input.Path, 0, token);
            pictureTimes[asset.Id] = 0;
        }
    }

    /// <summary>
    /// Keeps the canvas frame of a video item in step with its trim start. Assets with no duration,
    /// such as imported images, need no frame. A frame already taken at the start time is reused,
    /// an identical request already running is left alone, and otherwise a new delayed load
    /// replaces the previous one.
    /// </summary>
    private void QueueSelectedFrame()
    {
        if (!CanEdit || Current is null || Duration <= 0)
        {
            thumbnailJob?.Cancel(); thumbnailRevision++; thumbnailKey = null; return;
        }
        var item = Current; var start = item.Video.Start;
        var asset = history.Value.Assets.Single(a => a.Id == item.AssetId);
        var key = item.Id + ":" + start.ToString("R", CultureInfo.InvariantCulture);
        // Start times within 0.0001 s count as the frame already loaded. Any load running for a
        // different key is then cancelled.
        if (pictureTimes.TryGetValue(asset.Id, out var loaded) && Math.Abs(loaded - start) < .0001)
        {
            if (thumbnailKey != key) { thumbnailJob?.Cancel(); thumbnailRevision++; thumbnailKey = null; }
            return;
        }
        if (key == thumbnailKey && thumbnailJob is not null && !thumbnailJob.IsCancellationRequested) return;
        thumbnailJob?.Cancel();
        thumbnailKey = key;
        var job = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, lease.Token);
        thumbnailJob = job;
        var token = job.Token;
        var revision = ++thumbnailRevision;
        // The canvas stays empty and ignores the mouse while the frame loads, so nothing can be
        // drawn over a frame that does not match the start.
        canvas.Source = null;
        canvas.IsHitTestVisible = false;
        status.Text = "Загружаем кадр начала клипа…";
        _ = LoadFrame();

        async Task LoadFrame()
        {
            try
            {
                // The 180 ms delay merges rapid start changes: a newer call cancels this token
                // before any file is opened.
                await Task.Delay(180, token);
                using var input = await shell.Services.PublicationEditor.OpenWorkingFile(lease, persisted.DraftId, asset, token);
                var picture = await Thumbnail(input.Path, start, token);
                shell.Services.Accounts.Check(lease);
                // The result is dropped if the window closed, a newer request raised the revision,
                // or the current item or its start changed while loading.
                if (closed || revision != thumbnailRevision || Current?.Id != item.Id || Current.Video.Start != start) return;
                pictures[asset.Id] = picture;
                pictureTimes[asset.Id] = start;
                canvas.Source = PublicationCanvas.Render(history.Value, Current, id => pictures[id], 360, 640);
                status.Text = "Начало клипа: " + start.ToString("0.###", CultureInfo.InvariantCulture) + " с";
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                if (!closed && revision == thumbnailRevision) status.Text = Ui.Error(exception);
            }
            finally
            {
                // Only the job that is still current clears the field and restores hit testing.
                // Replaced jobs just dispose their own token source.
                if (ReferenceEquals(thumbnailJob, job))
                {
                    thumbnailJob = null;
                    if (!closed) canvas.IsHitTestVisible = CanEdit;
                }
                job.Dispose();
            }
        }
    }

    /// <summary>
    /// Extracts one frame at the given second into a uniquely named JPEG in the editor working
    /// path, 720 pixels wide with an even height, reads it back, and decodes it. The temporary file
    /// is deleted in every case.
    /// </summary>
    private async Task<BitmapSource> Thumbnail(string input, double seconds, CancellationToken token)
    {
        var path = Path.Combine(shell.Services.EditorWorkingPath, "poster-" + Guid.NewGuid().ToString("N") + ".jpg");
        try
        {
            // The arguments limit input protocols to file and pipe, treat the input as mov without
            // external data references, seek before opening the input, and overwrite the output.
            // The run is limited to 25 seconds.
            await shell.Services.PublicationMedia.Run(false,
                [
                    "-nostdin", "-v", "error", "-threads", "2",
                    "-protocol_whitelist", "file,pipe",
                    "-f", "mov", "-enable_drefs", "0", "-use_absolute_path", "0",
                    "-ss", seconds.ToString(CultureInfo.InvariantCulture), "-i", input,
                    "-frames:v", "1", "-vf", "scale=720:-2", "-y", path
                ],
                TimeSpan.FromSeconds(25), token);
            var bytes = await PublicationEditorStore.CaptureFile(path, token);
            // The JPEG bytes are zeroed once decoded.
            try { return PublicationRenderEngine.DecodeImage(bytes, 2160); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
        }
        finally { try { File.Delete(path); } catch { } }
    }

    /// <summary>
    /// Imports files chosen in a dialog. With overlay set, one photo becomes a layer on the current
    /// item. Otherwise each file becomes a new item: Reels accept only video, and stories accept
    /// several photos or videos. Each file is validated and saved on its own, so files added before
    /// a failure stay in the draft.
    /// </summary>
    private Task Import(bool overlay) => Run(async () =>
    {
        if (overlay && Current is null) throw new ClientException("Сначала выберите основной файл.");
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = overlay ? "Фото|*.jpg;*.jpeg;*.png" : persisted.Destination == PublicationDestination.Reel ? "Видео|*.mp4;*.mov" : "Фото и видео|*.jpg;*.jpeg;*.png;*.mp4;*.mov", Multiselect = !overlay && persisted.Destination == PublicationDestination.Story };
        if (dialog.ShowDialog(this) != true) return;
        // An overlay import opens a tool session, so the new layer can be applied or cancelled
        // like other tool edits.
        if (overlay) BeginTool();
        var next = history.Value;
        foreach (var file in dialog.FileNames)
        {
            operation!.Token.ThrowIfCancellationRequested();
            // Stories hold at most eight items. The check runs before each file, so a ninth file
            // stops the loop after the first eight are saved.
            if (!overlay && next.Items.Length >= 8) throw new ClientException("Можно добавить до 8 файлов.");
            var ext = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
            var bytes = await PublicationEditorStore.CaptureFile(file, operation.Token);
            try
            {
                var video = ext is "mp4" or "mov";
                double duration = 0;
                BitmapSource picture;
                int width, height;
                if (video)
                {
                    using var input = await shell.Services.PublicationEditor.OpenPreviewFile(lease, persisted.DraftId, bytes, operation.Token);
                    var info = await shell.Services.PublicationMedia.InspectVideo(input.Path, operation.Token);
                    // Reels refuse source videos longer than 180 seconds. Trimming happens later,
                    // in the editor.
                    if (next.Destination == PublicationDestination.Reel && info.Duration > 180) throw new ClientException("Для Reels выберите исходное видео не длиннее 3 минут.");
                    width = info.Width; height = info.Height; duration = info.Duration;
                    picture = await Thumbnail(input.Path, 0, operation.Token);
                }
                else { picture = PublicationRenderEngine.DecodeImage(bytes, 2160); width = picture.PixelWidth; height = picture.PixelHeight; }
                // The asset records a lowercase hex SHA-256 of the original bytes, their length,
                // the pixel size and the duration. Images keep a duration of 0.
                var asset = new PublicationEditorAsset(Guid.NewGuid().ToString(), video ? PublicationAssetKind.Video : PublicationAssetKind.Image,
                    Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)), bytes.LongLength, width, height, duration);
                shell.Services.PublicationEditor.PutSource(lease, next.DraftId, asset, ext, bytes);
                pictures[asset.Id] = picture;
                if (video) pictureTimes[asset.Id] = 0;
                if (overlay)
                {
                    // The photo layer starts centred at 0.5, 0.5 with size 0.12, scale 1, no angle
                    // and no points, and it becomes the selected layer.
                    var item = next.Items.Single(i => i.Id == next.CurrentItemId);
                    var element = new PublicationOverlay(Guid.NewGuid().ToString(), PublicationElementKind.Photo, "", asset.Id, "#FFFFFF", .12, .5, .5, 1, 0, ImmutableArray<PublicationPoint>.Empty, 1);
                    next = next with { Items = next.Items.Select(i => i.Id == item.Id ? i with { Elements = i.Elements.Add(element) } : i).ToImmutableArray(), Assets = next.Assets.Add(asset) };
                    selectedLayer = element.Id;
                }
                else
                {
                    // New items default to Fit, zoom 1, no pan, 9:16 aspect, no filter at
                    // 0.7 intensity, and the full clip unmuted. The new item becomes current.
                    var item = new PublicationEditorItem(Guid.NewGuid().ToString(), asset.Id, new PublicationCrop(0, false, PublicationFit.Fit, 1, 0, 0, 9.0 / 16), new PublicationFilter(PublicationEditorFilter.Original, .7), new PublicationVideoEdit(0, duration, false), ImmutableArray<PublicationOverlay>.Empty);
                    next = next with { Items = next.Items.Add(item), Assets = next.Assets.Add(asset), CurrentItemId = item.Id };
                }
                // Validates and saves the combined recipe before history or persisted change, so a
                // rejected file leaves both on the previous recipe.
                PublicationEditorModel.Validate(next, lease.Owner);
                shell.Services.PublicationEditor.Save(lease, next, persisted);
                history.Set(next); persisted = next;
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
        }
        // Reached only after every chosen file has been added.
        status.Text = "Файлы добавлены. Оригиналы сохранены в защищённом черновике.";
    });

    /// <summary>
    /// Adds the typed text or emoji as a layer centred on the current item in the brush colour with
    /// size 0.09. Emoji input is limited to 32 characters.
    /// </summary>
    private void AddText(bool emoji)
    {
        if (Current is null) return;
        var value = layerText.Text;
        if (string.IsNullOrWhiteSpace(value)) { status.Text = "Введите текст или эмодзи."; return; }
        if (emoji && value.Length > 32) { status.Text = "Для эмодзи допустимо до 32 символов."; return; }
        var layer = new PublicationOverlay(Guid.NewGuid().ToString(), emoji ? PublicationElementKind.Emoji : PublicationElementKind.Text, value, null, brushColor, .09, .5, .5, 1, 0, ImmutableArray<PublicationPoint>.Empty, 1);
        // The id is selected before the edit, so the Update run by Change already shows the new
        // layer as selected.
        selectedLayer = layer.Id;
        EditItem(i => i with { Elements = i.Elements.Add(layer) });
    }

    /// <summary>
    /// Replaces start, end and mute of the current video item from the text boxes in one edit.
    /// Commas are read as decimal points, so "2,5" parses as 2.5.
    /// </summary>
    private void Trim()
    {
        if (Current is null || history.Value.Assets.Single(a => a.Id == Current.AssetId).Kind != PublicationAssetKind.Video) return;
        if (!double.TryParse(trimStart.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var start)
            || !double.TryParse(trimEnd.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var end))
        { status.Text = "Укажите начало и конец в секундах."; return; }
        EditItem(i => i with { Video = new PublicationVideoEdit(start, end, mute.IsChecked == true) });
    }

    /// <summary>
    /// Moves the current item one place in the order. For example, index 2 with delta -1 lands at
    /// 1. Moves past either end are ignored.
    /// </summary>
    private void MoveItem(int delta)
    {
        if (Current is not { } item) return;
        var index = history.Value.Items.IndexOf(item);
        var target = index + delta;
        if (target < 0 || target >= history.Value.Items.Length) return;
        var list = history.Value.Items.ToBuilder();
        list.RemoveAt(index);
        list.Insert(target, item);
        Change(history.Value with { Items = list.ToImmutable() });
    }

    /// <summary>
    /// Removes the current item and drops assets that no remaining item or overlay references. The
    /// first remaining item becomes current, or none if the list is empty.
    /// </summary>
    private void RemoveItem()
    {
        if (Current is not { } current) return;
        var items = history.Value.Items.Where(i => i.Id != current.Id).ToImmutableArray();
        var used = items.Select(i => i.AssetId).Concat(items.SelectMany(i => i.Elements).Where(e => e.AssetId is not null).Select(e => e.AssetId!)).ToHashSet();
        Change(history.Value with { Items = items, Assets = history.Value.Assets.Where(a => used.Contains(a.Id)).ToImmutableArray(), CurrentItemId = items.FirstOrDefault()?.Id });
    }

    /// <summary>
    /// Converts the mouse position into 0..1 fractions of the canvas's laid-out size, clamped so
    /// that drags outside the image stay on its edge.
    /// </summary>
    private PublicationPoint Pointer(MouseEventArgs e)
    {
        var point = e.GetPosition(canvas);
        return new PublicationPoint(Math.Clamp(point.X / canvas.ActualWidth, 0, 1), Math.Clamp(point.Y / canvas.ActualHeight, 0, 1));
    }

    /// <summary>
    /// With the eraser, removes the topmost layer under the pointer as one change. With a drawing
    /// tool, starts a gesture, creates the stroke at the pointer and captures the mouse so moves
    /// outside the canvas keep arriving.
    /// </summary>
    private void DrawStart(object sender, MouseButtonEventArgs e)
    {
        if (!CanEdit || Current is null) return;
        var point = Pointer(e);
        if (erasing)
        {
            // Layers are searched from last to first, so the layer drawn on top wins. Layers
            // without points match within 0.15 × 0.10 of their centre. Drawn layers match when any
            // transformed point lies within 0.06 × 0.05.
            var target = Current.Elements.Reverse().FirstOrDefault(layer => layer.Points.IsEmpty
                ? Math.Abs(layer.X - point.X) < .15 && Math.Abs(layer.Y - point.Y) < .10
                : layer.Points.Any(p =>
                {
                    var transformed = PublicationEditorGeometry.OverlayPoint(layer, p, 360, 640);
                    return Math.Abs(transformed.X / 360 - point.X) < .06 && Math.Abs(transformed.Y / 640 - point.Y) < .05;
                }));
            if (target is not null) { BeginTool(); Change(PublicationEditorModel.RemoveElement(history.Value, Current.Id, target.Id)); }
        }
        else if (drawTool is not null)
        {
            BeginTool();
            history.BeginGesture();
            stroke = new PublicationOverlay(Guid.NewGuid().ToString(), drawTool.Value, "", null, brushColor, brushSize, point.X, point.Y, 1, 0, ImmutableArray.Create(point), 1);
            // An arrow always holds exactly two points, start and end. Both start at the press
            // position.
            if (drawTool.Value == PublicationElementKind.Arrow) stroke = stroke with { Points = ImmutableArray.Create(point, point) };
            // Calling DrawMove at once previews the single-point stroke before the mouse moves.
            canvas.CaptureMouse(); DrawMove(sender, e); e.Handled = true;
        }
    }

    private void DrawMove(object sender, MouseEventArgs e)
    {
        if (!CanEdit || stroke is null || Current is null) return;
        var point = Pointer(e);
        // An arrow replaces its end point. Other strokes append points up to 1200, after which
        // further points are ignored.
        stroke = stroke with { Points = stroke.Kind == PublicationElementKind.Arrow ? ImmutableArray.Create(stroke.Points[0], point) : stroke.Points.Length < 1200 ? stroke.Points.Add(point) : stroke.Points };
        var item = Current;
        try
        {
            // The stroke is removed by id and appended again, so it stays the last element and
            // renders on top while it grows. Only the gesture preview changes, nothing is saved.
            history.Preview(history.Value with { Items = history.Value.Items.Select(i => i.Id == item.Id ? i with { Elements = i.Elements.Where(layer => layer.Id != stroke.Id).Append(stroke).ToImmutableArray() } : i).ToImmutableArray() });
            // Only the canvas is re-rendered during a drag, not the full Update.
            canvas.Source = PublicationCanvas.Render(history.Value, Current, id => pictures[id], 360, 640);
        }
        catch (Exception exception)
        {
            history.CancelGesture(); stroke = null; canvas.ReleaseMouseCapture(); status.Text = Ui.Error(exception);
        }
    }

    private void DrawEnd(object sender, MouseButtonEventArgs e)
    {
        if (stroke is null) return;
        try
        {
            // A stroke finished after editing was blocked is dropped, not saved.
            if (!CanEdit) { history.CancelGesture(); return; }
            shell.Services.PublicationEditor.Save(lease, history.Value, persisted);
            persisted = history.Value;
            // The finished stroke becomes the selected layer, so the layer sliders act on it.
            selectedLayer = stroke.Id;
            history.CommitGesture();
        }
        catch (Exception exception)
        {
            history.CancelGesture();
            status.Text = Ui.Error(exception);
        }
        finally { stroke = null; canvas.ReleaseMouseCapture(); Update(); }
    }

    /// <summary>
    /// Renders the current video item alone, with only the assets it and its overlays use, and
    /// plays the first rendered part in a separate window. For a photo item, only the status line
    /// changes, since the canvas already shows the result.
    /// </summary>
    private Task Preview() => Run(async () =>
    {
        if (history.ToolActive) throw new ClientException("Сначала примените или отмените изменения инструмента.");
        var item = Current ?? throw new ClientException("Выберите файл.");
        if (history.Value.Assets.Single(a => a.Id == item.AssetId).Kind != PublicationAssetKind.Video)
        {
            status.Text = "На холсте показан результат обработки фото."; return;
        }
        var used = item.Elements.Where(e => e.AssetId is not null).Select(e => e.AssetId!).Append(item.AssetId).ToHashSet();
        var preview = history.Value with { Items = [item], Assets = history.Value.Assets.Where(a => used.Contains(a.Id)).ToImmutableArray() };
        var results = await shell.Services.PublicationRenderer.Render(lease, preview, new Progress<string>(text => { if (!closed) status.Text = text; }), operation!.Token);
        try
        {
            playback?.Close();
            // The preview file is opened with the window's lifetime token, because playback
            // continues after the operation ends.
            var file = await shell.Services.PublicationEditor.OpenPreviewFile(lease, persisted.DraftId, results[0].Bytes, lifetime.Token);
            var player = new VideoSurface { Height = 560, IsMuted = item.Video.Muted };
            var controls = Ui.Row(Ui.Button("Пауза", () => player.Pause(), false), Ui.Button("Продолжить", () => player.Play(), false));
            var window = new Window { Owner = this, Title = "Результат обработки", Width = 420, Height = 690, Background = Ui.Background, Content = Ui.Stack(player, controls) };
            // Only one playback window is tracked. Its Closed handler clears the fields only if
            // they still point to this player and window.
            this.player = player; playback = window;
            window.Closed += (_, _) => { player.Dispose(); if (ReferenceEquals(this.player, player)) this.player = null; if (ReferenceEquals(playback, window)) playback = null; };
            try
            {
                operation!.Token.ThrowIfCancellationRequested();
                window.Show();
                await player.OpenEditorPreview(file, operation.Token, true);
                if (!closed) status.Text = results.Count > 1 ? "Показана первая часть истории; остальные части будут опубликованы по порядку." : "Предпросмотр готов.";
            }
            catch { file.Dispose(); player.Dispose(); window.Close(); throw; }
        }
        finally
        {
            // All rendered bytes and posters are zeroed once the preview has its own file, on
            // success or failure.
            foreach (var result in results)
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(result.Bytes);
                if (result.Poster is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(result.Poster);
            }
        }
    });

    /// <summary>
    /// Finishes a publication in stages. With no batch yet, it renders and stages the snapshot. A
    /// batch that is not completed is sent. The draft is discarded only when the completed batch's
    /// hash matches this recipe. It then reports completion and closes.
    /// </summary>
    private Task Publish() => Run(async () =>
    {
        if (history.ToolActive) throw new ClientException("Сначала примените или отмените изменения инструмента.");
        var token = operation!.Token;
        var batches = shell.Services.PublicationBatch;
        var done = batches.Completed(lease, persisted.DraftId);
        var pending = batches.Pending(lease);
        var recipe = PublicationEditorModel.Snapshot(history.Value);
        // A pending batch from another draft blocks publishing this one.
        if (pending is not null && pending.DraftId != recipe.DraftId)
            throw new ClientException("Есть отправка другого черновика. Закройте редактор и откройте создание публикации для её проверки.");
        if (done is null && pending is null)
        {
            var parts = await shell.Services.PublicationRenderer.Render(lease, recipe, new Progress<string>(text => { if (!closed) status.Text = text; }), operation.Token);
            try
            {
                // Each rendered part is staged with its item, segment, hash, kind and duration, as
                // MP4 for video or JPEG for images, with an optional JPEG poster.
                pending = batches.Stage(lease, recipe, parts.Select(p => new PublicationRenderedPart(p.ItemId, p.SegmentIndex, p.RecipeSha256, p.Kind, p.Kind == PublicationAssetKind.Video ? "video/mp4" : "image/jpeg", p.Bytes, p.Duration, p.Poster, p.Poster is null ? null : "image/jpeg")).ToArray());
            }
            finally { foreach (var part in parts) { System.Security.Cryptography.CryptographicOperations.ZeroMemory(part.Bytes); if (part.Poster is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(part.Poster); } }
        }
        if (pending?.Completed == true) done = pending;
        if (done is null)
        {
            status.Text = "Загрузка и проверка публикации…";
            // Sending checks the operation token through the callback, so the cancel button can
            // stop the upload.
            await batches.Send(lease, () => token.ThrowIfCancellationRequested());
            done = batches.Completed(lease, recipe.DraftId);
        }
        shell.Services.Accounts.Check(lease);
        // Compares the completed batch's hash with a SHA-256 of the serialized recipe. On a
        // mismatch, the draft stays in place.
        if (done is not null
            && done.RecipeSha256 == Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(PublicationEditorModel.Serialize(recipe, lease.Owner, null))))
            shell.Services.PublicationEditor.Discard(lease, recipe);
        // The completion callback and the close run for every path that reaches here, whether or
        // not the draft was discarded.
        complete();
        if (!closed) Close();
    });

    /// <summary>
    /// Cancels any pending batch before deleting the draft, then closes the editor.
    /// </summary>
    private Task Discard() => Run(async () =>
    {
        if (shell.Services.PublicationBatch.Pending(lease) is not null) await shell.Services.PublicationBatch.Cancel(lease);
        shell.Services.PublicationEditor.Discard(lease, persisted);
        Close();
    });

    /// <summary>
    /// Cancels only the saved batch. The editable draft and the window stay, and Run's Update
    /// unlocks editing again once nothing is pending.
    /// </summary>
    private Task CancelSaved() => Run(async () =>
    {
        await shell.Services.PublicationBatch.Cancel(lease);
        status.Text = "Отправка отменена. Редактируемый черновик сохранён.";
    });
}
