/*
 * Maps one row of SdReservations, with its guest contacts and nightly rates, to and from the
 * database. GetReservationsByWebResNum loads every row stored for a channel's booking reference
 * and attaches each row's contact. A caller then changes the properties, fills Contacts through
 * addContact and fills RateDetails, and calls save. save writes the first contact, then the
 * reservation, then its rates on one connection, and chooses a free room when ProductID is unset.
 * AddToUndownloadables and IsUndownloadable keep the booking references already reported as
 * impossible to take.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MySqlConnector;

namespace SPMS2CRS
{
    public class SdlReservation
    {
        #region "Enums"

        public enum SyncType
        {
            Expedia
        }

        #endregion

        #region "Properties"

        /// <summary>
        /// Key of the stored row. It stays 0 until save inserts the row and sets it.
        /// </summary>
        public int Row_ReservationID { get; set; }
        /// <summary>
        /// Reservation number. Where it is still 0 when the row is first inserted, save sets it to
        /// Row_ReservationID.
        /// </summary>
        public int ReservationID { get; set; }
        public int VenueID { get; set; }
        /// <summary>
        /// Stored as the number of an SdlDB.ChannelID value; the lookup below casts the enum to
        /// match it.
        /// </summary>
        public int ChannelID { get; set; }
        public string WebResNumber { get; set; }
        public string HotelCode { get; set; }
        /// <summary>The Expedia booking type of the message being handled; not stored</summary>
        public string ReservationStatus { get; set; }
        public int ReservationStatusID { get; set; }
        public int ProductTypeID { get; set; }
        public int ProductID { get; set; }
        public int RateNameID { get; set; }
        public DateTime DateArrival { get; set; }
        public DateTime DateDeparture { get; set; }
        public int Adults { get; set; }
        /// <summary>
        /// In the tests this holds the night's amount with the package extras taken out. A rate of
        /// 120 a night with a 30.00 breakfast is stored as 90.00, while AccommodationTotal keeps
        /// 240.00 for two nights.
        /// </summary>
        public decimal PricePerDayUnit { get; set; }
        public decimal AccommodationTotal { get; set; }
        public decimal DepositTotal { get; set; }
        public string Remarks { get; set; }
        public string InternationalGroundHandler { get; set; }
        public string BookedByName { get; set; }
        /// <summary>
        /// New instances start active, so a reservation built in code is saved as active unless
        /// this is changed.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public bool NoShow { get; set; }
        public bool CRS_MustBeCanceled { get; set; }
        public DateTime? CancelAmendedDate { get; set; }
        public string CancelUser { get; set; }
        public string CancelReason { get; set; }
        /// <summary>
        /// Null until the first addContact. save writes only the first contact.
        /// </summary>
        public SdlContact[] Contacts { get; private set; }
        /// <summary>
        /// Rewritten in the database only when it is not empty. save does not store each entry's
        /// Extras.
        /// </summary>
        public List<rateInfo> RateDetails { get; } = new List<rateInfo>();

        #endregion

        #region "Public Methods"

        public void addContact(SdlContact pContact)
        {
            // Builds a new array one element longer on each call and treats null as empty, so an
            // array a caller read earlier is left unchanged.
            Contacts = (Contacts ?? new SdlContact[0]).Concat(new[] { pContact }).ToArray();
        }

        /// <summary>
        /// Saves the first contact and the reservation with its nightly rates, taking a free room of the room type where none is set
        /// </summary>
        public bool save()
        {
            // Nothing is written without a venue or at least one contact. This false is the same
            // result as finding no free room below.
            if (VenueID <= 0 || Contacts == null || Contacts.Length == 0)
            {
                return false;
            }
            using (MySqlConnection lConnection = SdlDB.OpenConnection())
            {
                // Chooses the lowest ProductID of the venue and room type that no other active
                // reservation with an overlapping stay holds. The comparisons are strict, so a
                // stay ending on the arrival day does not block the room. Take an existing stay
                // from the 10th to the 12th and a new one from the 12th to the 13th: 12 < 13 is
                // true but 12 > 12 is false, so the room is free.
                if (ProductID <= 0)
                {
                    object lProductID = SdlDB.NewCommand(lConnection, "SELECT ProductID FROM SdProducts WHERE VenueID = @VenueID AND ProductTypeID = @ProductTypeID AND ProductID NOT IN " +
                        "(SELECT ProductID FROM SdReservations WHERE IsActive = 1 AND Row_ReservationID <> @Row_ReservationID AND DateArrival < @DateDeparture AND DateDeparture > @DateArrival) ORDER BY ProductID LIMIT 1",
                        "@VenueID", VenueID, "@ProductTypeID", ProductTypeID, "@Row_ReservationID", Row_ReservationID, "@DateArrival", DateArrival, "@DateDeparture", DateDeparture).ExecuteScalar();
                    if (lProductID == null)
                    {
                        // With no free room, returns false before the contact or the reservation
                        // is written.
                        return false;
                    }
                    ProductID = Convert.ToInt32(lProductID);
                }
                // The contact is written first, so a newly inserted contact already has the
                // ContactID that the reservation row points at.
                Contacts[0].save(lConnection);

                string lColumns = "ReservationID = @ReservationID, VenueID = @VenueID, ChannelID = @ChannelID, WebResNumber = @WebResNumber, HotelCode = @HotelCode, ContactID = @ContactID, " +
                    "ReservationStatusID = @ReservationStatusID, ProductTypeID = @ProductTypeID, ProductID = @ProductID, RateNameID = @RateNameID, DateArrival = @DateArrival, DateDeparture = @DateDeparture, " +
                    "Adults = @Adults, PricePerDayUnit = @PricePerDayUnit, AccommodationTotal = @AccommodationTotal, DepositTotal = @DepositTotal, Remarks = @Remarks, " +
                    "InternationalGroundHandler = @InternationalGroundHandler, BookedByName = @BookedByName, IsActive = @IsActive, NoShow = @NoShow, CRS_MustBeCanceled = @CRS_MustBeCanceled, " +
                    "CancelAmendedDate = @CancelAmendedDate, CancelUser = @CancelUser, CancelReason = @CancelReason";
                // Both statements use the same column list. A positive Row_ReservationID updates
                // that row; otherwise a new row is inserted.
                MySqlCommand lCommand = SdlDB.NewCommand(lConnection, Row_ReservationID > 0 ? "UPDATE SdReservations SET " + lColumns + " WHERE Row_ReservationID = @Row_ReservationID" : "INSERT INTO SdReservations SET " + lColumns,
                    "@Row_ReservationID", Row_ReservationID, "@ReservationID", ReservationID, "@VenueID", VenueID, "@ChannelID", ChannelID, "@WebResNumber", WebResNumber, "@HotelCode", HotelCode,
                    "@ContactID", Contacts[0].ContactID, "@ReservationStatusID", ReservationStatusID, "@ProductTypeID", ProductTypeID, "@ProductID", ProductID, "@RateNameID", RateNameID,
                    "@DateArrival", DateArrival, "@DateDeparture", DateDeparture, "@Adults", Adults, "@PricePerDayUnit", PricePerDayUnit, "@AccommodationTotal", AccommodationTotal,
                    "@DepositTotal", DepositTotal, "@Remarks", Remarks, "@InternationalGroundHandler", InternationalGroundHandler, "@BookedByName", BookedByName, "@IsActive", IsActive,
                    "@NoShow", NoShow, "@CRS_MustBeCanceled", CRS_MustBeCanceled, "@CancelAmendedDate", CancelAmendedDate, "@CancelUser", CancelUser, "@CancelReason", CancelReason);
                lCommand.ExecuteNonQuery();
                if (Row_ReservationID <= 0)
                {
                    Row_ReservationID = (int)lCommand.LastInsertedId;
                    // The key is only known after the insert. A reservation number left at 0
                    // therefore needs this second update to match the key, in the row as well as
                    // in memory.
                    if (ReservationID == 0)
                    {
                        ReservationID = Row_ReservationID;
                        SdlDB.NewCommand(lConnection, "UPDATE SdReservations SET ReservationID = Row_ReservationID WHERE Row_ReservationID = @Row_ReservationID", "@Row_ReservationID", Row_ReservationID).ExecuteNonQuery();
                    }
                }

                // The old rows are deleted before the new ones are inserted, so saving again
                // replaces the nightly rows instead of adding to them. An empty RateDetails leaves
                // the stored rates untouched.
                if (RateDetails.Count > 0)
                {
                    SdlDB.NewCommand(lConnection, "DELETE FROM SdReservationRates WHERE Row_ReservationID = @Row_ReservationID", "@Row_ReservationID", Row_ReservationID).ExecuteNonQuery();
                    foreach (rateInfo lRate in RateDetails)
                    {
                        // Writes one row per night with the amounts held in memory. Where the
                        // extras were taken out of a rate, AmountAfterTax no longer includes them.
                        SdlDB.NewCommand(lConnection, "INSERT INTO SdReservationRates (Row_ReservationID, EffectiveDate, AmountBeforeTax, AmountAfterTax) VALUES (@Row_ReservationID, @EffectiveDate, @AmountBeforeTax, @AmountAfterTax)",
                            "@Row_ReservationID", Row_ReservationID, "@EffectiveDate", lRate.EffectiveDate, "@AmountBeforeTax", lRate.AmountBeforeTax, "@AmountAfterTax", lRate.AmountAfterTax).ExecuteNonQuery();
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Records the web reference as reported, so that a booking that can't be taken is mailed once
        /// </summary>
        public void AddToUndownloadables(string pHotelCode, string pRoomCode)
        {
            // Each call adds a row for this instance's WebResNumber and VenueID, with the codes
            // given. IsUndownloadable finds these rows by WebResNumber alone.
            using (MySqlConnection lConnection = SdlDB.OpenConnection())
            {
                SdlDB.NewCommand(lConnection, "INSERT INTO SdUndownloadables (WebResNumber, VenueID, HotelCode, RoomCode, DateAdded) VALUES (@WebResNumber, @VenueID, @HotelCode, @RoomCode, NOW())",
                    "@WebResNumber", WebResNumber, "@VenueID", VenueID, "@HotelCode", pHotelCode, "@RoomCode", pRoomCode).ExecuteNonQuery();
            }
        }

        #endregion

        #region "Static Methods"

        /// <summary>
        /// The venue's reservations of the channel with that web reference, each with its contact
        /// </summary>
        public static List<SdlReservation> GetReservationsByWebResNum(int pVenueID, SdlDB.ChannelID pChannelID, string pWebResNumber, bool pActiveOnly = false)
        {
            // lContactIDs[i] holds the contact key of lReservations[i]; the two lists grow
            // together in the loop below.
            List<SdlReservation> lReservations = new List<SdlReservation>();
            List<int> lContactIDs = new List<int>();
            using (MySqlConnection lConnection = SdlDB.OpenConnection())
            using (MySqlDataReader lReader = SdlDB.NewCommand(lConnection, "SELECT * FROM SdReservations WHERE VenueID = @VenueID AND ChannelID = @ChannelID AND WebResNumber = @WebResNumber" + (pActiveOnly ? " AND IsActive = 1" : "") + " ORDER BY Row_ReservationID",
                "@VenueID", pVenueID, "@ChannelID", (int)pChannelID, "@WebResNumber", pWebResNumber).ExecuteReader())
            {
                while (lReader.Read())
                {
                    lReservations.Add(new SdlReservation
                    {
                        Row_ReservationID = Convert.ToInt32(lReader["Row_ReservationID"]),
                        ReservationID = Convert.ToInt32(lReader["ReservationID"]),
                        VenueID = Convert.ToInt32(lReader["VenueID"]),
                        ChannelID = Convert.ToInt32(lReader["ChannelID"]),
                        WebResNumber = lReader["WebResNumber"] as string,
                        HotelCode = lReader["HotelCode"] as string,
                        ReservationStatusID = Convert.ToInt32(lReader["ReservationStatusID"]),
                        ProductTypeID = Convert.ToInt32(lReader["ProductTypeID"]),
                        ProductID = Convert.ToInt32(lReader["ProductID"]),
                        RateNameID = Convert.ToInt32(lReader["RateNameID"]),
                        DateArrival = Convert.ToDateTime(lReader["DateArrival"]),
                        DateDeparture = Convert.ToDateTime(lReader["DateDeparture"]),
                        Adults = Convert.ToInt32(lReader["Adults"]),
                        PricePerDayUnit = Convert.ToDecimal(lReader["PricePerDayUnit"]),
                        AccommodationTotal = Convert.ToDecimal(lReader["AccommodationTotal"]),
                        DepositTotal = Convert.ToDecimal(lReader["DepositTotal"]),
                        Remarks = lReader["Remarks"] as string,
                        InternationalGroundHandler = lReader["InternationalGroundHandler"] as string,
                        BookedByName = lReader["BookedByName"] as string,
                        IsActive = Convert.ToBoolean(lReader["IsActive"]),
                        NoShow = Convert.ToBoolean(lReader["NoShow"]),
                        CRS_MustBeCanceled = Convert.ToBoolean(lReader["CRS_MustBeCanceled"]),
                        CancelAmendedDate = lReader["CancelAmendedDate"] as DateTime?,
                        CancelUser = lReader["CancelUser"] as string,
                        CancelReason = lReader["CancelReason"] as string
                    });
                    // The contact key is kept separately because SdlReservation has no property
                    // for it.
                    lContactIDs.Add(Convert.ToInt32(lReader["ContactID"]));
                }
            }
            // Contacts are loaded after the reader and its connection are closed, each through its
            // own load call and its own connection.
            for (int i = 0; i < lReservations.Count; i++)
            {
                SdlContact lContact = new SdlContact();
                // A contact that no longer exists leaves Contacts null on that reservation, so
                // calling save on it returns false.
                if (lContact.load(lContactIDs[i]))
                {
                    lReservations[i].addContact(lContact);
                }
            }
            return lReservations;
        }

        /// <summary>
        /// The last name; where that is empty the first name; where both are, "Unspecified"
        /// </summary>
        public static string SetLastName(string pFirstName, string pLastName)
        {
            // A last name that is given is returned as it is. A null or empty last name with first
            // name Jo gives Jo, and both null or empty give Unspecified. Whitespace counts as a
            // name.
            if (!String.IsNullOrEmpty(pLastName))
            {
                return pLastName;
            }
            return String.IsNullOrEmpty(pFirstName) ? "Unspecified" : pFirstName;
        }

        public static bool IsUndownloadable(string pWebResNumber)
        {
            using (MySqlConnection lConnection = SdlDB.OpenConnection())
            {
                // Any row with this reference counts, whatever its venue.
                return Convert.ToInt32(SdlDB.NewCommand(lConnection, "SELECT COUNT(*) FROM SdUndownloadables WHERE WebResNumber = @WebResNumber", "@WebResNumber", pWebResNumber).ExecuteScalar()) > 0;
            }
        }

        #endregion
    }
}
