/*
 * Input source driven directly by pointer handlers: Down, Move and Up raise InkEvents with
 * coordinates that are already normalized, and Start, Stop and Dispose do nothing.
 */
namespace DraroNor.Core.Input;

/// ポインタ操作から 0..1 座標の Down/Move/Up を流す入力源。
public sealed class PointerInput : IBoardInput
{
    public string Name => "Pointer";
    public event Action<InkEvent>? Event;

    public void Start() { }
    public void Stop() { }
    public void Dispose() { }

    public void Down(int board, double x, double y, int pointer = 0, double contact = 0)
        => Event?.Invoke(new InkEvent(InkKind.Down, board, x, y, Pointer: pointer, Contact: contact));
    public void Move(int board, double x, double y, int pointer = 0, double contact = 0)
        => Event?.Invoke(new InkEvent(InkKind.Move, board, x, y, Pointer: pointer, Contact: contact));
    /// <summary>
    /// Up takes no contact argument, so Contact stays 0.
    /// </summary>
    public void Up(int board, double x, double y, int pointer = 0)
        => Event?.Invoke(new InkEvent(InkKind.Up, board, x, y, Pointer: pointer));
}
