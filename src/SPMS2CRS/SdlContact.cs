/*
 * Holds one row of SdContacts. load fills the properties from the row with that key, and
 * getDisplayName joins the names. save writes the properties back on a connection that the caller
 * opened and still owns. Where ContactID is not yet positive, save inserts a row and takes its new
 * key, so a reservation saved right after can point at it.
 */
using System;
using MySqlConnector;

namespace SPMS2CRS
{
    public class SdlContact
    {
        #region "Properties"

        public int ContactID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Cell { get; set; }
        public string Email { get; set; }
        public string AddressCode { get; set; }

        #endregion

        #region "Public Methods"

        /// <summary>
        /// Loads the contact pContactID; false where there is no such contact
        /// </summary>
        public bool load(int pContactID)
        {
            using (MySqlConnection lConnection = SdlDB.OpenConnection())
            using (MySqlDataReader lReader = SdlDB.NewCommand(lConnection, "SELECT * FROM SdContacts WHERE ContactID = @ContactID", "@ContactID", pContactID).ExecuteReader())
            {
                // No row leaves every property as it was and reports false.
                if (!lReader.Read())
                {
                    return false;
                }
                // The key comes from the argument, not from the row.
                ContactID = pContactID;
                // A NULL column becomes null through the as cast, here and in the lines below.
                FirstName = lReader["FirstName"] as string;
                LastName = lReader["LastName"] as string;
                Cell = lReader["Cell"] as string;
                Email = lReader["Email"] as string;
                AddressCode = lReader["AddressCode"] as string;
                return true;
            }
        }

        public string getDisplayName()
        {
            // A missing name counts as empty and Trim drops the spare space. Only a last name of
            // Smith gives "Smith", and both null give an empty string.
            return ((FirstName ?? "") + " " + (LastName ?? "")).Trim();
        }

        /// <summary>
        /// Inserts the contact (setting ContactID) or updates it
        /// </summary>
        internal void save(MySqlConnection pConnection)
        {
            string lColumns = "FirstName = @FirstName, LastName = @LastName, Cell = @Cell, Email = @Email, AddressCode = @AddressCode";
            // A positive ContactID updates that row. Zero or less inserts, and @ContactID is then
            // bound but not used by the statement.
            MySqlCommand lCommand = SdlDB.NewCommand(pConnection, ContactID > 0 ? "UPDATE SdContacts SET " + lColumns + " WHERE ContactID = @ContactID" : "INSERT INTO SdContacts SET " + lColumns,
                "@ContactID", ContactID, "@FirstName", FirstName, "@LastName", LastName, "@Cell", Cell, "@Email", Email, "@AddressCode", AddressCode);
            lCommand.ExecuteNonQuery();
            if (ContactID <= 0)
            {
                // LastInsertedId is read from this command, so it is the key of the row just
                // inserted.
                ContactID = (int)lCommand.LastInsertedId;
            }
        }

        #endregion
    }
}
