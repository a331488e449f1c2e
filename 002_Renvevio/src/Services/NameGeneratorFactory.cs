/*
 * Hands out a new parameter-name or object-name generator on each call, so callers never share an
 * instance.
 */
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    public class NameGeneratorFactory : INameGeneratorFactory
    {
        public IParameterNameGenerator CreateParameterNameGenerator() => new ParameterNameGenerator();
        public IObjectNameGenerator CreateObjectNameGenerator() => new ObjectNameGenerator();
    }

}
