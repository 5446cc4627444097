/*
 * Device categories valued as distinct powers of two from 1 to 2048; without [Flags], ToString of
 * USB|Printer (5) prints "5".
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum MediaType
{
    Undefined = 0,
    USB = 1,
    CDDVD = 2, //Cd Rom
    Printer = 4,
    Modem = 8,
    Card = 16,
    Bluetooth = 32,
    Wifi = 64,
    SmartCardReaders = 128,
    DiskDrives = 256,
    StorageVolumes = 512,
    FloppyDiskControllers = 1024,
    PortableDevices = 2048
}
