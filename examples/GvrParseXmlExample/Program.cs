/*
 * Builds a two-state flow definition, registers it in the static FlowDataList.list and then reads
 * it back through Module by the flow's name. One FlowDataAccess carries the reading position. A
 * state must be chosen with SelectState before its file, slide and events can be read. The last
 * two blocks hand Module heap memory to free: a list of plug-in names and one XML node.
 */
using System;
using System.Runtime.InteropServices;

// Does the Gear VR shell's part: builds a flow, reads it through Module, then frees what the host allocated.
unsafe class Program
{
    /// <summary>
    /// Copies s into unmanaged memory as a null-terminated ANSI string, so it can be passed to
    /// Module's sbyte* parameters.
    /// </summary>
    static sbyte* Ansi(string s)
    {
        return (sbyte*)Marshal.StringToHGlobalAnsi(s);
    }

    static void Main()
    {
        FlowData flowData;
        FlowState flowState;
        FlowDataAccess access;
        sbyte* state;
        sbyte* eventName;
        GvrXmlNode* node;

        flowData = new FlowData("menu");
        flowState = flowData.AddState("main", "main.xml", "slide1");
        flowState.AddEvent("select").AddAction("goto", "options", "");
        flowState.AddEvent("back");
        flowState = flowData.AddState("options", "options.xml", "slide2");
        flowState.AddEvent("select");
        flowState.AddEvent("back");
        flowData.m_DefaultState = "main";
        // The flow has to be in this list before CreateAccess runs, because CreateAccess looks the
        // flow up here by name.
        FlowDataList.list.Add(flowData);

        Module.CreateAccess(&access, Ansi("menu"));
        state = Module.GetDefaultState(&access);
        Module.SelectState(&access, state);
        Console.WriteLine("default state: " + new string(state));
        Console.WriteLine("file: " + new string(Module.GetStateFile(&access)));
        Console.WriteLine("slide: " + new string(Module.GetStateSlide(&access)));
        Console.WriteLine("events: " + Module.GetEventCount(&access));
        // GetNextEvent walks the selected state's events in the order they were added and returns
        // null after the last one, which ends the loop. For main it prints select, then back.
        while ((eventName = Module.GetNextEvent(&access)) != null)
            Console.WriteLine("  " + new string(eventName));

        sbyte** plugIns = stackalloc sbyte*[2];
        plugIns[0] = (sbyte*)Module.malloc(16);
        Module.strncpy(plugIns[0], Ansi("GvrParseXml"), 16);
        plugIns[1] = (sbyte*)Module.malloc(16);
        Module.strncpy(plugIns[1], Ansi("GvrShell"), 16);
        Module.GvrShellDeletePlugInList(plugIns, 2);
        Console.WriteLine("plug-in list freed");

        node = (GvrXmlNode*)Module.@new(4);
        *(int*)node = 1;
        Module.DeleteXmlNode(node, 1);
        Console.WriteLine("node deleted");
    }
}
