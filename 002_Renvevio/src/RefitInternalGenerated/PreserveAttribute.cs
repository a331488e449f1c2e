/*
 * Declares an internal marker attribute with no logic of its own, carrying two public boolean
 * fields and allowed on classes, structs, enums, constructors, methods, properties, fields,
 * events, interfaces and delegates.
 */
using System;

#pragma warning disable

namespace Renvevio.RefitInternalGenerated
{
	[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	[global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method | global::System.AttributeTargets.Property | global::System.AttributeTargets.Field | global::System.AttributeTargets.Event | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate)]
	internal sealed class PreserveAttribute : global::System.Attribute
	{
		public bool AllMembers;

		public bool Conditional;
	}
}
