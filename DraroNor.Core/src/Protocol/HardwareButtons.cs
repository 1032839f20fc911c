/*
 * Numeric codes of the board's physical buttons, and RawKind, the raw input event kinds with
 * explicit values 1 to 4.
 */
namespace DraroNor.Core.Protocol;

// Codes des boutons physiques du tableau.
public static class HardwareButtons
{
    public const int Preview = 52;
    public const int Clear = 53;
    public const int White = 17, Yellow = 42, Red = 44;
    public const int Previous = 11, Next = 10, New = 14;
    public const int Vote = 54, Share = 55;
    public const int Desktop = 112, Home = 113;
}

public enum RawKind { Down = 1, Move = 2, Up = 3, Button = 4 }
