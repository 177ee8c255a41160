/*
 * Attribute allowed only on fields that carries one string, stored unchanged in the settable Value
 * property.
 */
using System;

namespace ScreeRecSetup.Models
{
	[AttributeUsage(System.AttributeTargets.Field)]
	public class PaymentSuffixAttribute : Attribute
	{
		public string Value { get; set; }
		public PaymentSuffixAttribute(string value)
		{
			Value = value;
		}
	}
}
