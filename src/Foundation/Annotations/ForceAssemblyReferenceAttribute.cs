/*
 * Defines four internal marker attributes that carry at most one Type and no behavior.
 * ForceAssemblyReferenceAttribute may be applied several times to an assembly.
 * InstanceInitializerAttribute and KeepNamespaceImportAttribute are marked Conditional("DEBUG"),
 * so the compiler emits them only where DEBUG is defined.
 */
using System;
using System.Diagnostics;
using JetBrains.Annotations;

namespace Foundation.Annotations
{
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	internal sealed class ForceAssemblyReferenceAttribute : Attribute
	{
		/// <summary>
		/// Stores the given type unchanged and does no null check, despite the NotNull annotation.
		/// </summary>
		public ForceAssemblyReferenceAttribute([NotNull] Type forcedType)
		{
			ForcedType = forcedType;
		}

		[NotNull]
		public Type ForcedType { get; }
	}

	[AttributeUsage(AttributeTargets.Method)]
	[Conditional("DEBUG")]
	internal sealed class InstanceInitializerAttribute : Attribute
	{
		public InstanceInitializerAttribute()
		{
		}
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true),
	 Conditional("DEBUG")]
	internal sealed class KeepNamespaceImportAttribute : Attribute
	{
		/// <summary>
		/// Keeps the type as given, and several can stack on one class or struct.
		/// </summary>
		public KeepNamespaceImportAttribute([NotNull] Type namespaceType)
		{
			NamespaceType = namespaceType;
		}

		[NotNull]
		public Type NamespaceType { get; }
	}

	[AttributeUsage(AttributeTargets.Parameter)]
	internal sealed class ValidatedNotNullAttribute : Attribute
	{
		public ValidatedNotNullAttribute()
		{
		}
	}
}
