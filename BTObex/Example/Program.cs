/*
 * Example run of a BTObexFileIO subclass: it allocates a session and flags it open, prints
 * SetPathBackward before and after Disconnect, and round-trips a string through the marshaling
 * helpers. It then disposes the object and prints a BluetoothDevice.
 */
using System;
using BTObex;

namespace BTObexExample
{

// Does the native layer's part of opening a session, then runs the library's own members.
unsafe class ExampleFileIO : BTObexFileIO
{
  public void Open()
  {
    btSession = (BTOBEX.Session*)Module1.NewArray((uint)sizeof(BTOBEX.Session));
    btSession->open = true;
  }

  public string MarshalAndReadBack(string str)
  {
    char* cStr = MarshalStringToCStr(str);
    string readBack = "";
    // Copies characters until the first NUL, so the marshaled buffer must be NUL-terminated.
    for(int i = 0; cStr[i] != '\0'; i++)
      readBack += cStr[i];
    DeleteMarshaledCStr(cStr);
    return readBack;
  }
}


class Program
{
  static void Main()
  {
    ExampleFileIO fileIO = new ExampleFileIO();
    fileIO.Open();
    Console.WriteLine("SetPathBackward() before Disconnect(): " + fileIO.SetPathBackward());
    fileIO.Disconnect();
    Console.WriteLine("SetPathBackward() after Disconnect(): " + fileIO.SetPathBackward());
    Console.WriteLine("Marshalled and read back: " + fileIO.MarshalAndReadBack("Hello, OBEX"));
    fileIO.Dispose();

    BluetoothDevice device = new BluetoothDevice();
    device.name = "Pocket PC";
    device.deviceAddress = "00:11:22:33:44:55";
    Console.WriteLine("Device: " + device);
  }
}

}
