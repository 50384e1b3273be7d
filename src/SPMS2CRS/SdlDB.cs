/*
 * Gathers what the other classes share. Settings are read from the application configuration on
 * every access. OpenConnection gives a fresh open MySQL connection on the CRS connection string,
 * NewCommand builds parameterised commands on it, and WriteLog adds rows to SdLog.
 */
using System;
using System.Configuration;
using MySqlConnector;

namespace SPMS2CRS
{
    public class SdlDB
    {
        #region "Enums"

        public enum LogType
        {
            Expedia,
            InternationalAPI
        }

        public enum ChannelID
        {
            Expedia
        }

        #endregion

        #region "Settings"

        public static int LordaliaUserID
        {
            // A missing setting converts to 0. Text that is not a number throws a FormatException
            // on each read.
            get { return Convert.ToInt32(ConfigurationManager.AppSettings["LordaliaUserID"]); }
        }

        public static string APIEmail
        {
            get { return ConfigurationManager.AppSettings["APIEmail"]; }
        }

        public static string APIHost
        {
            get { return ConfigurationManager.AppSettings["APIHost"]; }
        }

        public static string APIUser
        {
            get { return ConfigurationManager.AppSettings["APIUser"]; }
        }

        public static string APIPass
        {
            get { return ConfigurationManager.AppSettings["APIPass"]; }
        }

        #endregion

        #region "Connection"

        internal static MySqlConnection OpenConnection()
        {
            MySqlConnection lConnection = new MySqlConnection(ConfigurationManager.ConnectionStrings["CRS"].ConnectionString);
            // Returned already open; the caller owns it and must dispose it.
            lConnection.Open();
            return lConnection;
        }

        /// <summary>
        /// A command on pConnection; pParameters are pairs of name and value, null standing for NULL
        /// </summary>
        internal static MySqlCommand NewCommand(MySqlConnection pConnection, string pSQL, params object[] pParameters)
        {
            MySqlCommand lCommand = new MySqlCommand(pSQL, pConnection);
            // The arguments are read as name and value pairs. An odd count throws
            // IndexOutOfRangeException when the last value is read, and a name that is not a
            // string throws InvalidCastException.
            for (int i = 0; i < pParameters.Length; i += 2)
            {
                // A null value is bound as DBNull, so the column is written as SQL NULL.
                lCommand.Parameters.AddWithValue((string)pParameters[i], pParameters[i + 1] ?? DBNull.Value);
            }
            return lCommand;
        }

        #endregion

        #region "Log"

        public static void WriteLog(string pText, int pVenueID, LogType pLogType)
        {
            using (MySqlConnection lConnection = OpenConnection())
            {
                // LogDate is the database server's time. LogType is stored as the enum's number, 0
                // for Expedia and 1 for InternationalAPI.
                NewCommand(lConnection, "INSERT INTO SdLog (LogDate, VenueID, LogType, LogText) VALUES (NOW(), @VenueID, @LogType, @LogText)",
                    "@VenueID", pVenueID, "@LogType", (int)pLogType, "@LogText", pText).ExecuteNonQuery();
            }
        }

        public static void WriteLog(Exception pException, int pVenueID, LogType pLogType)
        {
            // Logs the exception's ToString, which carries its type, message, inner exceptions and
            // stack trace.
            WriteLog(pException.ToString(), pVenueID, pLogType);
        }

        /// <summary>
        /// Does the same as the overload above, with the venue given first.
        /// </summary>
        public static void APIWriteLog(int pVenueID, Exception pException, LogType pLogType)
        {
            WriteLog(pException, pVenueID, pLogType);
        }

        #endregion
    }
}
