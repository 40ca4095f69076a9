/*
 * Loads the program license once and turns its features into a cached LicenseFeatures object. The
 * constructor creates a LicenseCode data source from two table strings and passes it to a License
 * for the host interface assembly. It reads IsExpired once, and GC.KeepAlive together with
 * NoOptimization keeps that read in place. License, acs and LicenseCode return the objects created
 * there. Features is computed on first access and then reused.
 */
using System;
using Traeger;
using TelneRex.Code.ServiceHostInterface;
using System.Runtime.CompilerServices;

namespace App.Pipeline
{
	// Represent the license of the program.
	internal class LicenseManager
	{
        private const string TraegerCode = "AMAAMACdMXM9FeN0rpUGq2HEenZ0g1haG/F7tpOb+XB8Ug4jYB9mSryruz5HuC71992lkXUDAAEAAQ==";

		private const string CustomerCode = "FkKAAIR/lGYCaNEBDgDgAQOZIA4N/H/CMMZCUvS1+j9EbuMDTRWgrcylliO56/xAI0MJipnOvcrswwWvc2HBOiPNk6w=";

		private Traeger.License license;
		private Traeger.LicenseCode licenseCode;
		private LicenseFeatures features;


		// Constructor.
        [MethodImpl(MethodImplOptions.NoOptimization)]
        public LicenseManager()
        {
            // Create program license code provider.
            this.licenseCode = new Traeger.LicenseCode(StringTable.ge(2177), StringTable.ge(2339));

            // Create and load license.
            this.license = new Traeger.License(
				typeof(HostInterface).Assembly,
				new ILicenseDataSource[] { this.licenseCode }
			);

			// Evaluate the expiry state once.
            System.GC.KeepAlive(this.license.IsExpired);

        }


		// License ID data.
		public Traeger.License License 
        { get { return this.license; } }


		// The license the license dialog shows and activates.
		internal Traeger.License acs
		{ get { return this.license; } }


		// License code data.
		public Traeger.LicenseCode LicenseCode 
        { get { return this.licenseCode; } }


		// Interpreted license code data.
		public LicenseFeatures Features
		{
			get
			{
				// After the first call the result is reused, so later changes to the license do
				// not reach Features.
				if (this.features != null) 
                    return this.features;
				
                // Precedence: if the first feature is present the limit is null, meaning
                // unlimited. Otherwise the second feature selects one stored value, and if neither
                // is present a default value applies.
                int? maxClients;
				if (this.license.IsFeaturePresent(ResourceLoader.fj(524)))
				{
					maxClients = null;
				}
				else if (this.license.IsFeaturePresent(ResourceLoader.fj(528)))
				{
					maxClients = ResourceLoader.fj(532);
				}
				else
				{
					maxClients = ResourceLoader.fj(536);
				}

				// The session limit follows the same three-way rule with its own feature and value
				// entries.
				int? maxSessions;
				if (this.license.IsFeaturePresent(ResourceLoader.fj(540)))
				{
					maxSessions = null;
				}
				else if (this.license.IsFeaturePresent(ResourceLoader.fj(544)))
				{
					maxSessions = ResourceLoader.fj(548);
				}
				else
				{
					maxSessions = ResourceLoader.fj(552);
				}

				// Each edition flag is only whether its feature is present.
				var allowRemote = this.license.IsFeaturePresent(ResourceLoader.fj(556));
				var allowDataExport = this.license.IsFeaturePresent(ResourceLoader.fj(560));
				var allowArchive = this.license.IsFeaturePresent(ResourceLoader.fj(564));

				// The constructor takes the client limit before the session limit, so this
				// argument order must match it.
				this.features = new LicenseFeatures(
                    maxClients, 
                    maxSessions,
                    allowRemote, 
                    allowDataExport, 
                    allowArchive
                );
			
                return this.features;
			}
		}
	}
}
