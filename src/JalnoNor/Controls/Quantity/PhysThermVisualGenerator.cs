/*
 * Builds the editor panel and icon for a temperature quantity that is paired with a separate ADC
 * channel quantity, and saves or restores that pairing. The selected range lives on the ADC
 * quantity as its "sr" property, an index into the range labels. State is saved as both
 * quantities' indices plus the labels. When built with the single-quantity constructor, both
 * fields stay null until ResumeState fills them, so ResumeState must run before MakeEditorBasic or
 * SaveState.
 */
using System;
using System.Collections.Generic;
using JalnoNor.Controls.Quantity;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Wizard;
using JalnoNor.Graphics;
using JalnoNor;

using SkiaSharp;
using CSharpMath.SkiaSharp;

namespace JalnoNor.Controls.Quantity
{
    public class PhysThermVisualGenerator : QuantityVisualGenerator, ICompoundQuantityVisualGenerator
    {
        private PhysLoggerMath.Quantity.LoggerTerminalQuantity adcChannel;
        private PhysLoggerMath.Quantity.LoggerTerminalQuantity interpolator;

        /// <summary>
        /// The position of each label is the value stored in "sr", so their order matters.
        /// </summary>
        private string[] rangeOptions = new string[] { "-260 to 750 ºC", "-260 to 200 ºC" , "-20 to 20 ºC" };

        public PhysThermVisualGenerator(SharedResources themedResources, PhysLoggerMath.Quantity.LoggerTerminalQuantity interpolator, PhysLoggerMath.Quantity.LoggerTerminalQuantity adc)
            : base(themedResources, interpolator)
        {
            this.adcChannel = adc;
            this.interpolator = interpolator;
        }

        //this is for a deserialized construction for later.
        public PhysThermVisualGenerator(SharedResources themedResources, PhysLoggerMath.Quantity.LoggerTerminalQuantity q)
            : base(themedResources, q)
        {
        }

        public override QuantityVisual MakeEditorBasic()
        {
            QuantityVisual resultQV = QuantityVisual.BeginEditor(SharedResources, Quantity, 650f, 575f);
            resultQV.AddDefaultHeader();

            resultQV.AddDependencyEditField("PhysTherm Channel", 0, false, ClassIDs.Defined.PhysThermADC);

            // The stored "sr" text becomes the index of the preselected item; for example, "1"
            // preselects "-260 to 200 ºC".
            int v = int.Parse(adcChannel.getPropertyValue("sr"));
            DXSelectionListBox options = (DXSelectionListBox)resultQV.AddOptionsListField("Range", 100);
            for (int i = 0; i < 3; i++)
            {
                // A C# for-loop variable is shared by every iteration, so without this copy each
                // handler would see its final value, 3.
                int finalI = i;
                DXListBoxItem button = options.AddItem(rangeOptions[i], null, v == i);
                button.OnSelected += (s, e) =>
                {
                    // Selecting an item writes its index back to the ADC quantity, not to this
                    // object.
                    adcChannel.setPropertyValue("sr", finalI.ToString());
                };
            }


            resultQV.Fit();
            return resultQV;
        }


        public override QuantityVisual MakeMainIcon()
        {
            return base.MakeInputIcon("temperature");
        }


        public void SaveState(DataSaver ds)
        {
            // Indices point into the hardware's quantity list, which ResumeState uses to find the
            // same objects again.
            ds.Args["adc channel index"] = adcChannel.QIndex.ToString();
            ds.Args["interpolator index"] = interpolator.QIndex.ToString();
            
            DataSaver optionsSaver = new DataSaver("range options");
            ds.Nodes.Add(optionsSaver);
            for (int i = 0; i < rangeOptions.Length; i++)
                optionsSaver.Args["option " + i.ToString()] = rangeOptions[i];
        }

        public void ResumeState(DataSaver ds)
        {
            
            adcChannel = Quantity.HW.quantities.Qs[int.Parse(ds.Args["adc channel index"])];
            interpolator = Quantity.HW.quantities.Qs[int.Parse(ds.Args["interpolator index"])];

            DataSaver optionsResume = ds.FindNode("range options");
            List<string> newOptions = new List<string>();
            // Keys are read as "option 0" upward by count, so saved keys must run from 0 with no
            // gaps.
            for (int i = 0; i < optionsResume.Args.Count; i++)
                newOptions.Add(optionsResume.Args["option " + i.ToString()]);
            rangeOptions = newOptions.ToArray();
        }
    }
}
