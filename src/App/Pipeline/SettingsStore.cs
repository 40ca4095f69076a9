using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Text;

namespace App.Pipeline
{
    // Store serializable data from the previous program run.
    internal partial class SettingsStore
    {
        // Our singleton.
        private static SettingsStore instance;

        // The settings file.
        private readonly string fileName;

        // The loaded content.
		private JObject data; 


        // Constructs file name and loads content
        static SettingsStore()
        {
            // Construct file name
            var filename = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				StringTable.ge(2598),
                StringTable.ge(2651)
            );

            // Create instance
            instance = new SettingsStore(filename);
        }


        // Constructs data from content
        private SettingsStore(string filename)
        {
            fileName = filename;

            // Try to read the file..
            try
            {
                using (StreamReader sr = new StreamReader(
                       new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read), 
                       Encoding.UTF8,
                       false
                ))
                {
                    // Read JSON.
                    var content = sr.ReadToEnd();
					data = JObject.Parse(content);
                }
            }

            // File not found, inaccessible or not a JSON object: Create from scratch.
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is Newtonsoft.Json.JsonException)
            {
                data = new JObject();
            }
        }


        // The singleton.
        public static SettingsStore Instance
        {
			get
			{
				return instance;
			}
		}


		// Write the settings file.
		public void Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(fileName));
			File.WriteAllText(fileName, data.ToString(), Encoding.UTF8);
		}


		// Get a specific setting.
		public JToken this[string key]
		{
			get
			{
				JToken value;
				// A missing key yields null rather than throwing, so the typed properties can
				// treat it as unset.
				if (!this.data.TryGetValue(key, out value))
				{
					value = null;
				}
				return value;
			}
			set
			{
                // Setting a key changes only memory; nothing here writes the file.
                this.data[key] = value;
			}
		}


		// Persistent setting: Program data directory
		public string DataDirectory
		{
			get
			{
                return (string)this[StringTable.ge(2525)];
			}
            
			set
			{
                this[StringTable.ge(2525)] = value;
			}
		}

		
		// Persistent setting: Interface language.
		public int LanguageId
		{
			get
			{
                int? interfaceLanguage = (int?)this[StringTable.ge(2552)];
                
				// A missing language setting falls back to language ID 2.
				if (!interfaceLanguage.HasValue)
				{
					return 2;
				}
                
				return interfaceLanguage.GetValueOrDefault();
			}
            
			set
			{
				this[StringTable.ge(2552)] = value;
			}
		}


		// Persistent setting: Service port
		public ushort? ServicePort
        {
			get
			{
                // An absent key gives null here; a stored value outside 0..65535 fails the cast.
                return (ushort?)this[StringTable.ge(2569)];
			}
            
			set
			{
				this[StringTable.ge(2569)] = value;
			}
		}
    }
}
