/*
 * Holds one notebook: two boards of pages, background settings, optional class and journal data,
 * and a store of binary assets keyed by content hash.
 */
using System.Security.Cryptography;

namespace DraroNor.Core.Model;

public sealed class Note
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public DateTime Created { get; set; } = DateTime.Now;
    public DateTime Modified { get; set; } = DateTime.Now;
    public BackgroundKind Background { get; set; } = BackgroundKind.Greenboard;
    public string PureColor { get; set; } = "#FF1E3A5F";
    public byte[]? CustomBackground { get; set; }
    public List<Page> Board1 { get; set; } = new() { new Page() };
    public List<Page> Board2 { get; set; } = new() { new Page() };
    public Dictionary<string, Asset> Assets { get; } = new();
    public string ClassName { get; set; } = ""; // classe do professor (vazio = sem card)
    public Journal? Journal { get; set; }       // resumo/frequência/notas
    public bool Dirty { get; set; }

    /// <summary>
    /// Any board number other than 2 selects Board1.
    /// </summary>
    public List<Page> PagesOf(int board) => board == 2 ? Board2 : Board1;
    public int TotalPages => Board1.Count + Board2.Count;

    /// <summary>
    /// The id is the first 24 hex digits of the data's SHA-256 in lower case, so identical bytes
    /// share one entry and keep the first extension stored. The extension loses its leading dots
    /// and is lowered, so ".PNG" becomes "png".
    /// </summary>
    public string AddAsset(byte[] data, string ext)
    {
        var id = Convert.ToHexString(SHA256.HashData(data))[..24].ToLowerInvariant();
        if (!Assets.ContainsKey(id)) Assets[id] = new Asset(id, data, ext.TrimStart('.').ToLowerInvariant());
        return id;
    }

    public Asset? GetAsset(string id) => Assets.TryGetValue(id, out var a) ? a : null;
}

public sealed record Asset(string Id, byte[] Data, string Ext);
