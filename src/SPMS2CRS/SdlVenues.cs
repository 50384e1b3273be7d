/*
 * Reads venues from SdVenues, each with its Expedia login and its cancel-as-no-show setting, as
 * one APIVenue per row in VenueID order.
 */
using System;
using System.Collections.Generic;
using MySqlConnector;

namespace SPMS2CRS
{
    public class SdlVenues
    {
        public class APIVenue
        {
            public int VenueID { get; set; }
            public string Name { get; set; }
            public string AdminEmail { get; set; }
            public string ExpediaUserName { get; set; }
            public string ExpediaPassword { get; set; }
            /// <summary>
            /// In the tests, a venue with this set keeps a cancelled booking's reservation active
            /// and marks it as a no-show.
            /// </summary>
            public bool SaveCancelAsNoShow { get; set; }
        }

        /// <summary>
        /// The venues of SdVenues that pWhere, a WHERE clause, selects
        /// </summary>
        public static List<APIVenue> loadAPIVenues(string pWhere)
        {
            List<APIVenue> lVenues = new List<APIVenue>();
            using (MySqlConnection lConnection = SdlDB.OpenConnection())
            using (MySqlDataReader lReader = SdlDB.NewCommand(lConnection, "SELECT VenueID, Name, AdminEmail, ExpediaUserName, ExpediaPassword, SaveCancelAsNoShow FROM SdVenues " + pWhere + " ORDER BY VenueID").ExecuteReader())
            {
                while (lReader.Read())
                {
                    lVenues.Add(new APIVenue
                    {
                        VenueID = Convert.ToInt32(lReader["VenueID"]),
                        Name = lReader["Name"] as string,
                        AdminEmail = lReader["AdminEmail"] as string,
                        ExpediaUserName = lReader["ExpediaUserName"] as string,
                        ExpediaPassword = lReader["ExpediaPassword"] as string,
                        SaveCancelAsNoShow = Convert.ToBoolean(lReader["SaveCancelAsNoShow"])
                    });
                }
            }
            return lVenues;
        }
    }
}
