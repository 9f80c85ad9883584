/*
 * Tests drive a plugin library through Module1's static entry points: the single class descriptor
 * and its reported names, category and IDs, null results for out-of-range lookups, and an instance
 * taken from create through start, control, save, load, stop and delete in that order.
 */
using Xunit;

public unsafe class PluginTests
{
    [Fact]
    public void DescriptorAnswersForTheSingleClass()
    {
        OctopusCLIClassDesc* desc = (OctopusCLIClassDesc*)Module1.LibClassDesc(0);
        Class_ID classId;
        Module1.GetClassId(desc, &classId);
        Assert.Equal(1, Module1.LibNumberClasses());
        // A second lookup must return the same descriptor pointer.
        Assert.True(Module1.LibClassDesc(0) == (ClassDesc*)desc);
        Assert.Equal("OctopusCLI", new string(Module1.GetClassName(desc)));
        Assert.Equal("OctopusCLI", new string(Module1.GetInternalName(desc)));
        Assert.Equal("Octopus", new string(Module1.GetCategory(desc)));
        // Reads the Class_ID as two 32-bit words through a uint pointer.
        Assert.Equal(new uint[] { 1525621743u, 1391325345u }, new[] { ((uint*)&classId)[0], ((uint*)&classId)[1] });
        Assert.Equal(0x10e0u, Module1.GetSuperClassId(desc));
    }

    [Fact]
    public void UnknownClassAndStringAreNull()
    {
        // Index 1 is one past the only class.
        Assert.True(Module1.LibClassDesc(1) == null);
        Assert.True(Module1.GetString(99) == null);
    }

    [Fact]
    public void CreatedPluginRunsItsLifecycle()
    {
        OctopusCLIClassDesc* desc = (OctopusCLIClassDesc*)Module1.LibClassDesc(0);
        OctopusCLI* plugin = (OctopusCLI*)Module1.Create(desc, 0);
        // Uninitialized save and load structs are passed by address; only the IO_OK results are
        // checked.
        ISave save;
        ILoad load;
        Assert.True(plugin != null);
        Assert.Equal(0u, Module1.StartPlugin(plugin));
        Assert.Equal(0ul, Module1.ControlPlugin(plugin, 7));
        Assert.Equal(IOResult.IO_OK, Module1.SavePlugin(plugin, &save));
        Assert.Equal(IOResult.IO_OK, Module1.LoadPlugin(plugin, &load));
        Module1.StopPlugin(plugin);
        // Deletion comes last, after stopping; the pointer must not be used afterward.
        Module1.DeletePlugin(plugin);
    }
}
