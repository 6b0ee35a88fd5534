namespace Sollevia
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// A representation of a group of settings in a xml file.
    /// </summary>
    public class SettingsGroup
    {
        private string _name;
        /// <summary>
        /// Keys are setting names and must be unique within a group: every add path throws
        /// ArgumentException on a duplicate instead of overwriting.
        /// </summary>
        private Dictionary<string, Setting> _settings;

        /// <summary>
        /// Gets the name of the settings group.
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Gets the collection of settings in this group.
        /// </summary>
        public Dictionary<string, Setting> Settings
        {
            // This returns the live dictionary, so callers can change the group's contents
            // directly.
            get { return _settings; }
        }

        /// <summary>
        /// Initializes a new instance of the settings group.
        /// </summary>
        /// <param name="name">The name of the settings group.</param>
        internal SettingsGroup(string name)
        {
            _name = name;
            _settings = new Dictionary<string, Setting>();
        }

        /// <summary>
        /// Initializes a new instance of the settings group with the specified settings.
        /// </summary>
        internal SettingsGroup(string name, List<Setting> settings)
        {
            _name = name;
            _settings = new Dictionary<string, Setting>();

            // A duplicate name in the list throws ArgumentException partway through, leaving the
            // earlier settings added; a null list throws NullReferenceException.
            foreach (Setting setting in settings)
                _settings.Add(setting.Name, setting);
        }

        /// <summary>
        /// Adds the specified name and value.
        /// </summary>
        /// <param name="name">The configuration file setting name.</param>
        /// <param name="value">The configuration file setting value.</param>
        public void AddSetting(string name, int value)
        {
            addSetting(name, value.ToString(), false);
        }

        /// <summary>
        /// Adds the specified name and value.
        /// </summary>
        /// <param name="name">The configuration file setting name.</param>
        /// <param name="value">The configuration file setting value.</param>
        public void AddSetting(string name, float value)
        {
            // The value is stored as ToString text in the current culture, so 1.5f may become
            // "1,5" where the comma is the decimal separator.
            addSetting(name, value.ToString(), false);
        }

        /// <summary>
        /// Adds the specified name and value.
        /// </summary>
        /// <param name="name">The configuration file setting name.</param>
        /// <param name="value">The configuration file setting value.</param>
        public void AddSetting(string name, bool value)
        {
            // Stored as "True" or "False".
            addSetting(name, value.ToString(), false);
        }

        /// <summary>
        /// Adds the specified name and value.
        /// </summary>
        /// <param name="name">The configuration file setting name.</param>
        /// <param name="value">The configuration file setting value.</param>
        public void AddSetting(string name, string value)
        {
            // Strings are stored quoted; a value that already has its quotes is not quoted twice.
            value = quoteString(value);
            addSetting(name, value, false);
        }

        /// <summary>
        /// Adds the specified name and values.
        /// </summary>
        /// <param name="name">The configuration file setting name.</param>
        /// <param name="values">The configuration file setting values.</param>
        public void AddSetting(string name, params int[] values)
        {
            // Values are joined with commas and no spaces, for example (1, 2, 3) becomes "1,2,3";
            // an empty array stores an empty string that is still marked as an array.
            StringBuilder value = new StringBuilder();

            for (int i = 0; i < values.Length; ++i)
            {
                value.Append(values[i]);
                if (i < values.Length - 1)
                    value.Append(",");
            }

            addSetting(name, value.ToString(), true);
        }

        /// <summary>
        /// Adds the specified name and values.
        /// </summary>
        /// <param name="name">The configuration file setting name.</param>
        /// <param name="values">The configuration file setting values.</param>
        public void AddSetting(string name, params float[] values)
        {
            StringBuilder value = new StringBuilder();

            for (int i = 0; i < values.Length; ++i)
            {
                value.Append(values[i].ToString(CultureInfo.InvariantCulture));
                if (i < values.Length - 1)
                    value.Append(",");
            }

            addSetting(name, value.ToString(), true);
        }

        /// <summary>
        /// Adds the specified name and values.
        /// </summary>
        /// <param name="name">The configuration file setting name.</param>
        /// <param name="values">The configuration file setting values.</param>
        public void AddSetting(string name, params bool[] values)
        {
            StringBuilder value = new StringBuilder();

            for (int i = 0; i < values.Length; ++i)
            {
                value.Append(values[i]);
                if (i < values.Length - 1)
                    value.Append(",");
            }

            addSetting(name, value.ToString(), true);
        }

        /// <summary>
        /// Adds the specified name and values.
        /// </summary>
        /// <param name="name">The configuration file setting name.</param>
        /// <param name="values">The configuration file setting values.</param>
        public void AddSetting(string name, params string[] values)
        {
            StringBuilder value = new StringBuilder();

            for (int i = 0; i < values.Length; ++i)
            {
                // Each element is quoted before joining, so ("a", "b") becomes "a","b" with the
                // quote marks included.
                value.Append(quoteString(values[i]));
                if (i < values.Length - 1)
                    value.Append(",");
            }

            addSetting(name, value.ToString(), true);
        }

        /// <summary>
        /// Deletes the setting with the specified name.
        /// </summary>
        /// <param name="name">The name of the setting to remove.</param>
        public void DeleteSetting(string name)
        {
            // Removing a name that is not present does nothing.
            _settings.Remove(name);
        }

        private static string quoteString(string value)
        {
            // Only missing quote marks are added: abc becomes "abc", and "abc becomes "abc" as
            // well. A lone " is left unchanged because it both starts and ends with a quote. A
            // null value throws NullReferenceException.
            if (!value.StartsWith("\""))
                value = "\"" + value;

            if (!value.EndsWith("\""))
                value += "\"";

            return value;
        }

        /// <summary>
        /// isArray is true only for the comma-joined lists; every single-value overload passes
        /// false.
        /// </summary>
        private void addSetting(string name, string value, bool isArray)
        {
            _settings.Add(name, new Setting(name, value, isArray));
        }
    }
}
