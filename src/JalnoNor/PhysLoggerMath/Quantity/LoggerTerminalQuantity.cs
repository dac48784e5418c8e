using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using JalnoNor.Controls.Quantity;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
namespace JalnoNor.PhysLoggerMath.Quantity
{
    /// <summary>
    /// Fire control solution.
    /// Fires at logger terminal.
    /// </summary>
    public class LoggerTerminalQuantity : LoggerQuantity
    {
        #region Logger specific variables
        /// <summary>
        /// Hardware ClassID
        /// </summary>
        public ClassIDs HWClassID { get; set; }
        /// <summary>Event to be raised when a HW property changes</summary>
        public event PropertyChangeHandler OnPropertyChangedHW;
        /// <summary>Dispatches a PropertyChanged event to HW. Only classes extending LoggerTerminalQuantity can fire this</summary>
        public PropertyChangeEventQ OnPropertyChanged { get; protected set; } = null;
        /// <summary>Fires when a dependency changes.</summary>
        public event DependencyChangeHandler OnDependencyChanged;
        /// <summary>Fires when the quantity is removed from HW</summary>
        public event PhysLoggerHW.QuantityChangeEventHandler OnRemovedFromHW;
        /// <summary>To be called by HW</summary>
        public void NotifyRemovededFromHW()
        {
            OnRemovedFromHW?.Invoke(this);
        }
        /// <summary>Fires when the quantity is added to HW</summary>
        public event EventHandler OnAddedToHW;
        /// <summary>To be called by HW</summary>
        public void NotifyAddedToHW()
        {
            OnAddedToHW?.Invoke(this, new EventArgs());
        }
        /// <summary>
        /// To be called by HW
        /// </summary>
        /// <param name="property">Name of the property that changed</param>
        /// <param name="oldValue">Old value of the property</param>
        /// <param name="newValue">New value of the property</param>
        public void NotifyPropertyChangeHW(string property, string oldValue, string newValue)
        {
            // The cache is updated even when the value is unchanged; only the event is suppressed.
            PropertiesCache[property] = newValue;
            if (oldValue != newValue) //Check value since some properties cause other ones to fire
                OnPropertyChangedHW?.Invoke(property, oldValue, newValue);
        }
        /// <summary>
        /// Can only be called by HW
        /// </summary>
        public void NotifyDependencyChange(int index)
        {
            OnDependencyChanged?.Invoke(index);
        }
        /// <summary>Fires when a NEW value for this quantity is fetched from the Logger</summary>
        public event EventHandler OnValueUpdated;
        /// <summary>
        /// To be called by HW
        /// </summary>
        public void NotifyValueChanged()
        {
            OnValueUpdated?.Invoke(this, new EventArgs());
        }
        /// <summary>Registers a user of this quantity and activates it for the first one</summary>
        public virtual void ActivateFor(Object user)
        {
            // HW is asked to activate only for the first user. A user already listed is not added
            // twice, so one DeactivateFor per user is enough.
            if (Users.Count == 0) IsActive = true;
            if (!Users.Contains(user)) Users.Add(user);
        }
        /// <summary>Unregisters a user of this quantity and deactivates it when none is left</summary>
        public virtual void DeactivateFor(Object user)
        {
            // Deactivation runs whenever the list ends up empty, even when the given user was
            // never registered.
            if (Users.Contains(user)) Users.Remove(user);
            if (Users.Count == 0) IsActive = false;
        }
        /// <summary>
        /// Set to false to keep the quantity still.
        /// true by default
        /// </summary>
        public bool IsActive
        {
            // The state is queried from HW on every access; nothing is stored here.
            get { return HW.CheckQuantityFireActive(this); }
            protected set
            {
                if (value == true)
                {
                    HW.ActivateQuantityFire(this);
                }
                else
                {
                    HW.DeactivateQuantityFire(this, false);
                }
            }
        }
        /// <summary>
        /// Is this Logger Quantity Enabled? /// Set to false to make this pin's output disabled.
        /// True by default.
        /// </summary>
        public bool IsEnabled
        {
            // Enabled state lives in HW and is queried on every access.
            get { return HW.CheckQuantityOutputEnabled(this); }
            set { if (value == true) HW.EnableQuantityOutput(this); else HW.DisableQuantityOutput(this); }
        }
        /// <summary>Thickness of the line displayed in the graph</summary>
        public float LineThickness
        {
            get { return _lt; }
            set
            {
                float _old = _lt;
                _lt = value;
                NotifyPropertyChangeHW("line thickness", _old.ToString(), value.ToString());
            }
        }
        /// <summary>
        /// Color of the line displayed in the graph.
        /// </summary>
        public Color Color
        {
            get { return _color; } set
            {
                Color old = _color;
                _color = value;
                NotifyPropertyChangeHW("color", old.ToString(), _color.ToString());
            }
        }
        /// <summary>
        /// Hardware that this quantity is a part of.
        /// </summary>
        public PhysLoggerHW HW { get; private set; }
        /// <summary>
        /// A list of strings indicating the usage of this quantity. If not empty, this quantity will be shown in UI lists.
        /// If this quantity is required at a place, then it will be added to this list with a deccriptive text.
        /// </summary>
        public List<string> Usages { get; private set; } = new List<string>();
        /// <summary>
        /// CommModule that talks to the Logger
        /// </summary>
        private CommModule comModule;
        #endregion

        #region Shared Data
        /// <summary>
        /// Theme data
        /// </summary>
        public SharedResources SharedResources { get; private set; } = null;
        /// <summary>
        /// Index of the quantity in remote device.
        /// </summary>
        public int RemoteIndex { get; internal set; } = -1;
        /// <summary>
        /// The quantities that are using (at least one output) of this quantity.
        /// Should use this to minimize hardware access as the same physical quantity might be used in multiple UI form.
        /// IActive mainly.
        /// </summary>
        protected List<Object> Users = new List<Object>();
        #endregion

        #region Graphical Properties
        private Color _color;
        private float _lt = 3;
        private MultilingualText _t = null;
        private string _sym = "";
        private UnitCollection _uc = UnitCollection.Create(UnitCollection.UnitTypesEnum.Unitless);

        /// <summary>
        /// Is this quantity an output that can be set by software script.
        /// It is just a meta data and does not control HW control. Don't set it unless you are adding a new HW
        /// </summary>
        public bool IsOutput { get; set; } = false;

        #endregion

        #region Properties and their caches
        /// <summary>
        /// Used to avoid Re-Entrancy (Bad idea) or to Break stackoverflow events.
        /// </summary>
        bool inSetOrGet = false;
        /// <summary>
        /// Property caches
        /// </summary>
        public Dictionary<string, string> PropertiesCache { get; private set; } = new Dictionary<string, string>();
        bool settingHWPropValue = false;
        #endregion

        #region Dependency Caches
        /// <summary>
        /// Stores the Dynamic dependencies (Like a Variable quantity) pair for all dependencies
        /// </summary>
        public Dictionary<int, LoggerTerminalQuantity> DynamicDependencyCache = new Dictionary<int, LoggerTerminalQuantity>();
        /// <summary>
        /// Stores the constant dependencies (Like Base value Variable X) pair for all dependencies
        /// </summary>
        public Dictionary<int, float> ConstantDependencyCache = new Dictionary<int, float>();
        #endregion

        #region Constructors

        public bool CanHaveValue { get; internal set; } = true;
        private LoggerTerminalQuantity[] _managedQs = null;
        /// <summary>
        /// A DynamicDependentQuantity, uses the ClassID and the index for the Hardware to setup a Remote Quantity. 
        /// </summary>
        /// <param name="themedResources"></param>
        /// <param name="classID">ClassID for the quantity</param>
        /// <param name="HW">Class that controls the Hardware of the Physical Logger</param>
        /// <param name="remoteIndex">The index of this quantity in the physical logger's quantity dictionary</param>
        public LoggerTerminalQuantity(SharedResources themedResources, ClassIDs classID, PhysLoggerHW HW, int remoteIndex, bool isMultiSerial, Color startingColor, bool dontAutoConfig) : base(classID)
        {
            // Title starts as parsed empty text, so it is never null. AutoFillProperties runs last
            // and overrides title, symbol and unit for known class IDs.
            _t = MultilingualText.Parse(themedResources, "");
            HWClassID = classID;
            IsMultiSerial = isMultiSerial;
            SharedResources = themedResources;
            this.HW = HW;
            // HW may be null. In that case comModule and OnPropertyChanged stay null.
            if(HW != null)
            {
                comModule = HW.CommModule;
                OnPropertyChanged = new PropertyChangeEventQ(HW.OnPropertyChanged, this);
            }
            RemoteIndex = remoteIndex;
            // Setting Color goes through its setter, so "color" is already in PropertiesCache
            // after construction.
            Color = startingColor;
            if (!dontAutoConfig)
            {
                QuantityVisualGenerator gen = QuantityVisualGenerator.Create(SharedResources, this);
                // The generated visual replaces the current one unless Visual is a
                // NullQuantityVisualGenerator.
                if (!(Visual is NullQuantityVisualGenerator))
                    Visual = gen;
            }
            AutoFillProperties();
        }
        #endregion

        #region UI Methods and Props
        /// <summary>
        /// Title of the quantity
        /// </summary>
        public MultilingualText Title
        {
            get { return _t; }
            set
            {
                MultilingualText old = _t;
                _t = value;
                NotifyPropertyChangeHW("title", old, _t);
            }
        }
        /// <summary>
        /// Prefix and symbol with unit. (A/Vin/ Power ... (Watt))
        /// </summary>
        public string ShortTitleWithUnit => Symbol + (Unit.Type == UnitCollection.UnitTypesEnum.Unitless ? "" : " (" + Unit.Selected.AlphabaticSymbol + ")");
        /// <summary>
        /// Entire Title + unit of this quantity
        /// </summary>
        public string TitleWithUnit => MultilingualText.Add(_t, MultilingualText.Parse(SharedResources, Unit.Type == UnitCollection.UnitTypesEnum.Unitless ? "" :" (" + Unit.Selected.Symbol + ")"));
        /// <summary>
        /// Entire Title + unit of this quantity, which is the text that is displayed in all legends and ui
        /// </summary>
        public string TitleWithUnitForUI => MultilingualText.DecodeUniversalText(TitleWithUnit)[0];
        /// <summary>
        /// Title without the unit, but with language spacifiers
        /// </summary>
        public string TitleForUI => MultilingualText.DecodeUniversalText(Title)[0];
        /// <summary>
        /// Symbol used to refere to the Quantity in mathematical operations and UI
        /// </summary>
        public string Symbol
        {
            get { return _sym; }
            set
            {
                string old = _sym;
                _sym = value;
                NotifyPropertyChangeHW("symbol", old, _sym);
            }
        }
        /// <summary>
        /// Selected unit type.
        /// All function related operations are still in 'f'
        /// </summary>
        public UnitCollection Unit
        {
            get { return _uc; }
            set
            {
                // The setter stores a clone, so later changes to the passed collection don't reach
                // this quantity. The getter hands out the stored instance itself.
                _uc = value.Clone(); //Clone inherits value
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Get remote property directly interfacing to the Logger Logger.
        /// </summary>
        /// <param name="property">to be got</param>
        /// <returns></returns>
        public override string getPropertyValue(string property)
        { 
            // Uses a 1200 ms local timeout, which leaves the device 900 ms.
            return getPropertyValue(property, 1200);
        }
        /// <summary>
        /// Get remote property directly interfacing to the Logger Logger.
        /// </summary>
        /// <param name="property">to be got</param>
        /// <returns></returns>
        public string getPropertyValue(string property, int timeout)
        {
            // Every read also refreshes PropertiesCache with the value just obtained.
            return PropertiesCache[property] = _getPropertyValue(property, timeout);
        }
        /// <summary>
        /// Set remote property directly interfacing to the physical logger
        /// </summary>
        /// <param name="property">Property to be set</param>
        /// <param name="value">Value of the property</param>
        /// <returns></returns>
        public override bool setPropertyValue(string property, string value)
        {
            // Uses a 1200 ms local timeout, like the read.
            return setPropertyValue(property, value, 1200);
        }
        /// <summary>
        /// Set remote property directly interfacing to the physical logger
        /// </summary>
        /// <param name="property">Property to be set</param>
        /// <param name="value">Value of the property</param>
        /// <returns></returns>
        public bool setPropertyValue(string property, string value, int timeout)
        {
            bool canFire = true;
            if (property == "title" || property == "color" || property == "symbol" || property.StartsWith("{soft}"))
                canFire = false; //These properties don't need the old values to be determined because they are not entangled to the function
            bool _wasFiring = HW.CanFire;
            if(canFire)
            {
                // Writes that reach the device are serialized. A second writer polls every 30 ms
                // until the first clears the flag. Firing is paused while the device is
                // reconfigured and resumed afterwards, on both success and failure.
                while (settingHWPropValue)
                    System.Threading.Thread.Sleep(30);
                settingHWPropValue = true;
                if (_wasFiring)
                    HW.stopFire(false);
            }
            HW.NotifyUIStateChanged();
            // Up to five attempts, each with the full timeout. At the default 1200 ms, a silent
            // device can hold the caller for about 6 s.
            try
            {
            for (int i = 0; i < 5; i++)
            {
                if (_setPropertyValue(property, value, timeout))
                {
                    if(canFire)
                        settingHWPropValue = false;
                    if (_wasFiring)
                        HW.beginFire();
                    return true;
                }
            }
            }
            catch
            {
                if (canFire)
                    settingHWPropValue = false;
                if (_wasFiring)
                    HW.beginFire();
                throw;
            }
            if (_wasFiring)
                HW.beginFire();
            if (canFire)
                settingHWPropValue = false;
            return false;
        }
        private bool _setPropertyValue(string property, string value, int timeout)
        {
            inSetOrGet = true; //Since we are setting properties using this routine, the properties will be updated to the master's version
            if (property == "en")
            {
                // The old state is read before the change, so the event carries both old and new
                // as "1" or "0".
                string x = IsEnabled ? "1" : "0";
                IsEnabled = value=="1";
                NotifyPropertyChangeHW(property, x, value);
                inSetOrGet = false;
                return true;
            }
            else if (property == "active")
            {
                string x = IsActive ? "1" : "0";
                IsActive = value == "1";
                NotifyPropertyChangeHW(property, x, value);
                inSetOrGet = false;
                return true;
            }
            else if (property == "title")
            {
                if (_t == value) return true;
                MultilingualText old = Title;
                Title = MultilingualText.Parse(SharedResources, value);
                NotifyPropertyChangeHW(property, old, value);
                inSetOrGet = false;
                return true;
            }
            else if (property == "symbol")
            {
                string old = Symbol;
                Symbol = value;
                NotifyPropertyChangeHW(property, old, value);
                inSetOrGet = false;
                return true;
            }
            else if (property.StartsWith("{soft}"))
            {
                // Soft properties live only in PropertiesCache. One never set before reports an
                // empty old value.
                string oldVal = "";
                if (PropertiesCache.ContainsKey(property))
                    oldVal = PropertiesCache[property];
                //Software properties;
                PropertiesCache[property] = value;
                NotifyPropertyChangeHW(property, oldVal, value);
                inSetOrGet = false;
                return true;
            }
            // Values longer than 32 characters are refused before any request is sent. The caller
            // retries, so all five attempts fail the same way.
            if (value.Length > 32)
                return false;
            // A "{forced}" prefix skips the local branches above (en, active, title, symbol,
            // {soft}) and sends the property to the device. The prefix is stripped, so the device
            // receives the bare name.
            property = property.Replace("{forced}","");
            byte[] req = new byte[property.Length + 4 + value.Length + 2];
            //The device gets 300 ms less than the local timeout
            int timeout2 = timeout - 300;
            // Set request layout: byte 0 is the remote index, byte 1 the property length, byte 2
            // the value length, and bytes 3–4 the device timeout. The property text follows from
            // offset 5, then the value text.
            req[0] = (byte)RemoteIndex;
            req[1] = (byte)property.Length;
            req[2] = (byte)value.Length;
            // The timeout is sent as two bytes, low byte first. The default 1200 ms gives 900 =
            // 0x0384, sent as 0x84 then 0x03. Only 16 bits fit, so the local timeout must stay
            // between 300 and 65835 ms.
            req[3] = (byte)(timeout2 & 0xff);
            req[4] = (byte)((timeout2 >> 8) & 0xff);
            req[property.Length + 5] = (byte)value.Length;
            Buffer.BlockCopy(new UTF8Encoding().GetBytes(property), 0, req, 5, property.Length);
            Buffer.BlockCopy(new UTF8Encoding().GetBytes(value), 0, req, 5 + property.Length, value.Length);
            string s = comModule.getStringResponse(LoggerCommands.PROP_SET, req, timeout);
            if (!PropertiesCache.ContainsKey(property))
                PropertiesCache[property] = "";
            string oldValue = PropertiesCache[property];
            PropertiesCache[property] = value;
            NotifyPropertyChangeHW(property, oldValue, value);
            inSetOrGet = false;
            return s == "yes";
        }
        string _getPropertyValue(string property, int timeout)
        {
            inSetOrGet = true;
            // en, active, title, symbol, unit, {soft} and color are answered locally, with no
            // device round trip.
            if (property == "en")
            {
                string x = IsEnabled ? "1" : "0";
                inSetOrGet = false;
                return x;
            }
            else if (property == "active")
            {
                string x = IsActive ? "1" : "0";
                inSetOrGet = false;
                return x;
            }
            else if (property == "title")
            {
                inSetOrGet = false;
                return Title;
            }
            else if (property == "symbol")
            {
                inSetOrGet = false;
                return Symbol;
            }
            else if (property == "unit") //meta variable
            {
                inSetOrGet = false;
                return Unit.ToString();
            }
            else if (property.StartsWith("{soft}"))
            {
                inSetOrGet = false;
                //Software properties;
                if (PropertiesCache.ContainsKey(property))
                    return PropertiesCache[property];
                else
                    return "";
            }
            else if (property == "color") //meta variable
                return Color.ToString();
            byte[] req = new byte[property.Length + 4];
            //The device gets 300 ms less than the local timeout
            int timeout2 = timeout - 300;
            // Get request layout: byte 0 is the remote index, byte 1 the property length, and
            // bytes 2–3 the device timeout, low byte first. The property text follows from offset
            // 4.
            req[0] = (byte)RemoteIndex;
            req[1] = (byte)property.Length;
            req[2] = (byte)(timeout2 & 0xff);
            req[3] = (byte)((timeout2 >> 8) & 0xff);
            Buffer.BlockCopy(new UTF8Encoding().GetBytes(property), 0, req, 4, property.Length);
            string answer = comModule.getStringResponse(LoggerCommands.PROP_GET, req, timeout);
            // A missing reply throws, and so does a reply whose "resp" argument is not "yes". The
            // value itself comes from the "answer" argument.
            if (answer == null) PhysLoggerException.Throw("Logger didn't send a prop value: " + property, true);
            if (CommModule.GetArg(answer, "resp") != "yes") PhysLoggerException.Throw("Logger didn't have a prop value: " + property, true);
            string ans = CommModule.GetArg(answer, "answer");
            inSetOrGet = false;
            return ans;
        }
        #endregion

        #region Functionality
        /// <summary>
        /// Get the latest value as cached by the physical logger (which is updated thousands of times per second).
        /// </summary>
        /// <returns></returns>
        public override float makeValue()
        {
            return cache;
        }
        public override string ToString()
        {
            return "LTQ: " + Title;
        }
        #endregion

        #region Control
        /// <summary>
        /// Use this function to remove the generic purpose quantity as a dependency
        /// </summary>
        public void RemoveGenPurposeDependency()
        {
        }
        /// <summary>
        /// Set a Dynamic Dependency for firing.
        /// </summary>
        /// <param name="depIndex">DependencyIndex</param>
        /// <param name="dQuantity">Quantity to depend on</param>
        public override void setDependency(int depIndex, LoggerQuantity dQuantity)
        {
            // Both quantities are identified by their position in HW's quantity list, not by
            // RemoteIndex. The third byte is the dependency slot.
            string resp = comModule.getStringResponse(LoggerCommands.DEP_DYNAMIC_SET, new byte[]{
                (byte)HW.quantities.Qs.ToList().IndexOf(this),
                (byte)HW.quantities.Qs.ToList().IndexOf((LoggerTerminalQuantity)dQuantity), (byte)depIndex }, 1000);
            if (resp == null)
            {
                PhysLoggerException.Throw("PhysLogger didn't set dependency", true);
            }
            // The constant at this slot is dropped so that GetDependencyType reports Dynamic.
            if (ConstantDependencyCache.ContainsKey(depIndex))
                ConstantDependencyCache.Remove(depIndex);
            if (dQuantity != null)
                DynamicDependencyCache[depIndex] = (LoggerTerminalQuantity)dQuantity;
            else
                DynamicDependencyCache.Remove(depIndex);
            HW.NotifyUIStateChanged();
            NotifyDependencyChange(depIndex);
        }
        /// <summary>
        /// Makes and Averages N Values all at once. This is more efficient.
        /// </summary>
        /// <param name="N"></param>
        /// <returns></returns>
        internal float makeValueNTimes(ushort N, ushort delay)
        {
            return HW.makeValueNTimes(this, N, delay);
        }
        /// <summary>
        /// Set the value of this quantity once. Use this function only if this quantity is an output. This won't update baseValue in HW. just one-time.
        /// Only works if the Quantity is an output, meaning that it takes in one dependency (which is empty usually) and outputs some value like DAC / PWM. (not inputs like IConstant or ADC)
        /// </summary>
        /// <param name="value">FValue to be set</param>
        public override void setValue(float value)
        {
            HW.SetOutputValueOnce(this, value);
        }
        /// <summary>
        /// Set the value of this quantity once. Use this function only if this quantity is an output. This won't update baseValue in HW. just one-time.
        /// Only works if the Quantity is an output, meaning that it takes in one dependency (which is empty usually) and outputs some value like DAC / PWM. (not inputs like IConstant or ADC),
        /// Dependency value is given in the Selected Unit
        /// </summary>
        /// <param name="value">FValue to be set</param>
        public void setValueInSelectedUnits(float value)
        {
            // ITF turns a value in the selected unit back into the base unit before it is sent.
            this.setValue(this.Unit.Selected.ITF(value));
        }
        /// <summary>
        /// Set a Constant Dependency for firing.
        /// </summary>
        /// <param name="depIndex">DependencyIndex</param>
        /// <param name="depValue">Value</param>
        public override void setDependency(int depIndex, float depValue)
        {
            // The float is sent as four bytes in machine byte order. On a little-endian machine,
            // 1.0f goes as 00 00 80 3F.
            byte[] depValueArr = BitConverter.GetBytes(depValue);
            byte qIndex = (byte)HW.quantities.Qs.ToList().IndexOf(this);
            string resp = comModule.getStringResponse(LoggerCommands.DEP_CONSTANT_SET, new byte[] { qIndex, (byte)depIndex,
                depValueArr[0], depValueArr[1], depValueArr[2], depValueArr[3] }, 1000);
            if (resp == null)
            {
                // Listeners are told before the throw, so they can re-read the unchanged cached
                // dependency.
                NotifyDependencyChange(depIndex);
                PhysLoggerException.Throw("PhysLogger didn't set dependency", true);
            }
            if (ConstantDependencyCache.ContainsKey(depIndex))
                ConstantDependencyCache.Remove(depIndex);
            if (DynamicDependencyCache.ContainsKey(depIndex))
                DynamicDependencyCache.Remove(depIndex);
            // A slot holds at most one kind: both caches are cleared before the constant is
            // stored.
            ConstantDependencyCache[depIndex] = depValue;
            HW.NotifyUIStateChanged();
            NotifyDependencyChange(depIndex);
        }
        /// <summary>
        /// Kind of dependency at an index
        /// </summary>
        public enum DependencyType { Constant, Dynamic, Null }
        /// <summary>
        /// Get dependency type at a particular index
        /// </summary>
        /// <param name="depIndex"></param>
        /// <returns></returns>
        public DependencyType GetDependencyType(int depIndex)
        {
            // A slot found in both caches reports Dynamic, since that cache is checked first.
            if (DynamicDependencyCache.ContainsKey(depIndex))
                return DependencyType.Dynamic;
            else if (ConstantDependencyCache.ContainsKey(depIndex))
                return DependencyType.Constant;
            else
                return DependencyType.Null;
        }
        /// <summary>
        /// Get the constant dependency at an index, 0 if there is none.
        /// </summary>
        /// <param name="depIndex">Dependency to be returned, this is an index from 0-n, n is the number of dependency.</param>
        /// <returns></returns>
        public override float getConstantDependency(int depIndex)
        {
            // A missing constant reads as 0, the same as a constant of zero. Use GetDependencyType
            // to tell the two apart.
            if (!ConstantDependencyCache.ContainsKey(depIndex))
                return 0;
            if (ConstantDependencyCache.ContainsKey(depIndex))
                return ConstantDependencyCache[depIndex];
            else
            {
                throw new Exception();
            }
        }
        public void getDefaultConstantDependency(int depIndex)
        {

        }
        /// <summary>
        /// Get the dynamic dependency quantity at an index, null if there is none.
        /// </summary>
        /// <param name="depIndex">Dependency to be returned, this is an index from 0-n, n is the number of dependency.</param>
        /// <returns></returns>
        public LoggerTerminalQuantity getDynamicDependency(int depIndex)
        {
            if (!DynamicDependencyCache.ContainsKey(depIndex))
                return null;
            return DynamicDependencyCache[depIndex];
        }
        private void AutoFillProperties()
        {
            switch (ClassID.ID)
            {
                case ClassIDs.Defined.ClockTime:
                    Title = MultilingualText.Parse(SharedResources, "Time");
                    Symbol = "t";
                    Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.Time);
                    break;
                case ClassIDs.Defined.ADCInput:
                    Title = SharedResources.GetDXText("voltage input title");
                    Symbol = MultilingualText.Parse(SharedResources, "Vin");
                    Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.Potential);
                    break;
                case ClassIDs.Defined.DACOutput:
                    Title = MultilingualText.Parse(SharedResources, "Voltage Output");
                    Symbol = MultilingualText.Parse(SharedResources, "Vo");
                    Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.Potential);
                    IsOutput = true;
                    break;
                case ClassIDs.Defined.BinaryAdder:
                    Title = MultilingualText.Parse(SharedResources, "Binary Adder");
                    Symbol = MultilingualText.Parse(SharedResources, "A + B");
                    break;
                case ClassIDs.Defined.BinaryComparator:
                    Title = MultilingualText.Parse(SharedResources, "Binary Comparator");
                    Symbol = MultilingualText.Parse(SharedResources, "A > B");
                    break;
                case ClassIDs.Defined.BinaryDivider:
                    Title = MultilingualText.Parse(SharedResources, "Binary Divider");
                    Symbol = ("A / B");
                    break;
                case ClassIDs.Defined.BinaryMultiplier:
                    Title = MultilingualText.Parse(SharedResources, "Binary Multiplier");
                    Symbol = "A x B";
                    break;
                case ClassIDs.Defined.Exponent:
                    Title = MultilingualText.Parse(SharedResources, "Exponent");
                    Symbol = "A ^ B";
                    break;
                case ClassIDs.Defined.SUB:
                    Title = MultilingualText.Parse(SharedResources, "Subtract");
                    Symbol = "A - B";
                    break;
                case ClassIDs.Defined.BAND:
                    Title = MultilingualText.Parse(SharedResources, "AND");
                    Symbol = "A AND B";
                    break;
                case ClassIDs.Defined.BOR:
                    Title = MultilingualText.Parse(SharedResources, "OR");
                    Symbol = "A OR B";
                    break;
                case ClassIDs.Defined.BXOR:
                    Title = MultilingualText.Parse(SharedResources, "XOR");
                    Symbol = "A XOR B";
                    break;
                case ClassIDs.Defined.BNOT:
                    Title = MultilingualText.Parse(SharedResources, "NOT");
                    Symbol = "NOT A";
                    break;
                case ClassIDs.Defined.EQUALS:
                    Title = MultilingualText.Parse(SharedResources, "Equals");
                    Symbol = "A = B";
                    break;
                case ClassIDs.Defined.CLOG:
                    Title = MultilingualText.Parse(SharedResources, "log");
                    Symbol = "log A";
                    break;
                case ClassIDs.Defined.BOOLSWITCH:
                    Title = MultilingualText.Parse(SharedResources, "Switch");
                    Symbol = "sw";
                    break;
                case ClassIDs.Defined.ALTERNATOR:
                    Title = MultilingualText.Parse(SharedResources, "Alternator");
                    Symbol = "alt";
                    break;
                case ClassIDs.Defined.SAMPLE_AND_HOLD:
                    Title = MultilingualText.Parse(SharedResources, "Sample and Hold");
                    Symbol = "s&h";
                    break;
                case ClassIDs.Defined.PID:
                    Title = MultilingualText.Parse(SharedResources, "PID Controller");
                    Symbol = "pid";
                    break;
                case ClassIDs.Defined.SawToothGenerator:
                    Title = MultilingualText.Parse(SharedResources, "Sawtooth generator");
                    Symbol = "saw";
                    break;
                case ClassIDs.Defined.TriangularWaveGenerator:
                    Title = MultilingualText.Parse(SharedResources, "Triangular wave generator");
                    Symbol = "twg";
                    break;
                case ClassIDs.Defined.SquarePulseGenerator:
                    Title = MultilingualText.Parse(SharedResources, "Square pulse generator");
                    Symbol = "sqp";
                    break;
                case ClassIDs.Defined.SineGenerator:
                    Title = MultilingualText.Parse(SharedResources, "A_o + A sin(2 𝜋Ft + φ)");
                    Symbol = "sin";
                    break;
                case ClassIDs.Defined.ColorLCD:
                    Title = MultilingualText.Parse(SharedResources, "Telmelix UI Widget");
                    Symbol = "UI";
                    IsOutput = true;
                    break;
                case ClassIDs.Defined.ColorLCDOutput:
                    Title = MultilingualText.Parse(SharedResources, "Color LCD Output");
                    Symbol = "UIO";
                    IsOutput = true;
                    break;
                case ClassIDs.Defined._4PointDifferentiation:
                    Title = MultilingualText.Parse(SharedResources, "Differentiate");
                    Symbol = "dx/dt";
                    break;
                case ClassIDs.Defined.Integrate:
                    Title = MultilingualText.Parse(SharedResources, "Integrate");
                    Symbol = "int";
                    break;
                case ClassIDs.Defined.Range:
                    Title = MultilingualText.Parse(SharedResources, "Range");
                    Symbol = @"[A, B]";
                    break;
                case ClassIDs.Defined.Absolute:
                    Title = MultilingualText.Parse(SharedResources, "Absolute");
                    Symbol = "abs";
                    break;
                case ClassIDs.Defined.PhysWattChannelVoltage:
                    Title = MultilingualText.Parse(SharedResources, "PhysWatt Voltage");
                    Symbol = "V";
                    Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.Potential);
                    IsOutput = true;
                    break;
                case ClassIDs.Defined.PhysWattChannelCurrent:
                    Title = MultilingualText.Parse(SharedResources, "PhysWatt Current");
                    Symbol = "I";
                    Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.Current);
                    IsOutput = true;
                    break;
                case ClassIDs.Defined.PhysWattChannelPower:
                    Title = MultilingualText.Parse(SharedResources, "PhysWatt Power");
                    Symbol = "P";
                    Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.Power);
                    IsOutput = true;
                    break;
                case ClassIDs.Defined.PhysWattChannelRelay:
                    Title = MultilingualText.Parse(SharedResources, "PhysWatt Relay");
                    Symbol = "V";
                    Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.Potential);
                    IsOutput = true;
                    break;
                case ClassIDs.Defined.PhysWattManager:
                    Title = MultilingualText.Parse(SharedResources, "PhysWatt");
                    Symbol = "pv";
                    break;
                case ClassIDs.Defined.LinearInterpolator:
                    Title = MultilingualText.Parse(SharedResources, "Linear Interpolator");
                    Symbol = "lip";
                    break;
                case ClassIDs.Defined.LowPassFilter:
                    Title = MultilingualText.Parse(SharedResources, "Low Pass Filter");
                    Symbol = "lpf";
                    break;
            }
        }
        #endregion

        #region Helper
        /// <summary>
        /// This method finds all the quantities down the dependency chain of this one that are dependent on qToFind
        /// </summary>
        /// <param name="qToFind"></param>
        /// <returns></returns>
        public List<LoggerTerminalQuantity> FindDependentsDownTheChain(LoggerTerminalQuantity qToFind)
        {
            List<LoggerTerminalQuantity> _ltq = new List<LoggerTerminalQuantity>();
            // This quantity is listed if it links to qToFind directly. Then every dynamic source
            // is searched recursively, so the links must not form a cycle. Distinct removes
            // quantities reached along more than one path.
            if (DynamicDependencyCache.ContainsValue(qToFind))
                _ltq.Add(this);
            foreach (LoggerTerminalQuantity q in DynamicDependencyCache.Values)
            {
                List<LoggerTerminalQuantity> res = q.FindDependentsDownTheChain(qToFind);
                if (res.Count > 0)
                    _ltq.AddRange(res);
            }
            return _ltq.Distinct().ToList();
        }
        #endregion


        /// <summary>
        /// Recomputed by a linear search of HW's list on every access.
        /// </summary>
        public int QIndex => HW.quantities.Qs.ToList().IndexOf(this);

        #region 3d Quantity Manipulators
        public PhysInstrumentDevice ParentDevice { get; internal set; }
        /// <summary>
        /// This function doesn't does unit conversion
        /// </summary>
        /// <returns></returns>
        public float getValueWithoutUnitConversion()
        {
            return base.getValue();
        }
        /// <summary>
        /// this function does unit conversion
        /// </summary>
        /// <returns></returns>
        public override float getValue()
        {
            // With no unit selected, the first unit is chosen and kept.
            if (Unit.Selected == null)
                Unit.Selected = Unit.Units[0];
            // TF converts the base value into the selected unit. setValueInSelectedUnits applies
            // ITF for the reverse direction.
            return Unit.Selected.TF(base.getValue());
        }


        [DebuggerStepThrough]
        public LoggerTerminalQuantity[] GetManagedQuantities()
        {
            // Quantities owned by a device take their list from ParentDevice and never query the
            // logger.
            if (ParentDevice != null)
                return ParentDevice.Quantities.ToArray();
            else
            {
                // "q count" is fetched once and cached for later calls. int.Parse throws if the
                // reply is not an integer.
                if (_managedQs == null)
                {
                    string _count = getPropertyValue("q count");
                    int count = int.Parse(_count);
                    _managedQs = HW.GetGroupedQuantities(QIndex, count);
                }
                return _managedQs;
            }
        }
        #endregion

        #region Logging
        public void CheckForUsageConflicts(Action<bool> callback, string message = "This quantity is being used some where else. It might conflict with the previous settings", string dontUseItString = "Select another quantity")
        {
            // With no usages the callback gets true at once. Otherwise the dialog lists each usage
            // on one line and passes false or true depending on the button.
            if (Usages.Count == 0)
                callback(true);
            else
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error, false)
                .SetTitle("Can't continue", false)
                .SetMessage(message + ":\n" + string.Join("\n", Usages.Select(u => " > " + u.Replace("\n", " "))), false)
                .AddButton(dontUseItString, DXMessageBox.ButtonStyle.Cancel, () => { callback(false); }, true)
                .AddButton("Use at " + (Usages.Count == 1 ? "both" : "all") + " places", DXMessageBox.ButtonStyle.Extra, () => { callback(true); }, true)
                .ShowDialog(true);
        }

        #endregion

        internal bool CheckDeviceIntegrity()
        {
            // Quantities without a parent device count as intact, and a HealthIndex of 0 fails.
            // Otherwise every dynamic source is checked recursively.
            if (ParentDevice == null) return true;
            else if (ParentDevice.HealthIndex == 0) return false;
            else
            {
                foreach (LoggerTerminalQuantity q in DynamicDependencyCache.Values.ToList())
                {
                    if (!q.CheckDeviceIntegrity()) return false;
                }
                return true;
            }
        }

        DateTime highLightStart = DateTime.Now;
        internal void Highlight()
        {
            int t = 1500;
            // Requests are throttled to one per 1700 ms. highLightStart starts at construction, so
            // calls within the first 1.7 s are ignored.
            if ((DateTime.Now - highLightStart).TotalMilliseconds > (t + 200))
            {
                highLightStart = DateTime.Now;
                // Color is sent as six lowercase hex digits: R=255, G=8, B=0 gives "ff0800".
                setPropertyValue("highlight", Color.R.ToString("x").PadLeft(2, '0') + Color.G.ToString("x").PadLeft(2, '0') + Color.B.ToString("x").PadLeft(2, '0'));
            }
        }

        public delegate void DependencyChangeHandler(int depIndex);
        public delegate void PropertyChangeHandler(string property, string oldValue, string newValue);
    }
    /// <summary>
    /// Proportional Integral Derivative Controller
    /// </summary>
    public class PIDQuantity : TimeBasedQuantity
    {
        float _pre_error;
        float _integral;
        /// <summary>
        /// _max and _min bound both the integral term and the final output.
        /// </summary>
        float _max = 10;
        float _min = -10;


        float lastT = 0;
        float lastValue = 0;

        /// <summary>
        /// The five dependencies are, by index: 0 current value, 1 setpoint, 2 Kp, 3 Ki, 4 Kd.
        /// </summary>
        public PIDQuantity(HWTimeQuantity time) : base(time, ClassIDs.Defined.PID, 5)
        {
        }
        float Current()
        {
            return SafeGetQuantityValue(Dependencies[0]);
        }
        float Setpoint()
        {
            return SafeGetQuantityValue(Dependencies[1]);
        }
        float Kp()
        {
            return SafeGetQuantityValue(Dependencies[2]);
        }
        float _Ki()
        {
            return SafeGetQuantityValue(Dependencies[3]);
        }
        float _Kd()
        {
            return SafeGetQuantityValue(Dependencies[4]);
        }

        public override float makeValue()
        {
            float deltaT = Time() - lastT;
            if (deltaT == 0) //We have already calculated the value
                return lastValue;
            // lastT starts at 0, so the first call integrates over the whole time reported so far.
            lastT = Time();
            float error = Setpoint() - Current();
            float Pout = Kp() * error;
            // The integral accumulates error × deltaT between evaluations.
            _integral += error * deltaT;
            // Anti-windup example: with Ki=2, _max=10 and _integral=7, Ki×integral=14 exceeds 10,
            // so _integral becomes 5 and Iout is 10.
            if (_Ki() != 0)
            {
                if (_Ki() * _integral > _max)
                    _integral = _max / _Ki();
                else if (_Ki() * _integral < _min)
                    _integral = _min / _Ki();
            }
            else
            {
                // A zero Ki resets the integral, so turning Ki back on starts from zero.
                _integral = 0;
            }
            float Iout = _Ki() * _integral;
            // On the first pass _pre_error is 0, so the derivative is error / deltaT.
            float derivative = (error - _pre_error) / deltaT;
            float Dout = _Kd() * derivative;
            float result = Pout + Iout + Dout;
            // The output is clamped to [_min, _max], by default -10 to 10.
            if (result > _max)
                result = _max;
            else if (result < _min)
                result = _min;
            // Stored for the next derivative and for repeat reads at the same time.
            _pre_error = error;
            lastValue = result;
            return result;
        }
        /// <summary>
        /// Only max and min are known here; any other name yields an empty string.
        /// </summary>
        public override string getPropertyValue(string property)
        {
            if (property == "max")
                return _max.ToString();
            else if (property == "min")
                return _min.ToString();
            else return "";
        }
        public override bool setPropertyValue(string property, string value)
        {
            if (property == "max")
            {
                // float.TryParse uses the current culture; text it can't read is refused and the
                // limit is kept.
                if (!float.TryParse(value, out float max)) return false;
                _max = max;
                return true;
            }
            else if (property == "min")
            {
                if (!float.TryParse(value, out float min)) return false;
                _min = min;
                return true;
            }
            else return base.setPropertyValue(property, value);
        }
    }
}
