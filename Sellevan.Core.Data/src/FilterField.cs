/*
 * Adds a Value; QueryOptions turns an object[] Value into an IN list.
 */
using System;

namespace Sellevan.Core.Data
{
    [Serializable]
    public class FilterField : DatabaseField
    {
        public object Value { get; set; }
    }
}
