/*
 * Adds sort direction; QueryOptions renders it as ASC or DESC.
 */
using System;

namespace Sellevan.Core.Data
{
    [Serializable]
    public class SortField : DatabaseField
    {
        public bool IsAscending { get; set; }
    }
}
