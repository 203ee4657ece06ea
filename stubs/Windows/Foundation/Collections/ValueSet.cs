// Stand-in for WinRT Windows.Foundation.Collections: a set of values by name.
using System.Collections.Generic;

namespace Windows.Foundation.Collections
{
    public sealed class ValueSet : Dictionary<string, object>
    {
    }
}
