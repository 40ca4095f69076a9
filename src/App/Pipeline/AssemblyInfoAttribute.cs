/*
 * Declares an attribute whose only constructor takes a string and discards it.
 */
using System;




namespace App.Pipeline
	{
	class AssemblyInfoAttribute : Attribute
		{
		public AssemblyInfoAttribute(string str) { }
		}
	}
