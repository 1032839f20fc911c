/*
 * Keeps a page's objects as a list snapshot that is replaced whole on each change, with undo and
 * redo stacks of earlier snapshots. Set checkpoints and then replaces the list. A caller that
 * needs the snapshot before a longer edit calls Checkpoint first and later SetNoCheckpoint, and
 * DropLastCheckpoint reverts a failed edit.
 */
namespace DraroNor.Core.Model;

public sealed class Page
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public IReadOnlyList<PageObject> Objects { get; private set; } = Array.Empty<PageObject>();

    private readonly Stack<IReadOnlyList<PageObject>> _undo = new();
    private readonly Stack<IReadOnlyList<PageObject>> _redo = new();
    public string Template { get; set; } = "blank";

    /// <summary>
    /// Pushing a new snapshot discards the redo branch; past 200 entries the history is trimmed.
    /// </summary>
    public void Checkpoint()
    {
        _undo.Push(Objects);
        _redo.Clear();
        if (_undo.Count > 200) Trim();
    }

    /// <summary>Limita o histórico de undo.</summary>
    private void Trim()
    {
        // Stack.ToArray lists the top first, so Take(150) keeps the newest snapshots, and Reverse
        // makes the re-push leave the newest on top.
        var keep = _undo.ToArray().Take(150).Reverse().ToArray();
        _undo.Clear();
        foreach (var s in keep) _undo.Push(s);
    }

    /// <summary>Define o estado SEM empilhar checkpoint (o snapshot já foi tomado antes).</summary>
    public void SetNoCheckpoint(IReadOnlyList<PageObject> next) => Objects = next;

    /// <summary>Define o estado da página (com checkpoint de desfazer).</summary>
    public void Set(IReadOnlyList<PageObject> next)
    {
        Checkpoint();
        Objects = next;
    }

    public void Add(PageObject o) => Set(Objects.Append(o).ToList());
    public void AddRange(IEnumerable<PageObject> os) => Set(Objects.Concat(os).ToList());

    public void RemoveWhere(Func<PageObject, bool> pred)
    {
        var next = Objects.Where(o => !pred(o)).ToList();
        // Records an undo step only when something was actually removed.
        if (next.Count != Objects.Count) Set(next);
    }

    /// <summary>Restaura o último checkpoint sem registrá-lo para refazer (usa-se quando a
    /// operação falhou).</summary>
    public bool DropLastCheckpoint()
    {
        // Unlike Undo, this pushes nothing onto the redo stack, so the failed state cannot be
        // redone.
        if (_undo.Count == 0) return false;
        Objects = _undo.Pop();
        return true;
    }

    /// <summary>Tamanho do histórico de undo.</summary>
    public int UndoDepth => _undo.Count;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public bool Undo()
    {
        if (_undo.Count == 0) return false;
        _redo.Push(Objects);
        Objects = _undo.Pop();
        return true;
    }

    public bool Redo()
    {
        if (_redo.Count == 0) return false;
        _undo.Push(Objects);
        Objects = _redo.Pop();
        return true;
    }

    public void Clear()
    {
        // An empty page returns early, so clearing it adds no undo step.
        if (IsEmpty) return;
        Set(Array.Empty<PageObject>());
    }

    public bool IsEmpty => Objects.Count == 0;
    public IEnumerable<StrokeObj> Strokes => Objects.OfType<StrokeObj>();
}
