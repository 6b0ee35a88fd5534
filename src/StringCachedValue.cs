using System.Text;

namespace Sollevia
{
    /// <summary>
    /// The text of a number for the HUD, rebuilt only when the number changes, so drawing it each
    /// frame makes no garbage. The builder returned is reused by the next call.
    /// </summary>
    public class StringCachedValue
    {
        StringBuilder text = new StringBuilder();
        int value;
        bool hasValue;

        public StringBuilder GetString(int value)
        {
            if (!hasValue || value != this.value)
            {
                text.Length = 0;
                text.AppendNumber(value);
                this.value = value;
                hasValue = true;
            }
            return text;
        }
    }
}
