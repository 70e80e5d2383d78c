using System;

namespace TorleTec.Controls.AutoCompleteTextBox
{
    /// <summary>
    /// The row shown in the results list when nothing matches and ShowNoResults is true.
    /// </summary>
    public class NoResults
    {
        public override String ToString()
        {
            return "No results";
        }
    }
}
