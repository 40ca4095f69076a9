using System;

namespace App.Pipeline
{
	// Represent a license exception.
	internal class LicenseException : Exception
	{
		// Constructor.
		public LicenseException(string message) : base(message)
		{
		}
	}

}
