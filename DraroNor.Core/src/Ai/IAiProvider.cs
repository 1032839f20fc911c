namespace DraroNor.Core.Ai;

// Une IA capable de lire le tableau : recoit le rendu PNG + une question,
// renvoie du texte brut (reponse conversationnelle OU JSON d'actions tableau).
public interface IAiProvider
{
    string Name { get; }
    /// <summary>
    /// png is the rendered board. The returned text must be inspected, because it can be either a
    /// chat reply or a JSON list of actions.
    /// </summary>
    Task<string> AskAsync(string system, string prompt, byte[]? png = null, CancellationToken ct = default);
}
