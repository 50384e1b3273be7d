/*
 * Keeps a reservation's charges in SdTransactions. ChargeIntegrators posts an Accommodation row
 * for each night of RateDetails, followed by that night's package extras. CancelAllTransactions
 * marks the reservation's open rows as cancelled. In the tests, a modified booking's old rows are
 * cancelled before its new ones are posted.
 */
using System;
using MySqlConnector;

namespace SPMS2CRS
{
    public class SdlTransaction
    {
        /// <summary>
        /// Cancels every transaction of the reservation not yet cancelled; true when done, also where there was none.
        /// The three flags are kept for the callers and change nothing here.
        /// </summary>
        public static bool CancelAllTransactions(int pRow_ReservationID, string pReason, int pUserID, bool pFlag1, bool pFlag2, bool pFlag3)
        {
            try
            {
                using (MySqlConnection lConnection = SdlDB.OpenConnection())
                {
                    // Only rows still open are changed. Rows cancelled earlier keep their first
                    // reason, user and date, and a second call changes nothing.
                    SdlDB.NewCommand(lConnection, "UPDATE SdTransactions SET Cancelled = 1, CancelReason = @CancelReason, CancelUserID = @CancelUserID, CancelDate = NOW() WHERE Row_ReservationID = @Row_ReservationID AND Cancelled = 0",
                        "@CancelReason", pReason, "@CancelUserID", pUserID, "@Row_ReservationID", pRow_ReservationID).ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception lException)
            {
                // A failure is logged under venue -1 and returned as false instead of being
                // thrown.
                SdlDB.APIWriteLog(-1, lException, SdlDB.LogType.Expedia);
                return false;
            }
        }

        /// <summary>
        /// Posts the reservation's charges: each night's accommodation and that night's package extras
        /// </summary>
        public static void ChargeIntegrators(SdlReservation pReservation, SdlVenues.APIVenue pVenue, bool pFlag)
        {
            // All inserts go over this one connection, each as its own statement.
            using (MySqlConnection lConnection = SdlDB.OpenConnection())
            {
                // Example: two nights at 90.00, each after a 30.00 breakfast is taken out, give
                // Accommodation 90.00, Breakfast 30.00, Accommodation 90.00, Breakfast 30.00, in
                // that order.
                foreach (rateInfo lRate in pReservation.RateDetails)
                {
                    postTransaction(lConnection, pReservation.Row_ReservationID, lRate.EffectiveDate, "Accommodation", lRate.AmountAfterTax);
                    foreach (SdhRate.RateValues lExtra in lRate.Extras)
                    {
                        postTransaction(lConnection, pReservation.Row_ReservationID, lRate.EffectiveDate, lExtra.Description, lExtra.Amount);
                    }
                }
            }
        }

        private static void postTransaction(MySqlConnection pConnection, int pRow_ReservationID, DateTime pDate, string pDescription, decimal pAmount)
        {
            // TransactionDate is the night's date, not the time of posting.
            SdlDB.NewCommand(pConnection, "INSERT INTO SdTransactions (Row_ReservationID, TransactionDate, Description, Amount) VALUES (@Row_ReservationID, @TransactionDate, @Description, @Amount)",
                "@Row_ReservationID", pRow_ReservationID, "@TransactionDate", pDate, "@Description", pDescription, "@Amount", pAmount).ExecuteNonQuery();
        }
    }
}
