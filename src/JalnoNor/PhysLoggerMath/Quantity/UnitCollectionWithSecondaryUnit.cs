/*
 * Copies a unit collection with the same unit type and selected symbol.
 */
using System;
using System.Linq;
using MathNet.Numerics;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class UnitCollectionWithSecondaryUnit : UnitCollection
    {
        public UnitCollectionWithSecondaryUnit(UnitTypesEnum type, string selectedUnitSymbol, params IUnit[] units) : base(type, selectedUnitSymbol, units) { }

        public override UnitCollection Clone()
        {
            var type = this.Type;
            var selsym = Selected.Symbol;
            // Keeps only GenericUnit entries, rebuilding each from its symbol, name, TF and ITF.
            var units = Units.OfType<GenericUnit>().Select(u => new GenericUnit(u.Symbol, u.Name, u.TF, u.ITF)).ToArray();
            var uc = new UnitCollectionWithSecondaryUnit(type, selsym, units);
            return uc;
        }
    }
}
