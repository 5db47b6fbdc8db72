// STAND-IN for the WIA automation library (Interop.WIA): only the types and members that
// MelleLin calls, backed by the stand-in scanner of StandInScanner.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace WIA
{
    public enum WiaDeviceType
    {
        UnspecifiedDeviceType = 0,
        ScannerDeviceType = 1
    }

    public class Property
    {
        private object value;
        private readonly Func<object> read;

        internal Property(int propertyId, object value, Func<object> read = null)
        {
            PropertyID = propertyId;
            this.value = value;
            this.read = read;
        }

        public int PropertyID { get; }
        internal bool ReadOnly { get; set; }
        internal int[] Values { get; set; }
        internal int[] Range { get; set; }

        public object get_Value()
        {
            return read != null ? read() : value;
        }

        public void set_Value(ref object newValue)
        {
            if (ReadOnly)
                throw new COMException("The property is read-only.", unchecked((int)0x80070005));
            int number = Convert.ToInt32(newValue);
            if ((Values != null && !Values.Contains(number)) || (Range != null && (number < Range[0] || number > Range[1] || (number - Range[0]) % Range[2] != 0)))
                throw new COMException("Value out of range.", unchecked((int)0x80070057));
            value = number;
        }

        public object SubTypeValues
        {
            get { return Values; }
        }

        public object SubTypeMin
        {
            get { return RangePart(0); }
        }

        public object SubTypeMax
        {
            get { return RangePart(1); }
        }

        public object SubTypeStep
        {
            get { return RangePart(2); }
        }

        private object RangePart(int index)
        {
            if (Range == null)
                throw new COMException("The property has no range.", unchecked((int)0x80004005));
            return Range[index];
        }
    }

    public class Properties : IEnumerable
    {
        internal readonly List<Property> List = new List<Property>();

        internal Property Add(int propertyId, object value, Func<object> read = null)
        {
            Property property = new Property(propertyId, value, read);
            List.Add(property);
            return property;
        }

        internal int IntValue(int propertyId)
        {
            return Convert.ToInt32(List.First(p => p.PropertyID == propertyId).get_Value());
        }

        public IEnumerator GetEnumerator()
        {
            return List.GetEnumerator();
        }
    }

    public class Vector
    {
        internal Vector(byte[] data)
        {
            BinaryData = data;
        }

        public object BinaryData { get; }
    }

    public class ImageFile
    {
        internal ImageFile(string formatId, byte[] data)
        {
            FormatID = formatId;
            FileData = new Vector(data);
        }

        public string FormatID { get; }
        public Vector FileData { get; }
    }

    public class Item
    {
        private readonly Device device;
        private readonly bool feeder;

        internal Item(Device device, string name, bool feeder)
        {
            this.device = device;
            this.feeder = feeder;
            Properties.Add(4098, name).ReadOnly = true;
            Properties.Add(4099, "0000\\Root\\" + name).ReadOnly = true;
            Properties.Add(4125, feeder ? "{FE131934-F84C-42AD-8DA4-6129CDDD7288}" : "{FB607B1F-43F3-488B-855B-FB703EC342A6}").ReadOnly = true;
            Properties.Add(4103, 3).Values = new[] { 0, 2, 3 };
            Properties.Add(6146, 0).Values = new[] { 0, 1, 2, 4 };
            Properties.Add(6147, 150).Range = new[] { 75, 1200, 25 };
            Properties.Add(6148, 150).Range = new[] { 75, 1200, 25 };
            Properties.Add(6149, 0);
            Properties.Add(6150, 0);
            if (feeder)
            {
                Properties.Add(3096, 1);
                Properties.Add(3094, 0);
            }
        }

        public Properties Properties { get; } = new Properties();

        /// <summary>
        /// The flatbed hands over its first page each time; the feeder its next page, and WIA's
        /// paper-empty error when none is left.
        /// </summary>
        public object Transfer(string formatId)
        {
            string page = feeder ? (device.Pages.Count > 0 ? device.Pages.Dequeue() : null) : device.FlatbedPage;
            if (page == null)
                throw new COMException("The document feeder is empty.", StandInScanner.PaperEmpty);
            return new ImageFile(formatId, StandInScanner.Render(page, Properties.IntValue(6147), formatId));
        }
    }

    public class Items
    {
        private readonly List<Item> list;

        internal Items(List<Item> list)
        {
            this.list = list;
        }

        public int Count
        {
            get { return list.Count; }
        }

        public Item this[int index]
        {
            get { return list[index - 1]; }
        }
    }

    public class Device
    {
        internal readonly Queue<string> Pages = StandInScanner.LoadPages();
        internal readonly string FlatbedPage;

        internal Device()
        {
            FlatbedPage = Pages.Count > 0 ? Pages.Peek() : null;
            Properties.Add(3086, 0x23).ReadOnly = true;
            Properties.Add(3087, 0, () => Pages.Count > 0 ? 1 : 0).ReadOnly = true;
            Properties.Add(3088, 2).Values = new[] { 1, 2 };
            Properties.Add(3096, 1);
            Properties.Add(3094, 0);
            Items = new Items(new List<Item> { new Item(this, "Flatbed", false), new Item(this, "Feeder", true) });
        }

        public string DeviceID
        {
            get { return StandInScanner.DeviceId; }
        }

        public Properties Properties { get; } = new Properties();
        public Items Items { get; }
    }

    public class DeviceInfo
    {
        public string DeviceID
        {
            get { return StandInScanner.DeviceId; }
        }

        public Device Connect()
        {
            return new Device();
        }
    }

    public interface DeviceManager
    {
        IEnumerable DeviceInfos { get; }
    }

    /// <summary>
    /// Lists the stand-in device while the page folder setting is given.
    /// </summary>
    public class DeviceManagerClass : DeviceManager
    {
        public IEnumerable DeviceInfos
        {
            get { return StandInScanner.IsConnected ? new[] { new DeviceInfo() } : new DeviceInfo[0]; }
        }
    }

    /// <summary>
    /// The device-selection dialog: picks the stand-in device, or nothing (as when cancelled)
    /// while no page folder is set.
    /// </summary>
    public class CommonDialogClass
    {
        /// <summary>
        /// Both arguments are ignored and no dialog is shown. With no device this stub returns
        /// null, while the WIA dialog raises a no-device error.
        /// </summary>
        public Device ShowSelectDevice(WiaDeviceType deviceType, bool alwaysSelectDevice)
        {
            return StandInScanner.IsConnected ? new Device() : null;
        }
    }
}
