/*
 * A command-line host that loads ObnoRix.dll from beside the executable, collects its component
 * types, and either lists them or solves one. With no arguments, or with "list", it prints the
 * assembly info and one line per component. With "run <Name>", it takes the first component whose
 * Name, NickName or type name matches, adds it to a new document, and loads name=value arguments
 * as items in branch {0} of the named inputs. It then calls ComputeData and prints each output's
 * items, followed by error, warning and remark messages.
 */
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;

// The host's part: load the plug-in assembly, find its GH_AssemblyInfo and components, solve one.
var pluginPath = Path.Combine(AppContext.BaseDirectory, "ObnoRix.dll");
var plugin = Assembly.LoadFrom(pluginPath);
Type[] types;
try { types = plugin.GetTypes(); }
// The WPF windows of the licence dialogs do not load on this runtime; every other type does.
catch (ReflectionTypeLoadException ex) { types = ex.Types.OfType<Type>().ToArray(); }
// Single throws unless exactly one concrete GH_AssemblyInfo type is found.
var info = types.Where(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t) && !t.IsAbstract)
    .Select(t => (GH_AssemblyInfo)Activator.CreateInstance(t)!).Single();
// Only concrete types with a parameterless constructor are kept, because Activator.CreateInstance
// builds them later. Sorting by name fixes both the listing order and which component wins a name
// match.
var componentTypes = types
    .Where(t => typeof(GH_Component).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
    .OrderBy(t => t.Name).ToList();

if (args.Length == 0 || args[0] == "list")
{
    Console.WriteLine($"{info.Name} {info.Id}: {componentTypes.Count} components");
    foreach (var type in componentTypes)
    {
        var c = (GH_Component)Activator.CreateInstance(type)!;
        Console.WriteLine($"{c.Name}\t{c.NickName}\t{c.Category}/{c.SubCategory}\t{c.ComponentGuid}");
    }
    return 0;
}
if (args[0] != "run" || args.Length < 2)
{
    Console.Error.WriteLine("usage: GrasshopperHost list | run <Name> [input=value ...]");
    return 1;
}

var chosen = componentTypes.Select(t => (GH_Component)Activator.CreateInstance(t)!)
    .FirstOrDefault(c => c.Name == args[1] || c.NickName == args[1] || c.GetType().Name == args[1]);
if (chosen == null)
{
    Console.Error.WriteLine("no component named " + args[1]);
    return 1;
}
var document = new GH_Document();
document.AddObject(chosen, false);
foreach (var pair in args.Skip(2))
{
    var eq = pair.IndexOf('=');
    var name = pair[..eq];
    var param = chosen.Params.Input.FirstOrDefault(p => p.Name == name || p.NickName == name)
        ?? throw new ArgumentException("no input named " + name);
    // Each value of a comma-free list separated by ';' becomes one item, as if several wires fed it.
    var values = pair[(eq + 1)..].Split(';');
    for (int i = 0; i < values.Length; i++)
        param.AddVolatileData(new GH_Path(0), i, values[i]);
}
chosen.ComputeData();
foreach (var output in chosen.Params.Output)
{
    Console.WriteLine($"{output.Name}:");
    foreach (var item in output.VolatileData.AllData(true))
        Console.WriteLine("  " + item);
}
foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
    foreach (var message in chosen.RuntimeMessages(level))
        Console.WriteLine($"[{level}] {message}");
return 0;
