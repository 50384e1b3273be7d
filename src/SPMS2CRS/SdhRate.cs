using System;
using System.Collections.Generic;
using MySqlConnector;

namespace SPMS2CRS
{
    public class SdhRate
    {
        /// <summary>
        /// A description and amount pair, used both for a rate name's package extras and for the
        /// extras kept on a rateInfo night.
        /// </summary>
        public class RateValues
        {
            public string Description { get; set; }
            public decimal Amount { get; set; }
        }

        /// <summary>
        /// The rate name mapped to the channel's rate plan for the room type; 0 where none is
        /// </summary>
        public static int getRateNameID(int pVenueID, string pRatePlanID, int pProductTypeID, SdlDB.ChannelID pChannelID)
        {
            using (MySqlConnection lConnection = SdlDB.OpenConnection())
            {
                // ORDER BY with LIMIT 1 makes the pick repeatable where several rate names match:
                // the lowest RateNameID wins.
                object lRateNameID = SdlDB.NewCommand(lConnection, "SELECT RateNameID FROM SdRateNames WHERE VenueID = @VenueID AND ChannelID = @ChannelID AND ChannelRatePlanID = @ChannelRatePlanID AND ProductTypeID = @ProductTypeID ORDER BY RateNameID LIMIT 1",
                    "@VenueID", pVenueID, "@ChannelID", (int)pChannelID, "@ChannelRatePlanID", pRatePlanID, "@ProductTypeID", pProductTypeID).ExecuteScalar();
                // ExecuteScalar gives null when no row matches, which becomes 0 here.
                return lRateNameID == null ? 0 : Convert.ToInt32(lRateNameID);
            }
        }

        /// <summary>
        /// The package extras of the rate name that are valid on pDate
        /// </summary>
        public static RateValues[] getPackageExtras(int pVenueID, int pRateNameID, DateTime pDate)
        {
            List<RateValues> lExtras = new List<RateValues>();
            // The join on SdRateNames keeps out extras of a rate name that belongs to another
            // venue. ValidFrom and ValidTo are both inclusive and are compared with the date part
            // only.
            using (MySqlConnection lConnection = SdlDB.OpenConnection())
            using (MySqlDataReader lReader = SdlDB.NewCommand(lConnection, "SELECT e.Description, e.Amount FROM SdPackageExtras e JOIN SdRateNames r ON r.RateNameID = e.RateNameID " +
                "WHERE r.VenueID = @VenueID AND e.RateNameID = @RateNameID AND e.ValidFrom <= @Date AND e.ValidTo >= @Date ORDER BY e.PackageExtraID",
                "@VenueID", pVenueID, "@RateNameID", pRateNameID, "@Date", pDate.Date).ExecuteReader())
            {
                while (lReader.Read())
                {
                    lExtras.Add(new RateValues { Description = lReader.GetString(0), Amount = lReader.GetDecimal(1) });
                }
            }
            return lExtras.ToArray();
        }

        /// <summary>
        /// Expedia's nightly rate includes the package extras: takes each out of the night's AmountAfterTax and keeps it on the night
        /// </summary>
        public static void getExtraProductAmounts(RateValues[] pExtras, ref SdlReservation pReservation, ref rateInfo pRate)
        {
            // A null list leaves the night untouched, and an empty array does the same through the
            // loop.
            if (pExtras == null)
            {
                return;
            }
            foreach (RateValues lExtra in pExtras)
            {
                // Example: a night of 150.00 with one extra of 20.00 keeps 130.00 and lists the
                // extra; ChargeIntegrators later posts both, 150.00 in all. AmountBeforeTax is
                // left as it is.
                pRate.AmountAfterTax -= lExtra.Amount;
                pRate.Extras.Add(lExtra);
            }
        }
    }
}
