/*
 * Keeps the client's connection settings in a JSON file named config under a .pvblocks folder in
 * the user profile. The constructor loads it at once and writes a default file first if none
 * exists. SaveConfiguration writes the in-memory ClientConfiguration back, so callers change that
 * object and then save.
 */
using System.Text.Json;
using System;
using System.IO;
using System.Net.Http;

namespace DordaLor.PvBlocks.Cli
{
    public class ClientConfiguration
    {
        public string? ApiKey { get; set; }
        /// <summary>
        /// Written into a new config file while ApiKey stays null, so a fresh install has a
        /// hostname but no key.
        /// </summary>
        public string Hostname { get; set; } = "pvblocks.local";
    }

    public class ClientService : IClientService
    {
        ClientConfiguration? _clientConfiguration;

        public ClientConfiguration? ClientConfiguration
        {
            get { return _clientConfiguration; }
            set { _clientConfiguration = value; }
        }

        public ClientService()
        {
            LoadConfiguration();
        }

        public void LoadConfiguration()
        {

            string folder = CreateConfigurationFolderIfNotExists();

            // A missing file is created from defaults so the read below always finds a file.
            if (!File.Exists(Path.Combine(folder, "config")))
            {
                string json = JsonSerializer.Serialize(new ClientConfiguration(), new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(Path.Combine(folder, "config"), json);
            }

            String jsonString = File.ReadAllText(Path.Combine(folder, "config"));
            // Replaces the current object, so edits that were not saved are lost if this runs
            // again.
            _clientConfiguration = JsonSerializer.Deserialize<ClientConfiguration>(jsonString);
        }

        public void SaveConfiguration()
        {
            string folder = CreateConfigurationFolderIfNotExists();

            string json = JsonSerializer.Serialize(_clientConfiguration, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(Path.Combine(folder, "config"), json);
        }

        private string CreateConfigurationFolderIfNotExists()
        {
            string userProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            if (!Directory.Exists(Path.Combine(userProfilePath, ".pvblocks")))
            {
                try
                {
                    Directory.CreateDirectory(Path.Combine(userProfilePath, ".pvblocks"));
                }
                catch (System.Exception)
                {
                    // Any failure to create the folder surfaces as this single message.
                    throw new System.Exception("Cannot create configuration directory");
                }
            }

            return Path.Combine(userProfilePath, ".pvblocks");
        }
    }
}
