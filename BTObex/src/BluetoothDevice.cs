/*
 * Plain public-field records for a Bluetooth device and for a profile with name, address and port.
 */
using System;
using System.Collections;

namespace BTObex
{

public class BluetoothDeviceProfile
{
  public String	        name;
  public String         address;
  public int            port;
};


public class BluetoothDevice
{
  public String                name;
  public String                localAddress;
  public String                deviceAddress;
  public System.Collections.ArrayList  supportedProfiles;


  public override String ToString()
  {
    // A device shows as its name, or null if the name was never set.
    return name;
  }
};

}
