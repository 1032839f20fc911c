namespace DraroNor.Tests;

/// <summary>Points DRARONOR_DATA (or another data variable) at a fresh temp folder for one test.</summary>
public sealed class TempData : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("draronor").FullName;
    private readonly string _var;

    public TempData(string variable = "DRARONOR_DATA")
    {
        _var = variable;
        Environment.SetEnvironmentVariable(_var, Dir);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(_var, null);
        try { Directory.Delete(Dir, true); } catch { }
    }
}
