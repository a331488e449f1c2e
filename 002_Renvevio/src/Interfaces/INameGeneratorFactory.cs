/*
 * A factory that hands out one parameter-name generator and one object-name generator.
 */
namespace Renvevio.Interfaces
{
    public interface INameGeneratorFactory
    {
        IParameterNameGenerator CreateParameterNameGenerator();
        IObjectNameGenerator CreateObjectNameGenerator();
    }
}
