/*
 * Keeps two stacks of actions, each with a paired undo and redo delegate. Push or Execute records
 * an action and clears the redo stack. Undo and Redo move the top action between the stacks, and
 * every change raises Version and fires StateChanged.
 */
namespace SymeVel.Core.Model;

public sealed class UndoAction
{
    public UndoAction(string description, Action undo, Action redo)
    {
        Description = description;
        Undo = undo;
        Redo = redo;
    }

    public string Description { get; }
    public Action Undo { get; }
    public Action Redo { get; }
    /// <summary>Aufeinanderfolgende Aktionen gleichen Schlüssels innerhalb von 1,5 s werden zu einem Schritt zusammengefasst (Texteingabe).</summary>
    public string? MergeKey { get; init; }
}

public sealed class UndoManager
{
    /// <summary>
    /// Once there are more than 300 entries, the oldest undo step is dropped.
    /// </summary>
    private const int Limit = 300;
    private readonly List<UndoAction> _undo = new();
    private readonly List<UndoAction> _redo = new();
    private DateTime _lastPush;

    public event EventHandler? StateChanged;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string UndoDescription => _undo.Count > 0 ? _undo[^1].Description : "";
    public string RedoDescription => _redo.Count > 0 ? _redo[^1].Description : "";
    public int Version { get; private set; }

    public void Push(UndoAction action)
    {
        var now = DateTime.UtcNow;
        // Merging keeps the first action's description and undo but takes the newest redo. Typing
        // a and then b within 1.5 s undoes both at once, and redo then restores the state after b.
        if (action.MergeKey is not null && _undo.Count > 0 && _undo[^1].MergeKey == action.MergeKey && (now - _lastPush).TotalSeconds < 1.5)
        {
            var last = _undo[^1];
            _undo[^1] = new UndoAction(last.Description, last.Undo, action.Redo) { MergeKey = action.MergeKey };
        }
        else
        {
            _undo.Add(action);
            if (_undo.Count > Limit) _undo.RemoveAt(0);
        }
        _lastPush = now;
        // Any new action invalidates the redo stack.
        _redo.Clear();
        Version++;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Execute(string description, Action redo, Action undo, string? mergeKey = null)
    {
        // Redo runs before the action is recorded, so if it throws, nothing is pushed.
        redo();
        Push(new UndoAction(description, undo, redo) { MergeKey = mergeKey });
    }

    public void Undo()
    {
        if (_undo.Count == 0) return;
        // The action leaves the undo stack before its delegate runs, and it is added to redo only
        // after the delegate returns.
        var a = _undo[^1]; _undo.RemoveAt(_undo.Count - 1);
        a.Undo();
        _redo.Add(a);
        Version++;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        var a = _redo[^1]; _redo.RemoveAt(_redo.Count - 1);
        a.Redo();
        _undo.Add(a);
        Version++;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        _undo.Clear(); _redo.Clear();
        Version++;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
