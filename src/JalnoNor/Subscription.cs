/*
 * Represents one registered handler for a quantity and property on a PropertyChangeEventHW. It
 * keeps its manager so that it can cancel itself and can invoke its action directly.
 */
using JalnoNor.PhysLoggerMath.Quantity;
using System;

namespace JalnoNor
{
    public class Subscription
    {
        public PropertyChangeEventHW EventManager;

        public Subscription(PropertyChangeEventHW manager) => this.EventManager = manager;

        public Action<PropertyChangeAction> Action { get; set; }
        public LoggerTerminalQuantity Quantity { get; set; }
        public string Property { get; set; }

        /// <summary>
        /// Calls the action directly, without the manager's suppression check, using empty strings
        /// when no values are given. It returns this so calls can be chained.
        /// </summary>
        internal Subscription RequestInvoke(string oldValue = "", string newValue = "")
        {
            Action.Invoke(new PropertyChangeAction(this, Quantity, Property, oldValue, newValue));
            return this;
        }

        internal void Cancel() => EventManager.Unsubscribe(this);
    }


}
