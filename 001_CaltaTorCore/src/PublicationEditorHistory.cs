/*
 * Keeps an undo and redo history of validated recipe snapshots for one draft, with past and future
 * stacks. Plain edits go through Set. Drag-like edits run BeginGesture, any number of Preview
 * calls, then CommitGesture or CancelGesture, so only the value from the start of the gesture
 * enters history. A tool session copies the value and both stacks in BeginTool, so CancelTool can
 * restore them all at once. Every accepted recipe must keep the owner, draft id and destination
 * captured by the constructor.
 */
namespace CaltaTor.Core;

public sealed class PublicationEditorHistory
{
    private readonly List<PublicationEditorRecipe> past = [];
    private readonly List<PublicationEditorRecipe> future = [];
    private readonly string owner;
    private readonly string draftId;
    private readonly PublicationDestination destination;
    /// <summary>
    /// Holds Value as it was at BeginGesture; while non-null it blocks Set, Undo, Redo and new
    /// gestures through Idle.
    /// </summary>
    private PublicationEditorRecipe? gesture;
    /// <summary>
    /// Copies of the value and both stacks taken at BeginTool, held as arrays so later pushes and
    /// undos leave them unchanged.
    /// </summary>
    private (
        PublicationEditorRecipe Value,
        PublicationEditorRecipe[] Past,
        PublicationEditorRecipe[] Future)? tool;

    public PublicationEditorRecipe Value { get; private set; }
    public bool GestureActive => gesture is not null;
    public bool ToolActive => tool is not null;
    public bool CanUndo => !GestureActive && past.Count > 0;
    public bool CanRedo => !GestureActive && future.Count > 0;

    public PublicationEditorHistory(PublicationEditorRecipe initial)
    {
        // Snapshot validates the initial recipe against its own owner and copies it; the identity
        // fields read next stay fixed for this history's lifetime.
        Value = PublicationEditorModel.Snapshot(initial);
        owner = Value.Owner;
        draftId = Value.DraftId;
        destination = Value.Destination;
    }

    private void Check(PublicationEditorRecipe next)
    {
        PublicationEditorModel.Validate(next, owner, draftId);
        PublicationEditorModel.Require(next.Destination == destination);
    }

    private void Idle()
    {
        if (GestureActive)
        {
            throw new InvalidOperationException("Сначала завершите текущее изменение.");
        }
    }

    /// <summary>
    /// Trims the oldest entry once MaximumHistory is exceeded, so adding a 41st entry drops index
    /// 0. A new edit also discards the redo stack.
    /// </summary>
    private void Push(PublicationEditorRecipe prior)
    {
        past.Add(prior);
        if (past.Count > PublicationEditorModel.MaximumHistory)
        {
            past.RemoveAt(0);
        }
        future.Clear();
    }

    public void Set(PublicationEditorRecipe next)
    {
        Idle();
        Check(next);
        // Equivalent compares serialized bytes, so an edit that changes nothing adds no history
        // entry.
        if (PublicationEditorModel.Equivalent(Value, next))
        {
            return;
        }
        Push(Value);
        Value = PublicationEditorModel.Snapshot(next);
    }

    public void BeginGesture()
    {
        Idle();
        gesture = Value;
    }

    public void Preview(PublicationEditorRecipe next)
    {
        if (gesture is null)
        {
            throw new InvalidOperationException("Изменение не начато.");
        }
        Check(next);
        Value = PublicationEditorModel.Snapshot(next);
    }

    public bool CommitGesture()
    {
        if (gesture is null)
        {
            return false;
        }
        // A gesture that ends where it began returns false and leaves both stacks untouched.
        var prior = gesture;
        gesture = null;
        if (PublicationEditorModel.Equivalent(prior, Value))
        {
            return false;
        }
        Push(prior);
        return true;
    }

    public void CancelGesture()
    {
        if (gesture is null)
        {
            return;
        }
        Value = gesture;
        gesture = null;
    }

    public void BeginTool()
    {
        Idle();
        if (tool is not null)
        {
            throw new InvalidOperationException("Инструмент уже открыт.");
        }
        tool = (Value, past.ToArray(), future.ToArray());
    }

    public void CommitTool()
    {
        // Any open gesture is committed first, so its change lands in past before the tool closes.
        CommitGesture();
        tool = null;
    }

    public void CancelTool()
    {
        if (tool is not { } state)
        {
            return;
        }
        // Drops any open gesture without applying it, then puts back the value and both stacks
        // saved at BeginTool.
        gesture = null;
        Value = state.Value;
        past.Clear();
        past.AddRange(state.Past);
        future.Clear();
        future.AddRange(state.Future);
        tool = null;
    }

    public bool Undo()
    {
        Idle();
        if (past.Count == 0)
        {
            return false;
        }
        // The current value moves to future and the newest past entry becomes current; Redo
        // mirrors this.
        future.Add(Value);
        Value = past[^1];
        past.RemoveAt(past.Count - 1);
        return true;
    }

    public bool Redo()
    {
        Idle();
        if (future.Count == 0)
        {
            return false;
        }
        past.Add(Value);
        Value = future[^1];
        future.RemoveAt(future.Count - 1);
        return true;
    }
}
