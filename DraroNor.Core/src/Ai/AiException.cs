/*
 * Error type that carries a readable message when an AI call fails.
 */
using System;

namespace DraroNor.Core.Ai;

public sealed class AiException : Exception
{
    public AiException(string m) : base(m) { }
}
