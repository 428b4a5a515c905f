/*
 * Marks the assembly with an attribute whose constructor ignores its string argument.
 */
using System;
using System.Reflection;

[assembly: AssemblyMetadata.AssemblyInfoAttribute("QuasaLin")]

namespace AssemblyMetadata
{
	internal class AssemblyInfoAttribute : Attribute
	{
		public AssemblyInfoAttribute(string str)
		{
		}
	}
}
