/*
 * Declares a public class with no fields, methods or explicit constructors.
 */
namespace JalnoNor.PhysLoggerMath
{
    public class GeneticSearchEngine
    {

    }
}
