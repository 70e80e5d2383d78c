/*
 * Declares two pluggable contracts: one searches a list for matches to input text, and one formats
 * an object as text.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace TorleTec.Controls.AutoCompleteTextBox
{
    public interface IAutoCompleteFilter
    {
        IEnumerable Search(IList elements, String input, int maxitems);
    }

    public interface IAutoCompleteFormatter
    {
        String Format(object o);
    }
}
