/*
 * Defines terminal quantities whose readings come from software rather than from a hardware
 * channel. SoftNonHWQuantity holds a value written by code and returns it through the selected
 * unit. SoftLoggerTerminalQuantity keeps its properties in a dictionary and its dependencies in
 * the inherited caches, and registers itself with HW when one is given. TerminalTime builds a
 * resettable, pausable clock from another terminal quantity and mirrors that quantity's title,
 * color and unit.
 */
using RingByteBuffer;
using RJCP.IO.Ports;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using JalnoNor.Hardware;
using Color = System.Drawing.Color;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class SoftNonHWQuantity : LoggerTerminalQuantity
    {
        public SoftNonHWQuantity(SharedResources themedResources) : base(themedResources, ClassIDs.Defined.NonHWQuantity, null, -1, false, Color.White, false)
        {
            OnPropertyChanged = new PropertyChangeEventQ(new PropertyChangeEventHW(), this);
        }

        private float v = 0;

        public override void setValue(float value)
        {
            v = value;
        }

        public override float getValue()
        {
            // The first read with no unit selected picks the first unit, so Unit.Units must hold
            // at least one entry. Every read passes the raw value through the selected unit's TF.
            if (Unit.Selected == null)
                Unit.Selected = Unit.Units[0];
            return Unit.Selected.TF(v);
        }

        public override void ActivateFor(object user)
        {
            
        }

        /// <summary>
        /// Like ActivateFor, does nothing: this quantity has no HW whose fire could be stopped.
        /// </summary>
        public override void DeactivateFor(object user)
        {
        }
    }

    public class SoftLoggerTerminalQuantity : LoggerTerminalQuantity
    {
        private Dictionary<string, string> Props = new Dictionary<string, string>();

        public SoftLoggerTerminalQuantity(SharedResources themedResources, Hardware.PhysLoggerHW HW) : base(themedResources, ClassIDs.Defined.NonHWLTQ, HW, -1, false, Color.White, false)
        {
            if (HW != null)
                HW.RegisterNewSoftLoggerTerminalQuantity(this);
        }

        public override void ActivateFor(object user)
        {
            if (!Users.Contains(user))
                Users.Add(user);
        }

        public override void setDependency(int depIndex, float depValue)
        {
            // After this call the index lives only in the constant cache, and any dynamic quantity
            // that fed it is dropped.
            if (ConstantDependencyCache.ContainsKey(depIndex))
                ConstantDependencyCache.Remove(depIndex);
            if (DynamicDependencyCache.ContainsKey(depIndex))
                DynamicDependencyCache.Remove(depIndex);

            ConstantDependencyCache[depIndex] = depValue;

            NotifyDependencyChange(depIndex);

        }

        public override void setDependency(int depIndex, LoggerQuantity dQuantity)
        {
            if (ConstantDependencyCache.ContainsKey(depIndex))
                ConstantDependencyCache.Remove(depIndex);

            // A null quantity only clears the constant entry and leaves any dynamic entry already
            // stored for the index. A non-null one must be a LoggerTerminalQuantity, or the cast
            // throws InvalidCastException.
            if (dQuantity != null)
                DynamicDependencyCache[depIndex] = (LoggerTerminalQuantity)dQuantity;

            NotifyDependencyChange(depIndex);
        }

        public override string getPropertyValue(string property)
        {
            if (Props.ContainsKey(property))
                return Props[property];
            return "";
        }

        public override bool setPropertyValue(string property, string value)
        {
            // A new property is first stored with its own value, so its first change reports the
            // same old and new value. Setting title to A and then to B notifies (A, A) and then
            // (A, B). Every set returns true.
            if (!Props.ContainsKey(property))
                Props[property] = value;

            string prev = Props[property];
            Props[property] = value;

            NotifyPropertyChangeHW(property, prev, value);
            return true;
        }

        internal Action GetAction(SharedResources sharedResources)
        {
            return new Action(() => { });
        }
    }

    public class TerminalTime : LoggerTerminalQuantity
    {
        private LoggerTerminalQuantity Time;
        private float offset = 0;

        public TerminalTime(LoggerTerminalQuantity time) : base(time.SharedResources, ClassIDs.Defined.TerminalTime, time.HW, time.RemoteIndex, false, time.Color, false)
        {
            Time = time;
            Unit = UnitCollection.Create(time.Unit);
            // The title and color handlers ignore the event args and copy straight from the
            // source, while the unit handler parses the new unit from the args.
            time.OnPropertyChanged.Subscribe(null, "title", (a) => Title = Time.Title).RequestInvoke("", "");
            time.OnPropertyChanged.Subscribe(null, "color", (a) => Color = Time.Color).RequestInvoke("", "");
            time.OnPropertyChanged.Subscribe(null, "unit", (a) => Unit = UnitCollection.Parse(a.NewValue)).RequestInvoke(Unit.ToString(), Unit.ToString());        
        }

        public override void ActivateFor(object user)
        {
            Time.ActivateFor(user);
        }

        private bool reset = false;
        /// <summary>
        /// The reset is deferred. The next getValue re-bases the offset so the reading is 0, and if
        /// the clock is paused, the paused reading becomes 0 as well.
        /// </summary>
        public void Reset()
        {
            reset = true;
        }

        public override float getValue()
        {
            if (reset)
            {
                offset = Time.getValue();
                reset = false;
                if (isPaused)
                    pausedAt = Time.getValue();
            }

            if (isPaused)
                return pausedAt - offset;
            else
                return Time.getValue() - offset;
        }

        private bool isPaused = false;
        private float pausedAt = 0;

        internal void Pause()
        {
            if (isPaused)
                return;
            isPaused = true;
            pausedAt = Time.getValue();
        }

        internal void Resume()
        {
            if (!isPaused)
                return;
            isPaused = false;
            // Adding the paused span to the offset makes the reading resume where it stopped. With
            // offset 0, a pause at 10 and a resume at 15, the offset becomes 5, so source time 16
            // reads 11.
            float pausedFor = Time.getValue() - pausedAt;
            offset += pausedFor;
        }
    }
}
