/*
 * Defines the base quantity of the logger's computation graph and a subclass with a fixed number
 * of input slots. A value comes from makeValue and is kept in cache until invalidate clears
 * isFresh, so a quantity read several times in one pass is computed once. Slots hold other
 * quantities or constants: a float given to a slot updates the constant already there or is
 * wrapped in a new ConstantQuantity. Replacing Visual restyles the icons the previous visual made
 * and raises OnVisualChanged.
 */
using JalnoNor.Controls.Quantity;
using JalnoNor.Hardware;
using System;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class LoggerQuantity
    {

        public ClassIDs ClassID { get; set; }


        public event EventHandler OnVisualChanged;

        QuantityVisualGenerator _visual = null;

        public QuantityVisualGenerator Visual
        {
            get
            {
                return _visual;
            }
            set
            {
                // The event fires only when a visual is replaced, so setting the first one stays
                // silent. It also fires when the new value is null or a
                // NullQuantityVisualGenerator, though the icons are then left untouched.
                bool hadVisual = false;
                if (_visual!=null)
                {
                    foreach(PlottableQuantityIcon icon in _visual.CreatedInputIcons)
                    {
                        if (value is NullQuantityVisualGenerator || value == null) break;
                        // Each old icon gets its own fresh main icon from the new visual. Its four
                        // image states are copied across, and the old click action is swapped for
                        // one that forwards to the new icon, so existing icons keep their place
                        // but act as the new visual's.
                        var newIcon = value.MakeMainIcon();
                        icon.VisualStates.CurrentVisualState.Image = newIcon.CurrentVisualState.Image;
                        icon.VisualStates.NormalVisualState.Image = newIcon.VisualStates.NormalVisualState.Image;
                        icon.VisualStates.MouseDownState.Image = newIcon.VisualStates.MouseDownState.Image;
                        icon.VisualStates.MouseHoverState.Image = newIcon.VisualStates.MouseHoverState.Image;
                        _visual.RemoveMainIconClickAction(icon);

                        icon.OnClick += (s, e) =>
                         {
                             newIcon.NotifyClick();
                         };
                    }
                    hadVisual = true;
                }

                _visual = value;

                if (hadVisual)
                    OnVisualChanged?.Invoke(this, new EventArgs());
            }
        }


        public LoggerQuantity(ClassIDs classID)
        {
            ClassID = classID;

        }


        public virtual bool setPropertyValue(string property, string value)
        {
            return false;
        }

        public virtual string getPropertyValue(string property)
        {
            return "";
        }
        public virtual void setDependency(int depIndex, LoggerQuantity dQuantity)
        {
            throw new NotImplementedException();
        }
        public virtual void setDependency(int depIndex, float value)
        {
            throw new NotImplementedException();
        }
        public virtual float getConstantDependency(int depIndex)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// In LoggerVMQuantity, getValue and getValueAveraged share isFresh and cache, so whichever
        /// runs first after invalidate fills the cache for both.
        /// </summary>
        public bool isFresh = false;

        public float cache = 0;
        public int avgCount = 0;
        public float averageValueSum = 0;
        public virtual float getValue()
        {
            if (!isFresh)
            {
                cache = makeValue();
                isFresh = true;
            }
            return cache;
        }
        public virtual void setValue(float value)
        {

        }
        public virtual float makeValue()
        {
            throw new NotImplementedException();
        }


        public bool IsMultiSerial { get; protected set; } = false;
        public virtual void invalidate()
        {
            isFresh = false;
        }

        protected static LoggerQuantity SafeAssignDependency(LoggerQuantity oldQ, LoggerQuantity newQ)
        {
            return newQ;
        }


        protected static String F (String s)
        {
            return s;
        }

        /// <summary>
        /// Treats an empty slot as 0, so a computation with unassigned inputs still yields a
        /// number.
        /// </summary>
        protected static float SafeGetQuantityValue(LoggerQuantity q)
        {
            if (q == null)
                return 0;
            return q.getValue();
        }



    }

    public class LoggerVMQuantity : LoggerQuantity
    {
        public LoggerQuantity[] Dependencies { get; private set; }

        private int totalDependencies = 0;

        public LoggerVMQuantity(ClassIDs classID,int noOfDependencies) : base(classID)
        {
            totalDependencies = noOfDependencies;
            Dependencies = new LoggerQuantity[noOfDependencies];
            for (int d = 0; d < noOfDependencies; d++)
                Dependencies[d] = null;
        }

        /// <summary>
        /// Indices at or past the slot count are ignored without error.
        /// </summary>
        public override void setDependency(int depIndex, LoggerQuantity dQuantity)
        {
            if (depIndex < totalDependencies)
            {
                Dependencies[depIndex] = SafeAssignDependency(Dependencies[depIndex], dQuantity);
            }
        }
        /// <summary>
        /// A constant already in the slot is updated in place, keeping the same object; an empty
        /// slot or any other quantity is replaced by a new ConstantQuantity. The index must be in
        /// range, since the array is read before any check.
        /// </summary>
        public override void setDependency(int depIndex, float value)
        {
            if (Dependencies[depIndex] != null)
            {
                if (Dependencies[depIndex].ClassID ==  ClassIDs.Defined.Constant)
                {
                    Dependencies[depIndex].setValue(value);
                    return;
                }
            }
            LoggerQuantity q = new ConstantQuantity(value);
            setDependency(depIndex, q);
        }

        public override float getConstantDependency(int depIndex)
        {
            // Compares against the low four bits of the slot count: with 3 slots, index 3 or more
            // returns 0. A slot holding a non-constant quantity also yields 0.
            if (depIndex >= (totalDependencies & 0x0F))
                return (0);
            LoggerQuantity q = Dependencies[depIndex];
            if (q != null)
            {
                if (q.ClassID ==  ClassIDs.Defined.Constant)
                    return q.getValue();
                else
                    return 0;
            }
            else
                return 0;
        }


        public override float getValue()
        {
            if (!isFresh)
            {
                cache = makeValue();
                isFresh = true;
            }
            return cache;
        }


        public float getValueAveraged()
        {
            if (!isFresh)
            {
                cache = makeValueAveraged();
                isFresh = true;
            }
            return cache;
        }
        public void resetMakeValueAveraged()
        {
            averageValueSum = 0;
            avgCount = 0;
        }
        /// <summary>
        /// Running mean of every makeValue since the last resetMakeValueAveraged: values 2, 4 and 6
        /// return 2, 3 and 4. Call resetMakeValueAveraged before a new averaging run, or older
        /// samples stay in the sum.
        /// </summary>
        public virtual float makeValueAveraged()
        {
            averageValueSum += makeValue();
            avgCount++;
            if (avgCount == 1)
                return averageValueSum;
            else
                return averageValueSum / avgCount;
        }
    }
}
