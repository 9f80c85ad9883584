using System;

// Stands in for 3ds Max: does its part with the plug-in and no more. It loads the plug-in,
// asks it for its class descriptors and what they answer, creates the utility plug-in, starts
// it, controls it with each parameter given, saves, loads, stops and deletes it.
internal static unsafe class Program
{
    private static void Main(string[] args)
    {
        int count = Module1.LibNumberClasses();
        Console.WriteLine($"LibNumberClasses: {count}");
        for (int i = 0; i < count; i++)
        {
            OctopusCLIClassDesc* desc = (OctopusCLIClassDesc*)Module1.LibClassDesc(i);
            Class_ID classId;
            Module1.GetClassId(desc, &classId);
            Console.WriteLine($"LibClassDesc({i}):");
            Console.WriteLine($"  ClassName: {new string(Module1.GetClassName(desc))}");
            Console.WriteLine($"  InternalName: {new string(Module1.GetInternalName(desc))}");
            Console.WriteLine($"  Category: {new string(Module1.GetCategory(desc))}");
            Console.WriteLine($"  ClassID: ({((uint*)&classId)[0]}, {((uint*)&classId)[1]})");
            Console.WriteLine($"  SuperClassID: 0x{Module1.GetSuperClassId(desc):x}");
            Console.WriteLine($"  IsPublic: {Module1.IsPublic(desc)}");
            Console.WriteLine($"  HInstance: 0x{(ulong)Module1.GetHInstance(desc):x}");
            Console.WriteLine($"  OkToCreate: {Module1.OkToCreate((ClassDesc*)desc, null)}");
            OctopusCLI* plugin = (OctopusCLI*)Module1.Create(desc, 0);
            Console.WriteLine($"  Create: {(plugin != null ? "created" : "failed")}");
            Console.WriteLine($"  Start: {Module1.StartPlugin(plugin)}");
            foreach (string parameter in args)
            {
                Console.WriteLine($"  Control({parameter}): {Module1.ControlPlugin(plugin, uint.Parse(parameter))}");
            }
            ISave save;
            ILoad load;
            Console.WriteLine($"  Save: {Module1.SavePlugin(plugin, &save)}");
            Console.WriteLine($"  Load: {Module1.LoadPlugin(plugin, &load)}");
            Module1.StopPlugin(plugin);
            Console.WriteLine("  Stop: stopped");
            Module1.DeletePlugin(plugin);
            Console.WriteLine("  Delete: deleted");
        }
        Console.WriteLine($"LibClassDesc({count}): {(Module1.LibClassDesc(count) == null ? "null" : "a descriptor")}");
    }
}
