/*
 * Gives a caller a view of one quantity on a shared PropertyChangeEventHW, and defines the event
 * record handed to subscribers. PropertyChangeEventQ keeps a manager and a quantity so that
 * callers subscribe by property name alone. PropertyChangeAction carries the subscription,
 * quantity, property name and old and new values into each callback.
 */
using JalnoNor.PhysLoggerMath.Quantity;
using System;

namespace JalnoNor
{
    /// <summary>
    /// Holds no subscriptions itself; every call goes to the shared manager with the stored
    /// quantity.
    /// </summary>
    public class PropertyChangeEventQ
    {
        PropertyChangeEventHW Manager { get; set; }
        LoggerTerminalQuantity Quantity { get; set; }

        public PropertyChangeEventQ(PropertyChangeEventHW Manager, LoggerTerminalQuantity Q)
        {
            this.Manager = Manager;
            this.Quantity = Q;
        }

        /// <summary>
        /// Passing the earlier subscription replaces it, so calling this again does not leave
        /// duplicate handlers.
        /// </summary>
        public Subscription Subscribe(Subscription previousSubscription, string property, Action<PropertyChangeAction> action) 
            => Manager.Subscribe(previousSubscription, Quantity, property, action);
    }

    /// <summary>
    /// Set once in the constructor; handlers receive it as read-only data.
    /// </summary>
    public class PropertyChangeAction
    {
        public Subscription Subscription { get; private set; }
        public LoggerTerminalQuantity Quantity { get; private set; }
        public string Property { get; private set; }
        public string OldValue { get; private set; }
        public string NewValue { get; private set; }

        public PropertyChangeAction(Subscription subscription, LoggerTerminalQuantity quantity, string property, string oldValue, string newValue)
        {
            this.Subscription = subscription;
            this.Quantity = quantity;
            this.Property = property;
            this.OldValue = oldValue;
            this.NewValue = newValue;
        }
    }
}
