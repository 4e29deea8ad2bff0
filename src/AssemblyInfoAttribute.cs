namespace App.Certificates
{
	using System;

	/// <summary>
	/// Marker attribute; the constructor argument is accepted but not stored.
	/// </summary>
	internal class AssemblyInfoAttribute : Attribute
	{
		public AssemblyInfoAttribute(string str)
		{
		}
	}
}
