using System;

namespace TorleTec.Controls.AutoCompleteTextBox
{
    /// <summary>
    /// The default Formatter: a found element is written back as its own text.
    /// </summary>
    public class AutoCompleteDefaultFormatter : IAutoCompleteFormatter
    {
        public String Format(object o)
        {
            return o.ToString();
        }
    }
}
