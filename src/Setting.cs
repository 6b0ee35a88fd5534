namespace Sollevia
{
    /// <summary>
    /// One named setting of a SettingsGroup, its value kept as the text written to the file; an
    /// array value is its elements joined with commas.
    /// </summary>
    public class Setting
    {
        private string _name;
        private string _value;
        private bool _isArray;

        /// <summary>
        /// Gets the name of the setting.
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        public Setting(string name, string value, bool isArray)
        {
            _name = name;
            _value = value;
            _isArray = isArray;
        }
    }
}
