/*
 * Produces sequential parameter names p0, p1, p2 from a per-instance counter, and Reset restarts
 * it at p0.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Renvevio.Interfaces;

namespace Renvevio.Services {
	public class ParameterNameGenerator : IParameterNameGenerator {
		private int _count;

		public virtual string GenerateNext() => string.Format(CultureInfo.InvariantCulture, "p{0}", _count++);

		public virtual void Reset() => _count = 0;
	}
}
