using System.Text.Json;
using System.Text.Json.Serialization;
using DraroNor.Core.Protocol;

namespace DraroNor.Core;

/// <summary>
/// What each physical board button does. Kept beside the settings so a teacher's
/// remapping survives updates; a new map holds the board's factory layout.
/// </summary>
public sealed class ButtonMap
{
    public Dictionary<int, BoardAction> Map { get; set; } = new()
    {
        [HardwareButtons.Preview] = BoardAction.Preview,
        [HardwareButtons.Clear] = BoardAction.Clear,
        [HardwareButtons.White] = BoardAction.Slot1,
        [HardwareButtons.Red] = BoardAction.Slot2,
        [HardwareButtons.Yellow] = BoardAction.Slot3,
        [HardwareButtons.Previous] = BoardAction.PrevPage,
        [HardwareButtons.Next] = BoardAction.NextPage,
        [HardwareButtons.New] = BoardAction.NewPage,
        [HardwareButtons.Vote] = BoardAction.Vote,
        [HardwareButtons.Share] = BoardAction.Qr,
        [HardwareButtons.Desktop] = BoardAction.Desktop,
        [HardwareButtons.Home] = BoardAction.Menu,
    };

    private static readonly JsonSerializerOptions Opt = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>A missing or unreadable file gives the factory map.</summary>
    public static ButtonMap Load()
    {
        try
        {
            if (File.Exists(Paths.ButtonMapFile))
                return JsonSerializer.Deserialize<ButtonMap>(File.ReadAllText(Paths.ButtonMapFile), Opt) ?? new ButtonMap();
        }
        catch { }
        return new ButtonMap();
    }

    public void Save()
    {
        Directory.CreateDirectory(Paths.AppData);
        Paths.WriteAtomic(Paths.ButtonMapFile, JsonSerializer.Serialize(this, Opt));
    }

    public BoardAction Resolve(int code) => Map.TryGetValue(code, out var a) ? a : BoardAction.None;
}
