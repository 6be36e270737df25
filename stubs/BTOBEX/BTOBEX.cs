// Stand-in for the native OBEX layer (the BTOBEX types and the native module Module1) and the
// Bluetooth device behind it, which cannot be had here. It is compiled into the BTObex library.
// A session is unmanaged memory holding whether it is open; the arrays are real unmanaged memory.
using System;
using System.Runtime.InteropServices;

namespace BTOBEX
{
    public struct Session
    {
        public bool open;
    }

    public struct Progress
    {
        public ulong current;
        public ulong total;
    }
}

public static unsafe class Module1
{
    public static void* NewArray(uint size)
    {
        return (void*)Marshal.AllocHGlobal((int)size);
    }

    public static void DeleteArray(void* array)
    {
        delete(array);
    }

    public static void delete(void* pointer)
    {
        if (pointer != null)
            Marshal.FreeHGlobal((IntPtr)pointer);
    }

    public static void CloseObexSession(BTOBEX.Session* session)
    {
        if (session != null)
            session->open = false;
    }

    public static void DeleteObexSession(BTOBEX.Session* session, uint flags)
    {
        delete(session);
    }

    public static bool IsObexSessionReady(BTOBEX.Session* session)
    {
        return session != null && session->open;
    }
}
