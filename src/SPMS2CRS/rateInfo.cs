using System;
using System.Collections.Generic;

namespace SPMS2CRS
{
    /// <summary>
    /// One night of a reservation's rates, with the package extras that night includes
    /// </summary>
    public class rateInfo
    {
        public DateTime EffectiveDate { get; set; }
        public decimal AmountBeforeTax { get; set; }
        /// <summary>
        /// After getExtraProductAmounts, this excludes the amounts listed in Extras.
        /// </summary>
        public decimal AmountAfterTax { get; set; }
        /// <summary>
        /// Posted as separate charges from the night itself.
        /// </summary>
        public List<SdhRate.RateValues> Extras { get; } = new List<SdhRate.RateValues>();
    }
}
