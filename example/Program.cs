// Does the logic engine's part for one node, and no more:
//   dotnet run --project example -- node|display [Name=Value ...]
// then one Name=Value per line on standard input: set it, run the node once, print every output.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using evrelia.Logic.KEBA;
using LogicModule.Host;
using LogicModule.ObjectModel;

if (args.Length < 1 || (args[0] != "node" && args[0] != "display"))
{
    Console.Error.WriteLine("Aufruf: example node|display [Name=Wert ...]");
    return 2;
}

// Persistenz im aktuellen Ordner, damit der erste Start (Testzeitraum) zwischen den Laeufen erhalten bleibt.
var host = new NodeHost(Path.Combine(Directory.GetCurrentDirectory(), "keba.persistenz.txt"));
ILogicNode node = args[0] == "node" ? new Node(host) : new DisplayNode(host);

foreach (string zuweisung in args.Skip(1))
    Setze(zuweisung);

string? zeile;
while ((zeile = Console.In.ReadLine()) != null)
{
    if (!Setze(zeile))
        continue;
    host.Run(node);
    foreach (PropertyInfo ausgang in node.GetType().GetProperties().Where(p => p.IsDefined(typeof(OutputAttribute))))
        Console.WriteLine(ausgang.Name + " = " + Wert(ausgang));
}
return 0;

// Setzt "Name=Wert" auf den [Parameter]- oder [Input]-Eingang dieses Namens, im Typ seines Wertobjekts.
bool Setze(string zuweisung)
{
    string[] teile = zuweisung.Split('=', 2);
    PropertyInfo? eingang = node.GetType().GetProperty(teile[0].Trim());
    if (teile.Length < 2 || eingang == null
        || !(eingang.IsDefined(typeof(ParameterAttribute)) || eingang.IsDefined(typeof(InputAttribute))))
    {
        Console.WriteLine("Unbekannter Eingang: " + zuweisung);
        return false;
    }
    PropertyInfo wert = eingang.PropertyType.GetProperty("Value")!;
    try
    {
        wert.SetValue(eingang.GetValue(node), Convert.ChangeType(teile[1], wert.PropertyType, CultureInfo.InvariantCulture));
        return true;
    }
    catch (Exception ex) when (ex is FormatException || ex is OverflowException)
    {
        Console.WriteLine("Wert passt nicht zu " + eingang.Name + ": " + teile[1]);
        return false;
    }
}

string Wert(PropertyInfo ausgang)
{
    object? wert = ausgang.PropertyType.GetProperty("Value")!.GetValue(ausgang.GetValue(node));
    return Convert.ToString(wert, CultureInfo.InvariantCulture) ?? "";
}
