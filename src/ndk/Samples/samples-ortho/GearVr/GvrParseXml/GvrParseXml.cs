/*
 * Native callers use these exports to walk flow data held in static lists, where a flow has
 * states, a state has events and an event has actions. A caller fills a 16-byte FlowDataAccess
 * cursor with CreateAccess, narrows it with SelectState and SelectEvent, and reads it with the Get
 * methods. Each step writes a list index into one of four int slots, and -1 means unset. String
 * results are fresh ANSI copies from Marshal.StringToHGlobalAnsi. Separate registries map integer
 * handles to XML nodes and documents for lookup and removal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

public class Module
{
    [DllImport("msvcrt.dll", SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* strncpy(sbyte* dest, sbyte* source, uint count);

    [DllImport("kernel32.dll", SetLastError = false)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void OutputDebugStringA(sbyte* text);

    /// <summary>
    /// Native allocation operators are imported by their exported symbol names, and DeleteXmlNode
    /// uses delete to release node memory.
    /// </summary>
    [DllImport("msvcrt.dll", EntryPoint = "??2@YAPAXI@Z", SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* @new(uint size);

    [DllImport("msvcrt.dll", EntryPoint = "??3@YAXPAX@Z", SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void delete(void* pointer);

    [DllImport("msvcrt.dll", SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* malloc(uint size);

    [DllImport("msvcrt.dll", SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void free(void* pointer);

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe static bool GvrEvaluateBool(sbyte* xml)
    {
        return true;
    }

    [SpecialName]
    public static unsafe FlowDataAccess* CreateAccess(FlowDataAccess* access, sbyte* name)
    {
        int i;
        IEnumerator enumerator;
        FlowData flowData;
        string flowName;

        i = 0;
        flowName = new string(name);
        *(int*)access = -1;
        *((int*)access + 1) = -1;
        *((int*)access + 2) = -1;
        *((int*)access + 3) = -1;
        enumerator = FlowDataList.list.GetEnumerator();
        if (enumerator.MoveNext())
        {
            while (true)
            {
                flowData = (FlowData)enumerator.Current;
                if (String.Compare(flowData.m_Name, flowName) == 0)
                    break;

                ++i;
                if (!enumerator.MoveNext())
                    return access;
            }
            *(int*)access = i;
        }
        return access;
    }

    /// <summary>
    /// Returns null when no flow is selected. Every call makes a new HGlobal allocation for the
    /// caller.
    /// </summary>
    public static unsafe sbyte* GetDefaultState(FlowDataAccess* access)
    {
        int index;
        FlowData flowData;

        index = *(int*)access;
        if (index < 0)
            return null;
        flowData = (FlowData)FlowDataList.list[index];
        return (sbyte*)Marshal.StringToHGlobalAnsi(flowData.m_DefaultState);
    }

    public static unsafe sbyte* GetStateFile(FlowDataAccess* access)
    {
        int index;
        int stateIndex;
        FlowData flowData;
        FlowState flowState;

        index = *(int*)access;
        // Needs both a flow (slot 0) and a state (slot 1), so SelectState must have succeeded
        // after CreateAccess.
        if ((*(int*)access >= 0) && ((stateIndex = *((int*)access + 1)) >= 0))
        {
            flowData = (FlowData)FlowDataList.list[index];
            flowState = (FlowState)flowData.m_List[stateIndex];
            return (sbyte*)Marshal.StringToHGlobalAnsi(flowState.m_File);
        }
        return null;
    }

    public static unsafe sbyte* GetStateSlide(FlowDataAccess* access)
    {
        int index;
        int stateIndex;
        FlowData flowData;
        FlowState flowState;

        index = *(int*)access;
        if ((*(int*)access >= 0) && ((stateIndex = *((int*)access + 1)) >= 0))
        {
            flowData = (FlowData)FlowDataList.list[index];
            flowState = (FlowState)flowData.m_List[stateIndex];
            return (sbyte*)Marshal.StringToHGlobalAnsi(flowState.m_Slide);
        }
        return null;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public static unsafe bool SelectState(FlowDataAccess* access, sbyte* name)
    {
        int index;
        IEnumerator enumerator;
        FlowData flowData;
        int i;
        FlowState flowState;
        string stateName;

        stateName = new string(name);
        index = *(int*)access;
        if (index < 0)
            return false;

        flowData = (FlowData)FlowDataList.list[index];
        enumerator = flowData.m_List.GetEnumerator();
        i = 0;
        if (enumerator.MoveNext())
        {
            while (true)
            {
                flowState = (FlowState)enumerator.Current;
                if (String.Compare(flowState.m_Name, stateName) == 0)
                    break;

                ++i;
                if (!enumerator.MoveNext())
                    return false;
            }
            *((int*)access + 1) = i;
            *((int*)access + 2) = 0;
            return true;
        }
        return false;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public static unsafe bool SelectEvent(FlowDataAccess* access, sbyte* name)
    {
        int i;
        IEnumerator enumerator;
        string eventName;
        int index;
        FlowData flowData;

        eventName = new string(name);
        index = *(int*)access;
        if (!(index >= 0 && *((int*)access + 1) >= 0))
            return false;
        flowData = (FlowData)FlowDataList.list[index];
        enumerator = ((FlowState)flowData.m_List[*((int*)access + 1)]).m_List.GetEnumerator();
        i = 0;
        if (enumerator.MoveNext())
        {
            while (true)
            {
                if (String.Compare(((FlowEvent)enumerator.Current).m_Name, eventName) == 0)
                    break;

                ++i;
                if (!enumerator.MoveNext())
                    return false;
            }
            *((int*)access + 2) = i;
            *((int*)access + 3) = 0;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Works as an iterator. It returns the name at slot 2 and then increments slot 2. With three
    /// events and slot 2 at 0, calls return events 0, 1 and 2, then null with slot 2 left at 3.
    /// </summary>
    public static unsafe sbyte* GetNextEvent(FlowDataAccess* access)
    {
        int eventIndex;
        FlowData flowData;
        FlowState flowState;
        FlowEvent flowEvent;
        int index;

        index = *(int*)access;
        if (!(*(int*)access >= 0 && *((int*)access + 1) >= 0 && *((int*)access + 2) >= 0))
            return null;

        flowData = (FlowData)FlowDataList.list[index];
        flowState = (FlowState)flowData.m_List[*((int*)access + 1)];
        eventIndex = *((int*)access + 2);
        // Stops at the end of the list instead of indexing past it. Slot 2 is not advanced here,
        // so repeated calls keep returning null.
        if (eventIndex >= flowState.m_List.Count)
            return null;
        
        flowEvent = (FlowEvent)flowState.m_List[eventIndex];
        *((int*)access + 2) = *((int*)access + 2) + 1;
        return (sbyte*)Marshal.StringToHGlobalAnsi(flowEvent.m_Name);
    }

    /// <summary>
    /// Returns -1 when no flow or state is selected, which tells that case apart from a state with
    /// zero events.
    /// </summary>
    public static unsafe int GetEventCount(FlowDataAccess* access)
    {
        int index;
        int stateIndex;

        index = *(int*)access;
        if ((*(int*)access >= 0) && ((stateIndex = *((int*)access + 1)) >= 0))
            return ((FlowState)((FlowData)FlowDataList.list[index]).m_List[stateIndex]).m_List.Count;
        else
            return -1;
    }

    public static unsafe int DllMain(void* hModule, uint ul_reason_for_call, void* lpReserved)
    {
        return 1;
    }

    /// <summary>
    /// The node's first int is its registry handle. The entry is removed and the handle set to -1
    /// before any release. If bit 0 of flags is set, the node memory is freed with native delete.
    /// The pointer is returned in either case.
    /// </summary>
    public static unsafe void* DeleteXmlNode(GvrXmlNode* node, uint flags)
    {
        GvrXmlNodeList.RemoveNode(*(int*)node);
        *(int*)node = -1;
        if ((flags & 1) != 0)
            delete(node);
        return node;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public static unsafe bool GetDocFlag(GvrXmlDoc* doc)
    {
        // Reads the byte at offset 1040 of the 2065-byte GvrXmlDoc, and any nonzero value counts
        // as true.
        return *((byte*)doc + 1040) != 0;
    }

    /// <summary>
    /// Returns a pointer into the document struct itself, not a copy, so it is only valid while doc
    /// is.
    /// </summary>
    public static unsafe sbyte* GetDocText(GvrXmlDoc* doc)
    {
        return (sbyte*)((byte*)doc + 1041);
    }

    /// <summary>
    /// Does the same unregistering as DeleteXmlNode but never frees the node memory.
    /// </summary>
    public static unsafe void ReleaseXmlNode(GvrXmlNode* node)
    {
        GvrXmlNodeList.RemoveNode(*(int*)node);
        *(int*)node = -1;
    }

    /// <summary>
    /// Frees each non-null entry among the first size entries and nulls it. Freed slots are
    /// skipped, so a repeat call frees nothing twice.
    /// </summary>
    public static unsafe void GvrShellDeletePlugInList(sbyte** list, int size)
    {
        for (int i = 0; i < size; i++)
        {
            sbyte* entry = list[i];
            if (entry != null)
            {
                free(entry);
                list[i] = null;
            }
        }
    }
}

public class Action
{
    public string m_Type;
    public string m_Label;
    public string m_Condition;

    public Action()
    {
    }
}

public class FlowEvent
{
    public string m_Name;
    public ArrayList m_List;

    public FlowEvent(string name)
    {
        m_Name = name;
        m_List = new ArrayList();
    }

    /// <summary>
    /// The action is added to the list before its fields are set. Since it is a reference type, the
    /// stored entry still ends up with all three values.
    /// </summary>
    public void AddAction(string type, string label, string condition)
    {
        Action a = new Action();
        m_List.Add(a);
        a.m_Type = type;
        a.m_Label = label;
        a.m_Condition = condition;
    }

    public void __dtor()
    {
        GC.SuppressFinalize(this);
    }
}

public class FlowState
{
    public string m_Name;
    public string m_File;
    public string m_Slide;
    public ArrayList m_List;

    /// <summary>
    /// States start with an empty event list, and AddEvent appends to it in order. That order fixes
    /// the indices used by SelectEvent and GetNextEvent.
    /// </summary>
    public FlowState(string name, string file, string slide)
    {
        m_Name = name;
        m_File = file;
        m_Slide = slide;
        m_List = new ArrayList();
    }

    public FlowEvent AddEvent(string name)
    {
        FlowEvent fevent = new FlowEvent(name);
        m_List.Add(fevent);
        return fevent;
    }

    public void __dtor()
    {
        GC.SuppressFinalize(this);
    }
}

public class FlowData
{
    public string m_Name;
    public string m_DefaultState;
    public ArrayList m_List;

    public FlowData(string name)
    {
        // Stores a separate copy of the name string.
        m_Name = String.Copy(name);
        m_List = new ArrayList();
    }

    public FlowState AddState(string name, string file, string slide)
    {
        FlowState fstate = new FlowState(name, file, slide);
        m_List.Add(fstate);
        return fstate;
    }

    public void __dtor()
    {
        GC.SuppressFinalize(this);
    }
}

public class FlowDataList
{
    /// <summary>
    /// Positions in this list are the flow indices stored in cursor slot 0. Removing or reordering
    /// entries would make existing cursors point at other flows.
    /// </summary>
    public static ArrayList list = new ArrayList();
}

class XmlNodeEntry
{
    public int handle;
    public XmlNode node;
}

class GvrXmlNodeList
{
    public static ArrayList list = new ArrayList();

    /// <summary>
    /// Does a linear search and returns the first entry with a matching handle. It returns null for
    /// an empty list or when nothing matches.
    /// </summary>
    public static XmlNodeEntry FindNode(int handle)
    {
        IEnumerator enumerator = list.GetEnumerator();
        if (enumerator.MoveNext())
        {
            XmlNodeEntry xmlEntry;
            while (true)
            {
                xmlEntry = (XmlNodeEntry)enumerator.Current;
                if (xmlEntry.handle == handle)
                    break;

                if (!enumerator.MoveNext())
                    return null;
            }
            return xmlEntry;
        }
        return null;
    }

    /// <summary>
    /// Does nothing when the handle is not registered, so removing an entry twice or with handle -1
    /// has no effect.
    /// </summary>
    public static void RemoveNode(int handle)
    {
        XmlNodeEntry node = FindNode(handle);
        if (node != null)
        {
            list.Remove(node);
        }
    }
}

class XmlDocEntry : XmlNodeEntry
{
    /// <summary>
    /// This field hides the inherited handle, and FindDoc compares only this one, so the base
    /// handle field is separate and not used for document lookup.
    /// </summary>
    public new int handle;
    public XmlDocument doc;
}

class XmlDocList
{
    public static ArrayList list = new ArrayList();

    /// <summary>
    /// Searches the same way as GvrXmlNodeList.FindNode, but over document entries.
    /// </summary>
    public static XmlDocEntry FindDoc(int handle)
    {
        IEnumerator enumerator = list.GetEnumerator();
        if (enumerator.MoveNext())
        {
            XmlDocEntry xmlDoc;
            while (true)
            {
                xmlDoc = (XmlDocEntry)enumerator.Current;
                if (xmlDoc.handle == handle)
                    break;

                if (!enumerator.MoveNext())
                    return null;
            }
            return xmlDoc;
        }
        return null;
    }

    public static void RemoveDoc(int handle)
    {
        XmlDocEntry xmlDoc = FindDoc(handle);
        if (xmlDoc != null)
        {
            list.Remove(xmlDoc);
        }
    }
}


public enum EVENT_CATEGORY
{
    Hardware = 4,
    Smartcard = 3,
    Propagation = 2,
    PlusDE = 1,
    Game = 0
}

public enum EVENT_TYPE
{
    Warning = 1,
    Info = 0,
    Error = 2
}

/// <summary>
/// The 16 bytes hold four int slots: flow, state, event and one more index. Module reads and writes
/// them by pointer offset.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public struct FlowDataAccess
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass]
public struct GvrXmlNode
{
}

/// <summary>
/// Module reads this struct at byte offsets 1040 and 1041.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 2065)]
[NativeCppClass]
public struct GvrXmlDoc
{
}
