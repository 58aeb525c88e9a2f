using System;

namespace Xamarin.InsightsCore.Annotations
{
	// ReSharper disable InconsistentNaming
	/// <summary>
	/// Specifies the use of the implicitly used symbol.
	/// </summary>
	[Flags]
	public enum ImplicitUseTargetFlags {
		/// <summary>
		/// Itself is declared below. That is valid because enum members may refer to each other.
		/// </summary>
		Default = Itself,
		/// <summary>
		/// These are flag bits, so values must stay powers of two for combinations to work.
		/// </summary>
		Itself = 1,

		/// <summary>
		/// Members of the type marked with the attribute are considered used.
		/// </summary>
		Members = 2,

		/// <summary> The entity and its members are considered used. </summary>
		WithMembers = Itself | Members
	}

	[Flags]
	public enum ImplicitUseKindFlags {
		/// <summary>
		/// Combines bits 1, 2 and 4 to give 7.
		/// </summary>
		Default = Access | Assign | InstantiatedWithFixedConstructorSignature,

		/// <summary> Only entity marked with attribute considered used. </summary>
		Access = 1,

		/// <summary> Indicates implicit assignment to a member. </summary>
		Assign = 2,

		/// <summary>
		///     Indicates implicit instantiation of a type with fixed constructor signature.
		///     That means any unused constructor parameters won't be reported as such.
		/// </summary>
		InstantiatedWithFixedConstructorSignature = 4,

		/// <summary>
		///     Indicates implicit instantiation of a type.
		/// </summary>
		InstantiatedNoFixedConstructorSignature = 8,
	}
	// ReSharper restore InconsistentNaming
}
