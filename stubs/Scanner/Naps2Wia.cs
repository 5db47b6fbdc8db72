// STAND-IN for NAPS2.Wia (not served): only the types and members that MelleLin calls, backed by
// the stand-in scanner of StandInScanner.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WIA;

namespace NAPS2.Wia
{
    public enum WiaVersion
    {
        Default,
        Wia10,
        Wia20
    }

    public class WiaException : Exception
    {
        public WiaException(uint errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public uint ErrorCode { get; }
    }

    public class WiaDeviceManager : IDisposable
    {
        /// <summary>
        /// This stub ignores the version argument; in NAPS2.Wia it chooses between the WIA 1.0 and
        /// WIA 2.0 interfaces.
        /// </summary>
        public WiaDeviceManager(WiaVersion version)
        {
        }

        /// <summary>
        /// Null when no device has that id.
        /// </summary>
        public WiaDevice FindDevice(string deviceId)
        {
            return StandInScanner.IsConnected && deviceId == StandInScanner.DeviceId ? new WiaDevice(new Device()) : null;
        }

        /// <summary>
        /// Dispose does nothing in this stub, whereas NAPS2.Wia releases the native device manager
        /// here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class WiaDevice : IDisposable
    {
        internal readonly Device Device;

        internal WiaDevice(Device device)
        {
            Device = device;
        }

        public string Id()
        {
            return StandInScanner.DeviceId;
        }

        public string Name()
        {
            return StandInScanner.DeviceName;
        }

        public WiaItem FindSubItem(string name)
        {
            for (int i = 1; i <= Device.Items.Count; ++i)
            {
                Item item = Device.Items[i];
                if (string.Equals(Convert.ToString(ItemProperty(item, 4098).get_Value()), name, StringComparison.OrdinalIgnoreCase))
                    return new WiaItem(item);
            }
            return null;
        }

        internal static Property ItemProperty(Item item, int propertyId)
        {
            return item.Properties.List.FirstOrDefault(p => p.PropertyID == propertyId);
        }

        public void Dispose()
        {
        }
    }

    public class WiaItem : IDisposable
    {
        internal readonly Item Item;

        internal WiaItem(Item item)
        {
            Item = item;
        }

        public string FullName()
        {
            return Convert.ToString(WiaDevice.ItemProperty(Item, 4099).get_Value());
        }

        public void SetProperty(int propertyId, int value)
        {
            Property property = WiaDevice.ItemProperty(Item, propertyId);
            if (property == null)
                throw new WiaException(0x80070490, "Property " + propertyId + " not found.");
            object newValue = value;
            property.set_Value(ref newValue);
        }

        /// <summary>
        /// Sets the allowed value nearest to value (a list entry, or a range step) and returns it.
        /// </summary>
        public void SetPropertyClosest(int propertyId, ref int value)
        {
            Property property = WiaDevice.ItemProperty(Item, propertyId);
            if (property == null)
                throw new WiaException(0x80070490, "Property " + propertyId + " not found.");
            int requested = value;
            if (property.Values != null)
                value = property.Values.OrderBy(v => Math.Abs(v - requested)).First();
            else if (property.Range != null)
            {
                int[] r = property.Range;
                value = Math.Min(r[1], Math.Max(r[0], r[0] + (int)Math.Round((double)(requested - r[0]) / r[2]) * r[2]));
            }
            SetProperty(propertyId, value);
        }

        public WiaTransfer StartTransfer()
        {
            return new WiaTransfer(Item);
        }

        public void Dispose()
        {
        }
    }

    public class PageScannedEventArgs : EventArgs
    {
        public PageScannedEventArgs(Stream stream)
        {
            Stream = stream;
        }

        public Stream Stream { get; }
    }

    public class WiaTransfer : IDisposable
    {
        private readonly Item item;

        internal WiaTransfer(Item item)
        {
            this.item = item;
        }

        public event EventHandler<PageScannedEventArgs> PageScanned;

        /// <summary>
        /// Hands over every page the item gives (one for a flatbed), each as BMP data.
        /// </summary>
        public bool Download()
        {
            bool feeder = Convert.ToString(WiaDevice.ItemProperty(item, 4098).get_Value()) == "Feeder";
            int pages = 0;
            do
            {
                ImageFile image;
                try
                {
                    image = (ImageFile)item.Transfer("{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}");
                }
                catch (System.Runtime.InteropServices.COMException exp)
                {
                    if (pages > 0)
                        break;
                    throw new WiaException(unchecked((uint)exp.ErrorCode), exp.Message);
                }
                pages++;
                PageScanned?.Invoke(this, new PageScannedEventArgs(new MemoryStream((byte[])image.FileData.BinaryData)));
            } while (feeder);
            return true;
        }

        public void Dispose()
        {
        }
    }
}
