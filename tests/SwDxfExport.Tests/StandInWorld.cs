// Test helper: a stand-in session with an assembly of sheet-metal parts, built in a temporary folder.
using SolidWorks.Interop.StandIn;
using SolidWorks.Interop.swconst;

namespace SwDxfExport.Tests;

internal sealed class StandInWorld : IDisposable
{
    public StandInWorld()
    {
        // Models live in a fresh temporary folder with an out subfolder for exports, and Dispose
        // deletes the whole folder.
        Folder = Directory.CreateTempSubdirectory("swdxf-").FullName;
        Output = Directory.CreateDirectory(Path.Combine(Folder, "out")).FullName;
        Bracket = Application.AddPart(Path.Combine(Folder, "Кронштейн.SLDPRT"));
        // The second argument gives the configuration its material, which the plate sets too and
        // the bolt and frame leave out.
        var bracket = Bracket.AddConfiguration("По умолчанию", "Ст3");
        bracket.Properties["Наименование"] = "Кронштейн";
        // The bracket has one sheet-metal body 2 thick with one bend line, and the plate has two
        // bodies 3 thick; the bolt has only a solid body.
        BracketBody = bracket.AddSheetMetalBody("Листовой металл1", 2, 120, 80);
        BracketBody.BendLines.Add((0, 40, 120, 40));
        Plate = Application.AddPart(Path.Combine(Folder, "Пластина.SLDPRT"));
        var plate = Plate.AddConfiguration("По умолчанию", "AISI 304");
        plate.AddSheetMetalBody("Лист A", 3, 200, 100);
        plate.AddSheetMetalBody("Лист B", 3, 50, 40);
        Bolt = Application.AddPart(Path.Combine(Folder, "Болт.SLDPRT"));
        Bolt.AddConfiguration("По умолчанию").AddSolidBody("Болт");
        Assembly = Application.AddAssembly(Path.Combine(Folder, "Рама.SLDASM"));
        var frame = Assembly.AddConfiguration("По умолчанию");
        // Three bracket components cover a resolved, a lightweight and a suppressed state,
        // followed by a hidden plate.
        frame.AddComponent(Bracket, "По умолчанию");
        frame.AddComponent(Bracket, "По умолчанию").State = swComponentSuppressionState_e.swComponentLightweight;
        frame.AddComponent(Bracket, "По умолчанию").State = swComponentSuppressionState_e.swComponentSuppressed;
        frame.AddComponent(Plate, "По умолчанию").Hidden = true;
        frame.AddComponent(Bolt, "По умолчанию");
        // This component has no part behind it and points at a file that is never created.
        frame.AddComponent(null, "По умолчанию", Path.Combine(Folder, "Потерян.SLDPRT"));
    }

    /// <summary>
    /// A property initialiser runs before the constructor body, so Application is ready when the
    /// constructor adds models to it.
    /// </summary>
    public StandInApplication Application { get; } = new();
    public string Folder { get; }
    public string Output { get; }
    public StandInPart Bracket { get; }
    public StandInBody BracketBody { get; }
    public StandInPart Plate { get; }
    public StandInPart Bolt { get; }
    public StandInAssembly Assembly { get; }

    public void Dispose() => Directory.Delete(Folder, true);
}
