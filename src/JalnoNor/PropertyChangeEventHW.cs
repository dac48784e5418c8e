/*
 * Keeps the list of property-change subscriptions and dispatches notifications to them.
 * Subscribers register a quantity, property name and action, and NotifyPropertyChange calls every
 * action whose quantity and property match. Suppress and Reactivate silence or restore all
 * notifications for a quantity, without removing its subscriptions.
 */
using JalnoNor.PhysLoggerMath.Quantity;
using System;
using System.Collections.Generic;

namespace JalnoNor
{
    public class PropertyChangeEventHW
    {
        List<Subscription> Subscriptions = new List<Subscription>();
        /// <summary>
        /// This is a list, not a set: suppressing a quantity twice adds it twice, and it stays
        /// silenced until Reactivate has been called twice.
        /// </summary>
        List<LoggerTerminalQuantity> SuppressedQuantities = new List<LoggerTerminalQuantity>();

        public Subscription Subscribe(Subscription previousSubscription, LoggerTerminalQuantity Q, string property, Action<PropertyChangeAction> action)
        {
            // Removing a subscription that is null or absent does nothing, so the first call can
            // pass null.
            Subscriptions.Remove(previousSubscription);
            Subscription subscription = new Subscription(this) { Quantity = Q, Property = property, Action = action };
            Subscriptions.Add(subscription);
            return subscription;
        }

        public void NotifyPropertyChange(LoggerTerminalQuantity Q, string property, string previousValue, string newValue)
        {
            // FindAll takes a snapshot, so an action can subscribe or unsubscribe during dispatch
            // without changing the collection being iterated. Quantities are matched with ==.
            foreach (var sub in Subscriptions.FindAll(sub => sub.Quantity == Q && sub.Property == property))
            {
                if (SuppressedQuantities.Contains(Q)) continue;
                var pca = new PropertyChangeAction(sub, Q, property, previousValue, newValue);
                sub.Action.Invoke(pca);
            }
        }

        public void Unsubscribe(Subscription subscription)
        {
            Subscriptions.Remove(subscription);
        }

        internal void Reactivate(LoggerTerminalQuantity q)
        {
            SuppressedQuantities.Remove(q);
        }

        internal void Suppress(LoggerTerminalQuantity q)
        {
            SuppressedQuantities.Add(q);
        }
    }
}
