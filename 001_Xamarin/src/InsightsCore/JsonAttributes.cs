global using DataCollectionType = Xamarin.Insights.CollectionTypes;
using System;

namespace Xamarin.InsightsCore
{
	/// <summary>
	/// TinyJson leaves out members marked with this.
	/// </summary>
	[AttributeUsage (AttributeTargets.Property | AttributeTargets.Field)]
	internal class JsonIgnore : Attribute
	{
	}

	/// <summary>
	/// The kind of data a member holds; TinyJson leaves it out while that kind is in
	/// Insights.DisableCollectionTypes.
	/// </summary>
	[AttributeUsage (AttributeTargets.Property | AttributeTargets.Field)]
	internal class JsonFieldType : Attribute
	{
		public readonly DataCollectionType IgnoredType;

		public JsonFieldType (DataCollectionType ignoredType)
		{
			IgnoredType = ignoredType;
		}
	}
}
