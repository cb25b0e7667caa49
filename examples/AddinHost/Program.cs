/*
 * Does the host's part for the add-in over the SOLIDWORKS stand-in: builds an assembly with two
 * sheet-metal parts, connects the add-in, clicks its menu command by the name it registered, then
 * disconnects, printing what each step returned.
 */
using System;
using System.IO;
using SolidWorks.Interop.StandIn;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        var folder = Path.Combine(Path.GetTempPath(), "SwDxfExport.AddinHost");
        var application = new StandInApplication();
        var bracket = application.AddPart(Path.Combine(folder, "Кронштейн.SLDPRT"));
        bracket.AddConfiguration("По умолчанию", "Ст3").AddSheetMetalBody("Листовой металл1", 2, 120, 80);
        var plate = application.AddPart(Path.Combine(folder, "Пластина.SLDPRT"));
        plate.AddConfiguration("По умолчанию", "AISI 304").AddSheetMetalBody("Листовой металл1", 3, 200, 100);
        var assembly = application.AddAssembly(Path.Combine(folder, "Рама.SLDASM"));
        var frame = assembly.AddConfiguration("По умолчанию");
        frame.AddComponent(bracket, "По умолчанию");
        frame.AddComponent(plate, "По умолчанию");
        application.Open(assembly);

        var addin = new SwDxfExport.Addin.Addin();
        Console.WriteLine("ConnectToSW: " + addin.ConnectToSW(application, 1));
        Console.WriteLine("Menu items: " + string.Join(", ", application.MenuItems));
        foreach (var item in application.MenuItems)
            Console.WriteLine(item + ": " + (application.RunCommand(item) ?? "done"));
        Console.WriteLine("DisconnectFromSW: " + addin.DisconnectFromSW());
    }
}
