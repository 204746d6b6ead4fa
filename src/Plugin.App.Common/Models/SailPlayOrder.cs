using System;
using System.Collections.Generic;

namespace Plugin.App.Models
{
    /// <summary>A split order, kept in the local cache under "order" and the parent order's id.</summary>
    public sealed class SailPlayOrder
    {
        /// <summary>
        /// All of these orders go to SailPlay in one calculation, whichever of them is asked for.
        /// </summary>
        public List<Guid> ChildOrderIds { get; set; } = new List<Guid>();
        public Dictionary<string, decimal> AddedPoints { get; set; }
        public decimal SailPointConfirmDiscount { get; set; }
        public decimal SailPointAddedPoints { get; set; }
    }
}
