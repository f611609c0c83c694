/*
 * Throws ArgumentNullException, named after the given parameter, when a reference argument is
 * null; the annotations tell analyzers that execution stops there.
 */
using System;
using JetBrains.Annotations;

namespace Foundation.Annotations
{
	internal static class Check
	{
		[ContractAnnotation("value:null => halt")]
		public static void NotNull<T>([ValidatedNotNull, NoEnumeration] T value, [NotNull, InvokerParameterName] String parameterName)
			where T : class
		{
			if (value == null)
			{
				throw new ArgumentNullException(parameterName);
			}
		}
	}
}
