namespace App.Pipeline
{
	// Represent the interpreted license code.
	internal class LicenseFeatures
    {
        // The first licensed limit; null means unlimited.
		public readonly int? MaxClients;

        // The second licensed limit; null means unlimited.
		public readonly int? MaxSessions;
		
        // First licensed edition flag.
        public readonly bool AllowRemote;
		
        // Second licensed edition flag.
        public readonly bool AllowDataExport;
		
        // Third licensed edition flag.
        public readonly bool AllowArchive;

		// Constructor.
        public LicenseFeatures(int? maxClients, int? maxSessions,
                  bool allowRemote, bool allowDataExport, bool allowArchive)
        {
            // Null limits are stored as given and mean unlimited to readers such as the About
            // dialog.
            this.MaxClients = maxClients;
            this.MaxSessions = maxSessions;
			this.AllowRemote = allowRemote;
			this.AllowDataExport = allowDataExport;
			// The three flags are independent; any combination, including none, is valid.
			this.AllowArchive = allowArchive;
		}
	}
}
