/*
 * Kinds of ink input event: down, move, up and button.
 */
namespace DraroNor.Core.Input;

public enum InkKind { Down, Move, Up, Button }
