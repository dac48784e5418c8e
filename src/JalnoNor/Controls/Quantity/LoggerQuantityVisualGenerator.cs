/*
 * Defines generators that give a quantity no visual indicators: the public no-argument form has no
 * resources and no quantity, and the subclass below binds one to a given quantity.
 */
namespace JalnoNor.Controls.Quantity;

using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;

/// <summary>
/// A null/empty implementation of QuantityVisualGenerator with no visual indicators provided.
/// </summary>
public class NullQuantityVisualGenerator : QuantityVisualGenerator
{
    public NullQuantityVisualGenerator() : base(null, null) { }
    /// <summary>
    /// Takes the shared resources from q itself, so q must not be null.
    /// </summary>
    protected NullQuantityVisualGenerator(LoggerTerminalQuantity q) : base(q.SharedResources, q) { }
}

public class NullQuantityVisualGeneratorWithQuantity : NullQuantityVisualGenerator
{
    public NullQuantityVisualGeneratorWithQuantity(LoggerTerminalQuantity q) : base(q) { }
}
