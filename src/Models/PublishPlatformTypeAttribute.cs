/*
 * Field-only attribute pairing a PublishPlatformTypes value with a PublishPlatformSubTypes value,
 * both fixed by the constructor and read-only.
 */
using System;

namespace ScreeRecSetup.Models
{
	[AttributeUsage(System.AttributeTargets.Field)]
	public class PublishPlatformTypeAttribute:Attribute
	{
		public PublishPlatformTypes MainType { get; }
		public PublishPlatformSubTypes SubType { get; }

		public PublishPlatformTypeAttribute(PublishPlatformTypes mainType,PublishPlatformSubTypes subType)
		{
			this.MainType = mainType;
			this.SubType = subType;
		}
	}
}
