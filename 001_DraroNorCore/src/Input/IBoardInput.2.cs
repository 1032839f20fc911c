using DraroNor.Core.Protocol;

namespace DraroNor.Core.Input;

// Source d'evenements du feutre.
public interface IBoardInput : IDisposable
{
    string Name { get; }

    void Start();
    void Stop();

    /// <summary>
    /// Stroke and button events are only raised between Start and Stop.
    /// </summary>
    event Action<InkEvent> Event;
}
