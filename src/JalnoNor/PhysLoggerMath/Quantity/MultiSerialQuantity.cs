/*
 * Forwards a MultiSerialQuantity's value and named properties to its Link, a
 * VirtualMultiserialClientQuantity. The client keeps the value in a field of its own and passes
 * each property request to whatever handler its owner assigned to OnGetProperty or OnSetProperty.
 * Control runs from the caller to the proxy, then to the client, then to the handler. The
 * constructor does not set Link, so it must be assigned before any forwarding call.
 */
using System;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class MultiSerialQuantity : LoggerVMQuantity
    {
        public VirtualMultiserialClientQuantity Link;

        public int RemoteIndex = -1;
        public PhysInstrumentDevice Parent = null;

        public MultiSerialQuantity(int remoteIndex, PhysInstrumentDevice parent, ClassIDs.Defined classID) : base((ClassIDs)classID, 1)
        {
            IsMultiSerial = true;
            RemoteIndex = remoteIndex;
            Parent = parent;
        }

        /// <summary>
        /// The timeout is not passed on. The client's handler answers straight away, or an empty
        /// string comes back.
        /// </summary>
        internal string getPropertyValue(string name, ushort timeout)
        {
            return Link.getPropertyValue(name);
        }

        internal bool setPropertyValue(string name, string value, ushort timeout)
        {
            return Link.setPropertyValue(name, value);
        }

        /// <summary>
        /// Link.getValue returns the client's private field that setValue last wrote, not the
        /// inherited Value the client was built with.
        /// </summary>
        public override float makeValue()
        {
            return Link.getValue();
        }

        public override void setValue(float value)
        {
            Link.setValue(value);
        }
    }


    public class VirtualMultiserialClientQuantity : ConstantQuantity
    {
        public VirtualMultiserialClientQuantity(ClassIDs classID, float value = 0) : base(value)
        {
            ClassID = classID;
        }

        /// <summary>
        /// These are plain delegate fields, so assigning one replaces the previous handler. If
        /// several handlers are combined, Invoke returns only the last one's result.
        /// </summary>
        public delegate bool SetQuantityProportyHandler(object sender, QuantityPropertyEventArgs e);
        public SetQuantityProportyHandler OnSetProperty;
        public delegate string GetQuantityProportyHandler(object sender, QuantityPropertyEventArgs e);
        public GetQuantityProportyHandler OnGetProperty;

        public class QuantityPropertyEventArgs : EventArgs
        {
            public string Property { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// With no handler subscribed, or one that throws, every property answers as an unknown
        /// one: false here and an empty string from getPropertyValue.
        /// </summary>
        public override bool setPropertyValue(string property, string value)
        {
            try
            {
                return OnSetProperty?.Invoke(this, new QuantityPropertyEventArgs()
                {
                    Property = property,
                    Value = value
                }) ?? false;
            }
            catch { return false; }
        }

        public override string getPropertyValue(string property)
        {
            try
            {
                return OnGetProperty?.Invoke(this, new QuantityPropertyEventArgs()
                {
                    Property = property,
                }) ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Starts at 0 whatever value the constructor got, because that value goes to the inherited
        /// Value. getValue reads only this field.
        /// </summary>
        private float v = 0;
        public override void setValue(float value)
        {
            v = value;
        }

        public override float getValue()
        {
            return v;
        }
    }
}
