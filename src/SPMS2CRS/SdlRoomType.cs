/*
 * Lists a venue's room types with the Expedia hotel and room codes stored for each, so that a room
 * code received from Expedia can be matched to a ProductTypeID.
 */
using System;
using System.Collections.Generic;
using MySqlConnector;

namespace SPMS2CRS
{
    public class SdlRoomType
    {
        public class RoomInfo
        {
            public int ProductTypeID { get; set; }
            public string HotelCode { get; set; }
            public string RoomCode { get; set; }
        }

        /// <summary>
        /// The venue's room types with the channel's hotel and room codes (Expedia's columns for SyncType.Expedia);
        /// pProductTypeID -1 for all of them, pWithHotelCodeOnly to keep only those with a hotel code
        /// </summary>
        public static List<RoomInfo> GetRoomInfos(SdlReservation.SyncType pSyncType, int pVenueID, int pProductTypeID, bool pWithHotelCodeOnly)
        {
            // One statement serves both cases. With -1 the first test is true and every room type
            // of the venue is returned; any other value keeps only that room type.
            string lSQL = "SELECT ProductTypeID, ExpediaHotelCode, ExpediaRoomCode FROM SdRoomTypes WHERE VenueID = @VenueID AND (@ProductTypeID = -1 OR ProductTypeID = @ProductTypeID)";
            if (pWithHotelCodeOnly)
            {
                // Drops room types whose hotel code is NULL or the literal '?'.
                lSQL += " AND ExpediaHotelCode IS NOT NULL AND ExpediaHotelCode <> '?'";
            }
            List<RoomInfo> lRooms = new List<RoomInfo>();
            using (MySqlConnection lConnection = SdlDB.OpenConnection())
            using (MySqlDataReader lReader = SdlDB.NewCommand(lConnection, lSQL + " ORDER BY ProductTypeID", "@VenueID", pVenueID, "@ProductTypeID", pProductTypeID).ExecuteReader())
            {
                while (lReader.Read())
                {
                    // Codes read as NULL become null. Rows come ordered by ProductTypeID.
                    lRooms.Add(new RoomInfo
                    {
                        ProductTypeID = Convert.ToInt32(lReader["ProductTypeID"]),
                        HotelCode = lReader["ExpediaHotelCode"] as string,
                        RoomCode = lReader["ExpediaRoomCode"] as string
                    });
                }
            }
            return lRooms;
        }
    }
}
