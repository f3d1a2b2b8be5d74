/*
 * Stores user settings in an INI file under the roaming application-data folder, holding the
 * parsed data in memory. The constructor creates the folder and an empty file on first use, or
 * reads the existing file. Setters change only the in-memory data; nothing reaches disk until Save
 * rewrites the whole file. Typed getters read named keys in fixed sections and turn missing values
 * into defaults.
 */
using IniParser;
using IniParser.Model;
using System;
using System.Linq;
using System.Windows;
using static System.Net.Mime.MediaTypeNames;

namespace ReworkPro
{
    internal class LocalSettings
    {
        private string ReworkProDirectory;
        private string IniFileName;
        /// <summary>
        /// Rebuilt on each access from the folder and file name set in the constructor.
        /// </summary>
        private string IniFilePath => System.IO.Path.Combine(ReworkProDirectory, IniFileName);
        private FileIniDataParser IniDataParser = new FileIniDataParser();
        private IniData Settings;

        public LocalSettings() : this("ReworkPro", "Settings.ini")
        {
        }

        public LocalSettings(string folder, string fileName)
        {
            // For example, the default constructor uses the ReworkPro folder and the Settings.ini
            // file inside it.
            ReworkProDirectory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), folder);
            IniFileName = fileName;
            if (!System.IO.Directory.Exists(ReworkProDirectory))
            {
                System.IO.Directory.CreateDirectory(ReworkProDirectory);
            }
            if (!System.IO.File.Exists(IniFilePath))
            {
                Settings = new IniData();
                // The empty file is written at once, so later runs take the read branch.
                IniDataParser.WriteFile(IniFilePath, Settings);
            } 
            else
            {           
                Settings = IniDataParser.ReadFile(IniFilePath);
            }
        }

        public void Save()
        {
            // Every section and key held in memory is written back, replacing the file's contents.
            IniDataParser.WriteFile(IniFilePath, Settings);
        }

        public void Set(string key, string value, string section)
        {
            if (Settings == null)
                throw new ArgumentNullException(nameof(Settings));

            // If the section is missing it is created first, so the key lookup below has a section
            // to work on.
            if (Settings?.Sections.ToDictionary(s => s.SectionName, s => s.SectionName).ContainsKey(section) == false)
            {
                Settings?.Sections.AddSection(section);
            }

            // A new key is added with its value, while an existing key is overwritten through
            // SetConfigValue.
            if (Settings?[section].ContainsKey(key) == false)
            {
                Settings?[section].AddKey(key, value);
            } else
            {
                SetConfigValue(section, key, value);
            }
        }

        public string? Load(string key, string section)
        {
            return Settings?[section][key];
        }

        internal string? LoadComPort()
        {
            // When the lookup gives null, an empty string is returned instead.
            return Load("port", "connection") ?? string.Empty;
        }

        internal void SetComPort(string port) {
            Set("port", port, "connection");
        }


        internal bool LoadGraphTemperature()
        {
            // True only for the exact text "yes"; any other value, or no value, gives false.
            return Settings?["graph"]["temperature"] == "yes";
        }

        internal void SetGraphTemperature(bool v)
        {
            SetConfigValue("graph", "temperature", v ? "yes" : "no");
        }

        internal bool? LoadGraphSetPoint()
        {
            // Although the return type is nullable, the comparison always yields true or false,
            // never null.
            return Settings?["graph"]["set point"] == "yes";
        }
        internal void SetGraphSetPoint(bool v)
        {
            SetConfigValue("graph", "set point", v ? "yes" : "no");
        }

        internal void SetGraphPower(bool v)
        {
            SetConfigValue("graph", "power", v ? "yes" : "no");
        }

        internal void SetGraphProfile(bool v)
        {
            SetConfigValue("graph", "profile", v ? "yes" : "no");
        }

        internal void SetGraphBedTemp(bool v)
        {
            SetConfigValue("graph", "bed temperature", v ? "yes" : "no");
        }

        internal void SetGraphEvents(bool v)
        {
            SetConfigValue("graph", "events", v ? "yes" : "no");
        }

        internal bool? LoadGraphPower()
        {
            return Settings?["graph"]["power"] == "yes";
        }

        internal bool? LoadGraphProfile()
        {
            return Settings?["graph"]["profile"] == "yes";
        }

        internal bool? LoadGraphBedTemp()
        {
            return Settings?["graph"]["bed temperature"] == "yes";
        }

        internal bool? LoadGraphEvents()
        {
            return Settings?["graph"]["events"] == "yes";
        }

        internal string LoadLongPreheatValue()
        {
            // When the lookup gives null, the long preheat value falls back to "20".
            return Settings?["preheat"]["long preheat"] ?? "20";
        }

        internal void SetLongPreheatValue(string v)
        {
            SetConfigValue("preheat", "long preheat", v);
        }

        internal bool LoadMainWindowState()
        {
            return Settings?["main window"]["maximized"] == "yes";
        }

        internal void SetMainWindowState(bool v)
        {
            SetConfigValue("main window", "maximized", v ? "yes" : "no");
        }

        internal void SetHourlyRate(int rate)
        {
            SetConfigValue("finantial", "hourly rate", rate.ToString());
        }

        internal int GetHourlyRate()
        {
            var hourlyRate = Settings?["finantial"]["hourly rate"];
            // Defaults to 50 when nothing is stored; a stored value that is not an integer makes
            // int.Parse throw.
            return hourlyRate != null ? int.Parse(hourlyRate) : 50;
        }

        private void SetConfigValue(string section, string name, string value)
        {
            if (Settings == null)
                throw new ArgumentNullException(nameof(Settings));

            // Writes through the indexers, so unlike Set it does not add the section first.
            Settings[section][name] = value;
        }

        internal bool LicenseAgreed()
        {
            return Settings?["license"]["agreed"] == "yes";
        }

        internal void SetLicenseAgreed()
        {
            SetConfigValue("license", "agreed", "yes");
        }

        internal string? GetReworkTCPort()
        {
            return Settings?["rework tc"]["port"];
        }

        internal void SetReworkTCPort(string port)
        {
            SetConfigValue("rework tc", "port", port);
        }

        internal string? GetReworkTCBaudrate()
        {
            return Settings?["rework tc"]["baudrate"];
        }

        internal void SetReworkTCBaudrate(string baudrate)
        {
            SetConfigValue("rework tc", "baudrate", baudrate);
        }

        internal DateTime? LoadLastGriftTime()
        {
            var value = Settings?["general"]["last grift time"];
            if (string.IsNullOrEmpty(value))
                return null;
            // Written in the round-trip "o" format by SetLastGriftTime; an empty or unparseable
            // value gives null.
            return DateTime.TryParse(value, out var dt) ? dt : null;
        }

        internal void SetLastGriftTime(DateTime dateTime)
        {
            SetConfigValue("general", "last grift time", dateTime.ToString("o"));
        }
        
        internal string? LoadAuthToken()
        {
            return Settings?["auth"]["token"];
        }

        internal void SetAuthToken(string token)
        {
            SetConfigValue("auth", "token", token);
        }

        internal void ClearAuthToken()
        {
            if (Settings == null)
                throw new ArgumentNullException(nameof(Settings));
            // Removing happens only when the key exists, so clearing twice does nothing the second
            // time.
            if (Settings["auth"].ContainsKey("token"))
            {
                Settings["auth"].RemoveKey("token");
            }
        }
    }
}
