/*
 * Holds native OBEX session and progress pointers and drives them through Module1 calls.
 * MarshalStringToCStr copies a managed string into a null-terminated native character array, which
 * the caller must release with DeleteMarshaledCStr. Dispose(true) disconnects any open session
 * before deleting the progress object. SetPathBackward only reports whether the session is ready.
 */
using System;
using System.Runtime.InteropServices;

namespace BTObex
{

public class Progress
{
  public ValueType              current;
  public ValueType              total;
}


public class BTObexFileIO : IDisposable
{
// Mapped C++ pointers 
unsafe protected BTOBEX.Session*                      btSession;
unsafe protected BTOBEX.Progress*                     opProgress;


unsafe protected char* MarshalStringToCStr(string str)
{
  unsafe
  {
    char* cStr;
    int i;

    // For "abc" this is (3+1)*2 = 8 bytes, leaving room for the terminator.
    uint size = (uint)((str.Length+1) * sizeof(char));
    cStr = (char*)Module1.NewArray(size);

    for(i = 0; i < str.Length; i++)
      cStr[i] = str[i];

    // Null terminate the string
    cStr[str.Length] = '\0';
    return cStr;
  }
}


unsafe protected void DeleteMarshaledCStr(char* str)
{
    // We allocated the array using new[]
    // Thus we must free the memory as such
    Module1.DeleteArray(str);     
    str = null;
}


protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
{
  if(disposing)
  {
    DestructUnManagedResources();
  }
}


private void DestructUnManagedResources()
{
  unsafe
  {
      // Disconnect runs first so the session is closed before the progress object is deleted.
      if(btSession != null)
        Disconnect();
      Module1.delete(opProgress);
      opProgress = null;
  }
}


public void Dispose()
{
  Dispose(true);
  GC.SuppressFinalize(this);
}


public void Disconnect()
{
  unsafe
  {
      Module1.CloseObexSession(btSession);
      if(btSession != null)
        Module1.DeleteObexSession(btSession, 1u);
      // Clearing the pointer makes a repeated Dispose skip Disconnect.
      btSession = null;
  }
}

[return: MarshalAs(UnmanagedType.U1)]
public bool SetPathBackward()
{
  unsafe
  {
    return Module1.IsObexSessionReady(btSession);
  }
}

}
}
