/*
 * Tests Module's pointer-based entry points against the static lists they read. The constructor
 * empties FlowDataList.list and GvrXmlNodeList.list, so each test sees only what its own AddFlow
 * or AddNodes calls put there. Several structs are inspected through raw pointers. The first int
 * of FlowDataAccess and GvrXmlNode is read or written directly, and the flag and text of GvrXmlDoc
 * are placed at fixed byte offsets. Strings go in as unmanaged ANSI copies made by Ansi and come
 * back through Str.
 */
using System.Runtime.InteropServices;
using Xunit;

// FlowDataList.list and GvrXmlNodeList.list are static: every test that uses them stays in this class.
public unsafe class ModuleTests
{
    public ModuleTests()
    {
        FlowDataList.list.Clear();
        GvrXmlNodeList.list.Clear();
    }

    static sbyte* Ansi(string s)
    {
        return (sbyte*)Marshal.StringToHGlobalAnsi(s);
    }

    /// <summary>
    /// Turns a null pointer into a null string, so asserts can tell "nothing found" apart from an
    /// empty string.
    /// </summary>
    static string Str(sbyte* p)
    {
        return p == null ? null : new string(p);
    }

    /// <summary>
    /// Every flow added here has the same shape. State start has two events: next, which holds a
    /// goto action, and back. State second has no events. Only the default state comes from the
    /// caller.
    /// </summary>
    static void AddFlow(string name, string defaultState)
    {
        FlowData flowData = new FlowData(name);
        flowData.m_DefaultState = defaultState;
        FlowState flowState = flowData.AddState("start", "start.xml", "slide1");
        flowState.AddEvent("next").AddAction("goto", "second", "");
        flowState.AddEvent("back");
        flowData.AddState("second", "second.xml", "slide2");
        FlowDataList.list.Add(flowData);
    }

    static void AddNodes(params int[] handles)
    {
        foreach (int handle in handles)
            GvrXmlNodeList.list.Add(new XmlNodeEntry { handle = handle });
    }

    [Fact]
    public void CreateAccessOpensTheNamedFlow()
    {
        FlowDataAccess access;
        AddFlow("intro", "start");
        AddFlow("menu", "second");
        Module.CreateAccess(&access, Ansi("menu"));
        Assert.Equal("second", Str(Module.GetDefaultState(&access)));

        Module.CreateAccess(&access, Ansi("none"));
        // An unknown flow name leaves -1 in the first int of the access. Any read through that
        // access then returns null.
        Assert.Equal(-1, *(int*)&access);
        Assert.Null(Str(Module.GetDefaultState(&access)));
    }

    [Fact]
    public void SelectStateGivesItsFileAndSlide()
    {
        FlowDataAccess access;
        AddFlow("menu", "start");
        Module.CreateAccess(&access, Ansi("menu"));
        // No state has been selected yet, so there is no file or slide to return.
        Assert.Null(Str(Module.GetStateFile(&access)));
        Assert.Null(Str(Module.GetStateSlide(&access)));

        Assert.True(Module.SelectState(&access, Ansi("second")));
        Assert.Equal("second.xml", Str(Module.GetStateFile(&access)));
        Assert.Equal("slide2", Str(Module.GetStateSlide(&access)));
        Assert.False(Module.SelectState(&access, Ansi("none")));
    }

    [Fact]
    public void EventsOfTheSelectedStateAreWalkedInOrder()
    {
        FlowDataAccess access;
        AddFlow("menu", "start");
        Module.CreateAccess(&access, Ansi("menu"));
        // With no state selected, the event count is -1 rather than 0.
        Assert.Equal(-1, Module.GetEventCount(&access));

        Module.SelectState(&access, Ansi("start"));
        Assert.Equal(2, Module.GetEventCount(&access));
        Assert.Equal("next", Str(Module.GetNextEvent(&access)));
        Assert.Equal("back", Str(Module.GetNextEvent(&access)));
        // Once both events have been returned, the walk gives null.
        Assert.Null(Str(Module.GetNextEvent(&access)));

        Assert.True(Module.SelectEvent(&access, Ansi("back")));
        // SelectEvent moves the walk to the named event, so the next GetNextEvent call returns
        // that event itself.
        Assert.Equal("back", Str(Module.GetNextEvent(&access)));
        Assert.False(Module.SelectEvent(&access, Ansi("none")));
    }

    [Fact]
    public void ReleaseXmlNodeRemovesOnlyItsEntry()
    {
        GvrXmlNode node;
        AddNodes(1, 2, 3);
        *(int*)&node = 2;
        Module.ReleaseXmlNode(&node);
        // The node's handle is set to -1, and the list entry with handle 2 is removed, leaving the
        // entries for 1 and 3.
        Assert.Equal(-1, *(int*)&node);
        Assert.Null(GvrXmlNodeList.FindNode(2));
        Assert.Equal(2, GvrXmlNodeList.list.Count);
    }

    [Fact]
    public void DeleteXmlNodeRemovesAndFreesIt()
    {
        GvrXmlNode* node = (GvrXmlNode*)Module.@new(4);
        AddNodes(7, 8);
        *(int*)node = 7;
        // DeleteXmlNode returns the same pointer it was given.
        Assert.True(Module.DeleteXmlNode(node, 1) == node);
        Assert.Null(GvrXmlNodeList.FindNode(7));
        Assert.NotNull(GvrXmlNodeList.FindNode(8));
    }

    [Fact]
    public void GvrShellDeletePlugInListFreesEachEntry()
    {
        sbyte** list = stackalloc sbyte*[3];
        list[0] = (sbyte*)Module.malloc(8);
        // A null entry in the list is accepted and is still null afterwards.
        list[1] = null;
        list[2] = (sbyte*)Module.malloc(8);
        Module.GvrShellDeletePlugInList(list, 3);
        Assert.True(list[0] == null && list[1] == null && list[2] == null);
    }

    [Fact]
    public void GetDocFlagAndTextReadTheDocument()
    {
        GvrXmlDoc doc;
        byte* p = (byte*)&doc;
        // The flag is the byte at offset 1040, and the text starts at the next byte, offset 1041.
        p[1040] = 1;
        Module.strncpy((sbyte*)(p + 1041), Ansi("<flow/>"), 1024);
        Assert.True(Module.GetDocFlag(&doc));
        Assert.Equal("<flow/>", Str(Module.GetDocText(&doc)));
        p[1040] = 0;
        Assert.False(Module.GetDocFlag(&doc));
    }
}
