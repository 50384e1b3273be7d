/*
 * Runs the Expedia receive service end to end against the CRS database and the booking service
 * that the StandIns fixture provides. Each test writes bookings as files in that service's folder
 * and runs one poll. It then checks the stored rows through GROUP_CONCAT helpers that flatten them
 * into one string. It also checks the confirmation lines the booking service prints, the mail
 * files and the registry value for the last poll time. Dispose runs after each test.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using MySqlConnector;
using Xunit;

namespace WEB2APIExpediaReceive.Tests
{
    /// <summary>
    /// Each test makes its venues (VenueID 901 and up, hotel code "H" + VenueID) and bookings, polls as the service's timer does, and clears them
    /// </summary>
    public class ServiceTests : IClassFixture<StandIns>, IDisposable
    {
        private readonly StandIns mStandIns;

        public ServiceTests(StandIns pStandIns)
        {
            mStandIns = pStandIns;
        }

        public void Dispose()
        {
            // Child rows are deleted before the rows they join to, because each join needs the
            // reservation or rate name still present. Contacts carry no venue, so they are found
            // by the test guest's email.
            sql("DELETE t FROM SdTransactions t JOIN SdReservations r ON r.Row_ReservationID = t.Row_ReservationID WHERE r.VenueID > 900;" +
                "DELETE n FROM SdReservationRates n JOIN SdReservations r ON r.Row_ReservationID = n.Row_ReservationID WHERE r.VenueID > 900;" +
                "DELETE FROM SdContacts WHERE Email = 'anna@example.com';" +
                "DELETE e FROM SdPackageExtras e JOIN SdRateNames n ON n.RateNameID = e.RateNameID WHERE n.VenueID > 900;" +
                "DELETE FROM SdReservations WHERE VenueID > 900; DELETE FROM SdRateNames WHERE VenueID > 900; DELETE FROM SdProducts WHERE VenueID > 900;" +
                "DELETE FROM SdRoomTypes WHERE VenueID > 900; DELETE FROM SdUndownloadables WHERE VenueID > 900; DELETE FROM SdLog WHERE VenueID > 900; DELETE FROM SdVenues WHERE VenueID > 900;");
            // Booking files are removed so the booking service stops serving them. Mail files are
            // removed so the mail test starts from none.
            foreach (string lFile in Directory.GetFiles(mStandIns.Bookings).Concat(mails()))
            {
                File.Delete(lFile);
            }
            // The key is absent when no poll has stored a time. The prefix covers the value names
            // of venues 901 to 903.
            RegistryKey lKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Lordalia\\CRS", true);
            foreach (string lName in lKey == null ? new string[0] : lKey.GetValueNames().Where(pName => pName.StartsWith("ExpediaLastPoll9")))
            {
                lKey.DeleteValue(lName);
            }
        }

        #region "Helpers"

        private static string sql(string pSQL, params object[] pParameters)
        {
            using (MySqlConnection lConnection = new MySqlConnection(ConfigurationManager.ConnectionStrings["CRS"].ConnectionString))
            {
                lConnection.Open();
                MySqlCommand lCommand = new MySqlCommand(pSQL, lConnection);
                for (int i = 0; i < pParameters.Length; i += 2)
                {
                    // Unlike SdlDB.NewCommand, this passes a null value through as given.
                    lCommand.Parameters.AddWithValue((string)pParameters[i], pParameters[i + 1]);
                }
                // An empty result, whether NULL or no row, becomes an empty string. That is the
                // value the tests compare against when nothing was stored.
                return Convert.ToString(lCommand.ExecuteScalar());
            }
        }

        /// <summary>
        /// A venue with Expedia credentials; room types DBL (two rooms, rate plan BB with a 30.00 breakfast), SGL (one room) and STE (no room)
        /// </summary>
        private static void venue(int pVenueID, string pPassword = "secret", bool pNoShow = false)
        {
            // Keys are derived from the venue. For 901 the room types are 9011 Double, 9012 Single
            // and 9013 Suite. Products 9011 and 9012 are Doubles, 9013 is the only Single, and no
            // product is a Suite. The breakfast is valid from yesterday to tomorrow.
            sql("INSERT INTO SdVenues VALUES (@V, 'Test Hotel', 'frontdesk@hotel.example', 'lordalia', @P, @N);" +
                "INSERT INTO SdRoomTypes VALUES (@V * 10 + 1, @V, 'Double', CONCAT('H', @V), 'DBL'), (@V * 10 + 2, @V, 'Single', CONCAT('H', @V), 'SGL'), (@V * 10 + 3, @V, 'Suite', CONCAT('H', @V), 'STE');" +
                "INSERT INTO SdProducts VALUES (@V * 10 + 1, @V, @V * 10 + 1, 'Room 1'), (@V * 10 + 2, @V, @V * 10 + 1, 'Room 2'), (@V * 10 + 3, @V, @V * 10 + 2, 'Room 3');" +
                "INSERT INTO SdRateNames VALUES (@V, @V, 0, 'BB', @V * 10 + 1, 'Bed and Breakfast');" +
                "INSERT INTO SdPackageExtras (RateNameID, Description, Amount, ValidFrom, ValidTo) VALUES (@V, 'Breakfast', 30, CURDATE() - INTERVAL 1 DAY, CURDATE() + INTERVAL 1 DAY);",
                "@V", pVenueID, "@P", pPassword, "@N", pNoShow);
        }

        private void booking(string pID, string pType, int pVenueID, params string[] pRoomStays)
        {
            // One file per ID and type, so a later Modify or Cancel sits beside the Book file
            // instead of replacing it.
            File.WriteAllText(Path.Combine(mStandIns.Bookings, pID + pType + ".xml"), "<Booking id=\"" + pID + "\" type=\"" + pType + "\"><Hotel id=\"H" + pVenueID + "\"/>" + string.Concat(pRoomStays) +
                "<PrimaryGuest><Name givenName=\"Anna\" surname=\"Berg\"/><Phone countryCode=\"46\" number=\"5551234\"/><Email>anna@example.com</Email></PrimaryGuest><SpecialRequest>Late arrival</SpecialRequest></Booking>");
        }

        private static string roomStay(string pRoomCode, int pAdults, int pNights, int pRate, string pCardHolder = "Expedia VirtualCard")
        {
            DateTime lArrival = new DateTime(2027, 3, 10);
            // Adds one PerDayRate per night from the fixed arrival, and the total is the rate
            // times the nights: 2 nights at 120 give 240.
            string lRates = string.Concat(Enumerable.Range(0, pNights).Select(i => "<PerDayRate stayDate=\"" + lArrival.AddDays(i).ToString("yyyy-MM-dd") + "\" baseRate=\"" + pRate + "\"/>"));
            return "<RoomStay roomTypeID=\"" + pRoomCode + "\" ratePlanID=\"BB\"><StayDate arrival=\"2027-03-10\" departure=\"" + lArrival.AddDays(pNights).ToString("yyyy-MM-dd") + "\"/>" +
                "<GuestCount adult=\"" + pAdults + "\"/><PerDayRates>" + lRates + "</PerDayRates><Total amountAfterTaxes=\"" + pRate * pNights + "\"/>" +
                "<PaymentCard cardCode=\"VI\" cardNumber=\"4111222233334444\" expireDate=\"0328\"><CardHolder name=\"" + pCardHolder + "\" country=\"US\"/></PaymentCard></RoomStay>";
        }

        private static void poll()
        {
            // Calls the service's private timer handler by reflection on a new instance, with a
            // null sender and null arguments, so one poll runs on this thread.
            typeof(ExpediaReceive).GetMethod("Timer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new ExpediaReceive(), new object[] { null, null });
        }

        private static bool waitFor(Func<bool> pCondition)
        {
            // Checks up to 100 times at 200 ms intervals, about 20 seconds, then returns the
            // result of one last check.
            for (int i = 0; i < 100 && !pCondition(); i++)
            {
                Thread.Sleep(200);
            }
            return pCondition();
        }

        private bool confirmed(string pType, string pBookingID, string pReservationID)
        {
            // Output is read under a lock and must hold this exact line, with the reservation's
            // Row_ReservationID as the confirm number.
            return waitFor(() => { lock (mStandIns.Output) { return mStandIns.Output.Contains("Confirmed " + pType + " of booking " + pBookingID + " as " + pReservationID); } });
        }

        private string[] mails()
        {
            // Mail files are looked for in the new subfolder of the fixture's mail folder. With no
            // such subfolder the result is an empty array.
            return Directory.Exists(Path.Combine(mStandIns.Mail, "new")) ? Directory.GetFiles(Path.Combine(mStandIns.Mail, "new")) : new string[0];
        }

        private static string reservations(string pWebResNumber, string pColumns)
        {
            // Joins each row's fields with | and the rows with a comma and a space, oldest first,
            // for example 9011|9011, 9012|9013. CONCAT_WS skips NULL fields.
            return sql("SELECT GROUP_CONCAT(CONCAT_WS('|', " + pColumns + ") ORDER BY Row_ReservationID SEPARATOR ', ') FROM SdReservations WHERE WebResNumber = @W", "@W", pWebResNumber);
        }

        private static string charges(string pWebResNumber, string pWhere = "")
        {
            // Gives each charge as Description:Amount:Cancelled in TransactionID order, so both
            // the posting order and the cancel flags show. pWhere extends the filter and must
            // start with AND.
            return sql("SELECT GROUP_CONCAT(CONCAT_WS(':', t.Description, t.Amount, t.Cancelled) ORDER BY t.TransactionID) FROM SdTransactions t JOIN SdReservations r ON r.Row_ReservationID = t.Row_ReservationID WHERE r.WebResNumber = @W" + pWhere, "@W", pWebResNumber);
        }

        #endregion

        [Fact]
        public void StartAndStopUnderMonoServiceAreLogged()
        {
            // Only log rows added after this one count, so rows left by earlier runs don't match.
            string lLastLogID = sql("SELECT COALESCE(MAX(LogID), 0) FROM SdLog");
            string lLock = Path.Combine(mStandIns.Folder, "service.lock");
            string lLogged = "SELECT COUNT(*) FROM SdLog WHERE VenueID = -1 AND LogID > @L AND LogText LIKE @T";
            // -l names the lock file where mono-service writes the process id that the kill below
            // reads.
            Process lService = Process.Start(new ProcessStartInfo("mono-service", "-l:" + lLock + " --debug " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WEB2APIExpediaReceive.exe")) { UseShellExecute = false });
            try
            {
                Assert.True(waitFor(() => sql(lLogged, "@L", lLastLogID, "@T", "%Service Started (Expedia Receive)%") == "1"));
                Thread.Sleep(2000); // mono-service handles SIGTERM only once OnStart has returned
                Process.Start("kill", "-TERM " + File.ReadAllText(lLock).Trim()).WaitForExit();
                Assert.True(lService.WaitForExit(20000));
                Assert.Equal("1", sql(lLogged, "@L", lLastLogID, "@T", "%Service Stopped (Expedia Receive)%"));
            }
            finally
            {
                // Removes only this test's venue -1 rows, which Dispose does not reach because it
                // deletes venues above 900.
                sql("DELETE FROM SdLog WHERE VenueID = -1 AND LogID > @L", "@L", lLastLogID);
            }
        }

        [Fact]
        public void NewBookingBecomesReservationsWithChargesAndIsConfirmed()
        {
            venue(901);
            // T2 books a Double and a Single for two nights. T2X books two Doubles over the same
            // nights, the second without a guest count.
            booking("T2", "Book", 901, roomStay("DBL", 2, 2, 120), roomStay("SGL", 1, 2, 95));
            booking("T2X", "Book", 901, roomStay("DBL", 2, 2, 120), roomStay("DBL", 2, 2, 120).Replace("<GuestCount adult=\"2\"/>", ""));
            poll();

            Assert.Equal("", reservations("T2X", "Row_ReservationID"));// a booking with a room that can't be read takes none of its rooms, and the others go on

            // The Double takes product 9011 and the Single takes 9013. 120 a night less the 30.00
            // breakfast gives 90.00, while the total stays 2 × 120 = 240.00. The Single's room
            // type has no rate name, so its 95.00 stays whole.
            Assert.Equal("9011|9011|2|2027-03-10|2027-03-12|90.00|240.00|1, 9012|9013|1|2027-03-10|2027-03-12|95.00|190.00|1",
                reservations("T2", "ProductTypeID, ProductID, Adults, DateArrival, DateDeparture, PricePerDayUnit, AccommodationTotal, IsActive"));
            // The phone is stored as the country code followed by the number.
            Assert.Equal("Anna Berg 465551234 anna@example.com", sql("SELECT CONCAT_WS(' ', FirstName, LastName, Cell, Email) FROM SdContacts c JOIN SdReservations r ON r.ContactID = c.ContactID WHERE r.WebResNumber = 'T2' LIMIT 1"));
            string lRemarks = reservations("T2", "Remarks");
            // The card holder is Expedia's virtual card, so the card details follow the special
            // request in the remarks.
            Assert.Contains("Late arrival\nVirtual Card Details:\nCard Type - Visa\nCard Number - 4111222233334444\nExpire Date - 0328\n", lRemarks);
            Assert.Equal("90.00,90.00,95.00,95.00", sql("SELECT GROUP_CONCAT(n.AmountAfterTax ORDER BY n.Row_ReservationID, n.EffectiveDate) FROM SdReservationRates n JOIN SdReservations r ON r.Row_ReservationID = n.Row_ReservationID WHERE r.WebResNumber = 'T2'"));
            Assert.Equal("Accommodation:90.00:0,Breakfast:30.00:0,Accommodation:90.00:0,Breakfast:30.00:0,Accommodation:95.00:0,Accommodation:95.00:0", charges("T2"));
            foreach (string lReservationID in reservations("T2", "Row_ReservationID").Split(new[] { ", " }, StringSplitOptions.None))
            {
                // Each room is confirmed separately, with its own row key as the confirm number.
                Assert.True(confirmed("Book", "T2", lReservationID));
            }
            // A completed poll stores the venue's last poll time under a value name that includes
            // the venue.
            Assert.NotNull(Registry.LocalMachine.OpenSubKey("SOFTWARE\\Lordalia\\CRS").GetValue("ExpediaLastPoll901"));
        }

        [Fact]
        public void ModifiedBookingUpdatesItsReservationsAndCancelsARoomNoLongerBooked()
        {
            venue(901);
            booking("T3", "Book", 901, roomStay("DBL", 2, 2, 120), roomStay("SGL", 1, 2, 95));
            poll();
            string lBooked = reservations("T3", "Row_ReservationID, ReservationID");

            booking("T3", "Modify", 901, roomStay("DBL", 2, 3, 100));
            poll();

            // The Modify updates the existing rows instead of adding new ones.
            Assert.Equal(lBooked, reservations("T3", "Row_ReservationID, ReservationID"));
            string[] lIDs = reservations("T3", "Row_ReservationID").Split(new[] { ", " }, StringSplitOptions.None);
            // 100 less the 30.00 breakfast gives 70.00, and the departure moves a day later. The
            // Single, no longer booked, becomes inactive with the cancel reason.
            Assert.Equal("2027-03-13|70.00|1, 2027-03-12|95.00|0|Cancelled From Expedia", reservations("T3", "DateDeparture, PricePerDayUnit, IsActive, CancelReason"));
            // The Double's first four charges are cancelled (flag 1), and six open charges follow
            // for the three new nights.
            Assert.Equal("Accommodation:90.00:1,Breakfast:30.00:1,Accommodation:90.00:1,Breakfast:30.00:1,Accommodation:70.00:0,Breakfast:30.00:0,Accommodation:70.00:0,Breakfast:30.00:0,Accommodation:70.00:0,Breakfast:30.00:0",
                charges("T3", " AND r.Row_ReservationID = " + lIDs[0]));
            Assert.Equal("Accommodation:95.00:1,Accommodation:95.00:1", charges("T3", " AND r.Row_ReservationID = " + lIDs[1]));
            Assert.True(confirmed("Modify", "T3", lIDs[0]));
        }

        [Fact]
        public void CancelledBookingCancelsItsReservations_OrKeepsThemAsNoShow()
        {
            venue(901);
            venue(902, pNoShow: true);
            booking("T4A", "Book", 901, roomStay("DBL", 2, 2, 120));
            booking("T4B", "Book", 902, roomStay("DBL", 2, 2, 120));
            poll();
            booking("T4A", "Cancel", 901);
            booking("T4B", "Cancel", 902);
            poll();

            // A plain cancel makes the row inactive, flags it for cancelling and records the
            // cancel user and reason.
            Assert.Equal("0|0|1|Expedia|Cancelled From Expedia", reservations("T4A", "IsActive, NoShow, CRS_MustBeCanceled, CancelUser, CancelReason"));
            Assert.Equal("4|Cancelled From Expedia|1", sql("SELECT CONCAT_WS('|', COUNT(*), MIN(t.CancelReason), MIN(t.CancelUserID)) FROM SdTransactions t JOIN SdReservations r ON r.Row_ReservationID = t.Row_ReservationID WHERE r.WebResNumber = 'T4A' AND t.Cancelled = 1"));
            Assert.True(confirmed("Cancel", "T4A", reservations("T4A", "Row_ReservationID")));

            // The no-show venue keeps the row active with NoShow set and no cancel flag. It adds
            // the reason to the remarks after a blank line and leaves the charges open.
            Assert.Equal("1|1|0", reservations("T4B", "IsActive, NoShow, CRS_MustBeCanceled"));
            Assert.EndsWith("\n\nCancelled From Expedia", reservations("T4B", "Remarks"));
            Assert.Equal("Accommodation:90.00:0,Breakfast:30.00:0,Accommodation:90.00:0,Breakfast:30.00:0", charges("T4B"));
            Assert.True(confirmed("Cancel", "T4B", reservations("T4B", "Row_ReservationID")));
        }

        [Fact]
        public void UndownloadableBookingIsMailedOnce()
        {
            venue(901);
            // XYZ matches no room type of the venue, so the booking can't be taken.
            booking("T5", "Book", 901, roomStay("XYZ", 2, 1, 120));
            poll();
            poll();

            Assert.Equal("", reservations("T5", "Row_ReservationID"));
            // Headers and body are split at the first blank line; the body is UTF-8 text encoded
            // as base64.
            string[] lParts = File.ReadAllText(Assert.Single(mails())).Split(new[] { "\n\n" }, 2, StringSplitOptions.None);
            // The mail goes to three recipients, among them the venue's AdminEmail.
            Assert.Contains("X-RcptTo: helpdesk@lordalia.example, frontdesk@hotel.example, hothelp@expedia.com", lParts[0]);
            string lBody = Encoding.UTF8.GetString(Convert.FromBase64String(lParts[1]));
            Assert.Contains("Web Ref # : T5\r\n", lBody);
            Assert.Contains("Room code does not match any in the Lordalia System - XYZ", lBody);
        }

        [Fact]
        public void WrongCredentialsSaveNothingAndLogTheErrorWithoutThePassword()
        {
            // The venue's password differs from the one the booking service expects, so retrieval
            // returns an authentication error.
            venue(903, "hunter2x");
            booking("T6", "Book", 903, roomStay("DBL", 2, 1, 120));
            poll();

            Assert.Equal("", reservations("T6", "Row_ReservationID"));
            Assert.Equal("1", sql("SELECT COUNT(*) FROM SdLog WHERE VenueID = 903 AND LogText LIKE 'Error : %Authentication error%'"));
            // The request is logged with its password masked, and the real password appears in no
            // log row.
            Assert.Equal("1", sql("SELECT COUNT(*) FROM SdLog WHERE VenueID = 903 AND LogText LIKE '%<Authentication username=\"lordalia\" password=\"****\"/>%'"));
            Assert.Equal("0", sql("SELECT COUNT(*) FROM SdLog WHERE VenueID = 903 AND LogText LIKE '%hunter2x%'"));
        }

        [Fact]
        public void NoFreeRoomFailsTheSaveUnconfirmed_AndTheLogDropsTheGuestsOwnCard()
        {
            venue(901);
            // Both rooms are Suites, which have no product. The card holders are guest names
            // rather than Expedia's virtual card.
            booking("T7", "Book", 901, roomStay("STE", 2, 1, 120, "Anna Berg"), roomStay("STE", 1, 1, 95, "Bo Berg"));
            poll();

            Assert.Equal("", reservations("T7", "Row_ReservationID"));
            // The log gets one failure row per room and one copy of the booking XML, and the card
            // number appears in no row.
            Assert.Equal("2", sql("SELECT COUNT(*) FROM SdLog WHERE VenueID = 901 AND LogText LIKE '%Web Ref # : T7%Reason : No room specified.%'"));
            Assert.Equal("1", sql("SELECT COUNT(*) FROM SdLog WHERE VenueID = 901 AND LogText LIKE '%<Booking id=\"T7\"%'"));
            Assert.Equal("0", sql("SELECT COUNT(*) FROM SdLog WHERE VenueID = 901 AND LogText LIKE '%4111222233334444%'"));
            // Gives the booking service time to print any confirmation before the check that none
            // came for T7.
            Thread.Sleep(500);
            lock (mStandIns.Output)
            {
                Assert.DoesNotContain(mStandIns.Output, pLine => pLine != null && pLine.Contains("booking T7 "));
            }
            // A failed save leaves the venue's last poll time unset.
            Assert.Null(Registry.LocalMachine.OpenSubKey("SOFTWARE\\Lordalia\\CRS").GetValue("ExpediaLastPoll901"));
        }
    }
}
