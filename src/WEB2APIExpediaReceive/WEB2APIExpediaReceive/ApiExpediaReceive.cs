/*
 * Runs as a Windows service that polls Expedia every three minutes and copies its reservations
 * into local reservation records, one venue at a time. Timer_Elapsed uses mBusy to skip
 * overlapping ticks, loads the venues that have Expedia hotel codes and credentials, and passes
 * each one to retrieveExpediaReservations. That method fetches reservations once per distinct
 * hotel code and sorts each record into a cancel path or a book/modify path. Both paths end in
 * saveRes, which merges fields from any existing row, fills a default contact, saves, and posts
 * transactions. A per-venue last-poll time is written to the registry after each hotel code, as
 * long as no failure has been flagged for the venue so far.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.ServiceProcess;
using System.Data.SqlClient;
using System.Timers;
using SPMS2CRS;
using Microsoft.Win32;

namespace WEB2APIExpediaReceive
{
    /// <summary>
    /// Service class whose only work happens on timer ticks; OnStart just logs and starts the
    /// timer.
    /// </summary>
    public class ExpediaReceive : ServiceBase
    {
        /// <summary>
        /// Set for the whole of a tick so that a later Elapsed event, raised on a thread-pool
        /// thread while a slow pass is still running, returns at once instead of processing the
        /// same venues twice.
        /// </summary>
        private bool mBusy;
        /// <summary>
        /// Created in InitializeComponent and released in Dispose.
        /// </summary>
        private IContainer components;

        public ExpediaReceive()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Venue id -1 is used for service-level log entries here and in the outer catch of
            // Timer_Elapsed.
            SdlDB.APIWriteLog(-1, new Exception("Service Started (Expedia Receive)"), SdlDB.LogType.Expedia);

            // Interval is 60000 * 3 = 180000 ms, so the first poll happens three minutes after
            // start, not at start, and AutoReset keeps it repeating.
            System.Timers.Timer lTimer = new System.Timers.Timer();
            lTimer.Elapsed += new ElapsedEventHandler(this.Timer_Elapsed);
            lTimer.Interval = 60000 * 3; /* 3 minutes */
            lTimer.Enabled = true;
            lTimer.Start();
        }

        protected override void OnStop()
        {
            SdlDB.APIWriteLog(-1, new Exception("Service Stopped (Expedia Receive)"), SdlDB.LogType.Expedia);
        }

        /// <summary>
        /// Reads the value named "ExpediaLastPoll" plus the venue id (venue 12 gives
        /// "ExpediaLastPoll12"), creating the subkey if needed, and returns the current time when
        /// the key or value is missing.
        /// </summary>
        private DateTime getExpediaLastPoll(int venueID)
        {
            DateTime returnDate = DateTime.Now;
            RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Lordalia\\CRS", true);
            if (key == null)
                key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Lordalia\\CRS");
            if (key != null)
            {
                object lastPoll = key.GetValue("ExpediaLastPoll" + venueID.ToString());
                // setExpediaLastPoll stores a DateTime, which SetValue writes as text, so
                // Convert.ToDateTime parses it back under the current culture.
                if (lastPoll != null) returnDate = Convert.ToDateTime(lastPoll);
            }
            return returnDate;
        }

        /// <summary>
        /// Writes under the same subkey and value-name scheme that getExpediaLastPoll reads.
        /// </summary>
        private void setExpediaLastPoll(int venueID, DateTime nextPoll)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Lordalia\\CRS", true);
            if (key == null)
                key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Lordalia\\CRS");
            if (key != null)
                key.SetValue("ExpediaLastPoll" + venueID.ToString(), nextPoll);
        }

        /// <summary>
        /// One polling pass over all qualifying venues.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (mBusy)
            {
                return;
            }

            mBusy = true;
            try
            {
                // Get all the venues that have Expedia hotel codes and Expedia credentials
                List<SdlVenues.APIVenue> lVenueList = SdlVenues.loadAPIVenues("WHERE VenueID IN (SELECT VenueID FROM SdRoomTypes WHERE ExpediaHotelCode IS NOT NULL AND ExpediaHotelCode <> '?') AND ExpediaUserName IS NOT NULL AND ExpediaPassword IS NOT NULL");
                // A null list means no venues are polled on this tick.
                if (lVenueList != null)
                {
                    foreach (SdlVenues.APIVenue lVenue in lVenueList)
                    {
                        // Each venue gets its own try, so one venue's exception is logged under
                        // its id and the loop goes on to the next venue.
                        try
                        {
                            this.retrieveExpediaReservations(lVenue);
                        }
                        catch (Exception lException)
                        {
                            SdlDB.APIWriteLog(lVenue.VenueID, lException, SdlDB.LogType.Expedia);
                        }
                    }
                }
            }
            catch (Exception lException)
            {
                SdlDB.APIWriteLog(-1, lException, SdlDB.LogType.Expedia);
            }
            finally
            {
                // Cleared in finally so that a failure while loading venues cannot leave every
                // later tick skipped.
                mBusy = false;
            }
        }

        /// <summary>
        /// Fetches and applies all Expedia reservations for one venue. Failures inside the pass are
        /// logged under the venue id and end the pass for its remaining hotel codes.
        /// </summary>
        private void retrieveExpediaReservations(SdlVenues.APIVenue pVenue)
        {
            try
            {
                // Shared by all hotel codes of the venue; once any save or cancel fails, it stays
                // set and stops the last-poll write for every later hotel code.
                bool error = false;
                // Taken before any retrieval, so the stored poll time marks the start of this
                // pass.
                DateTime dtCurrentPolling = DateTime.Now;
                // Web reservation numbers already handled by the book/modify path, so a multi-room
                // booking returned as several records is processed once.
                List<string> resNumberList = new List<string>();
                // Filled through ref by Expedia.RetrieveReservation and reused for each hotel
                // code.
                ArrayList reservations = null;
                List<SdlRoomType.RoomInfo> rooms = SdlRoomType.GetRoomInfos(SdlReservation.SyncType.Expedia, pVenue.VenueID, -1, true);// Get all rooms that has an expedia hotel code
                if (rooms != null && rooms.Count > 0)
                {
                    // Deduplicates hotel codes; rooms with codes A, A and B lead to two retrieval
                    // calls.
                    List<string> addedHotelcodes = new List<string>();
                    for (int i = 0; i < rooms.Count; i++)// Loop through every distinct expedia hotelcode
                    {
                        if (!addedHotelcodes.Contains(rooms[i].HotelCode))
                        {
                            addedHotelcodes.Add(rooms[i].HotelCode);
                            // The full room list is passed for every hotel code, not only the
                            // rooms with that code.
                            if (Expedia.RetrieveReservation(pVenue, ref reservations, rooms[i].HotelCode, rooms) &&
                                reservations != null &&
                                reservations.Count > 0)// call to retrieve reservations from Expedia
                            {
                                foreach (SdlReservation newRes in reservations)
                                {
                                    // Cancel records and records with a null status always enter;
                                    // other records enter only when their web number is new. A
                                    // null status then falls through to the book/modify branch.
                                    if (newRes.ReservationStatus == null || newRes.ReservationStatus.Contains("Cancel") || !resNumberList.Contains(newRes.WebResNumber))
                                    {
                                        if (newRes.ReservationStatus != null && newRes.ReservationStatus.Contains("Cancel"))// Get all the reservations that need to be cancelled
                                        {
                                            if (!String.IsNullOrEmpty(newRes.WebResNumber))
                                            {
                                                List<SdlReservation> canResList = SdlReservation.GetReservationsByWebResNum(pVenue.VenueID, SdlDB.ChannelID.Expedia, newRes.WebResNumber);
                                                if (canResList != null && canResList.Count > 0)
                                                {
                                                    foreach (SdlReservation canRes in canResList)
                                                    {
                                                        // In no-show mode the reservation stays active with
                                                        // its transactions untouched; remarks "" become
                                                        // "Cancelled From Expedia", and "Late" becomes
                                                        // "Late\n\nCancelled From Expedia".
                                                        if (pVenue.SaveCancelAsNoShow)
                                                        {
                                                            canRes.NoShow = true;
                                                            canRes.Remarks = canRes.Remarks + (String.IsNullOrEmpty(canRes.Remarks) ? "" : "\n\n") + "Cancelled From Expedia";
                                                        }
                                                        else if (SdlTransaction.CancelAllTransactions(canRes.Row_ReservationID, "Cancelled From Expedia", SdlDB.LordaliaUserID, false, false, true))
                                                        {
                                                            // Only reached after every transaction was
                                                            // cancelled; the row is then deactivated and flagged
                                                            // for CRS cancellation.
                                                            canRes.IsActive = false;
                                                            canRes.CRS_MustBeCanceled = true;
                                                            canRes.CancelAmendedDate = DateTime.Now;
                                                            canRes.CancelUser = "Expedia";
                                                            canRes.CancelReason = "Cancelled From Expedia";
                                                        }
                                                        else
                                                        {
                                                            // Skips the save and the notification for this row
                                                            // only; the remaining rows of the same booking are
                                                            // still processed.
                                                            error = true;
                                                            continue;
                                                        }

                                                        // Expedia is told of the cancellation only after the
                                                        // local save succeeds, using the incoming record's
                                                        // hotel code.
                                                        if (saveRes(canRes, null, pVenue))
                                                        {
                                                            Expedia.notifyExpedia(pVenue, canRes.WebResNumber, Expedia.BookingType.Cancel, canRes.Row_ReservationID, newRes.HotelCode);
                                                        }
                                                        else
                                                        {
                                                            error = true;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            int newInd = 0;
                                            // Recorded before processing, so later records in the
                                            // outer loop with this number are skipped by the check
                                            // above.
                                            resNumberList.Add(newRes.WebResNumber);
                                            List<SdlReservation> olderResList = SdlReservation.GetReservationsByWebResNum(pVenue.VenueID, SdlDB.ChannelID.Expedia, newRes.WebResNumber, true);// Get all the existing reservations for this web reservation number
                                            // Walks the whole batch again to collect every room
                                            // record sharing this web number, so multi-room
                                            // bookings are saved together.
                                            foreach (SdlReservation innerReservation in reservations)// Loop through all the reservations retrieved for this hotelcode
                                            {
                                                if (innerReservation.Adults != -2 && innerReservation.WebResNumber == newRes.WebResNumber)// Check if it must not be excluded and the same webres number as the parent loop
                                                {
                                                    // Cleared so that the record carries no existing row
                                                    // id unless a match is found below.
                                                    innerReservation.Row_ReservationID = -1;
                                                    SdlReservation oldRes = null;
                                                    if (olderResList != null && olderResList.Count > 0)
                                                    {
                                                        // Every row in olderResList was loaded by this web
                                                        // number, so the first remaining row is taken.
                                                        // Because saved rows are removed below, incoming
                                                        // rooms 1 and 2 pair with existing R1 and R2, and R3
                                                        // is left for cancellation.
                                                        for (int oldInd = 0; oldInd < olderResList.Count; oldInd++)
                                                        {
                                                            if (olderResList[oldInd].WebResNumber == innerReservation.WebResNumber)// Check if there is an existing reservation to modify
                                                            {
                                                                innerReservation.Row_ReservationID = olderResList[oldInd].Row_ReservationID;
                                                                oldRes = olderResList[oldInd];
                                                                break;
                                                            }
                                                        }
                                                    }
                                                    // oldRes supplies the room, status and reference
                                                    // that saveRes carries over.
                                                    if (saveRes(innerReservation, oldRes, pVenue))
                                                    {
                                                        newInd++;
                                                        if (olderResList != null)
                                                            olderResList.RemoveAll(res => res.Row_ReservationID == innerReservation.Row_ReservationID);
                                                        // The notification type comes from the status text:
                                                        // Modify is checked before Book, and a status with
                                                        // neither word sends no notification.
                                                        if (innerReservation.ReservationStatus != null && innerReservation.ReservationStatus.Contains("Modify"))
                                                        {
                                                            Expedia.notifyExpedia(pVenue, innerReservation.WebResNumber, Expedia.BookingType.Modify, innerReservation.Row_ReservationID, innerReservation.HotelCode);
                                                        }
                                                        else if (innerReservation.ReservationStatus != null && innerReservation.ReservationStatus.Contains("Book"))
                                                        {
                                                            Expedia.notifyExpedia(pVenue, innerReservation.WebResNumber, Expedia.BookingType.Book, innerReservation.Row_ReservationID, innerReservation.HotelCode);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        error = true;
                                                    }
                                                }
                                            }
                                            if (olderResList != null && olderResList.Count > 0)// Reservations left in this list must be cancelled
                                            {
                                                foreach (SdlReservation olderRes in olderResList)
                                                {
                                                    // Stale rows are deactivated only when their
                                                    // transactions cancel; if that call returns false,
                                                    // the row is left as it is.
                                                    if (SdlTransaction.CancelAllTransactions(olderRes.Row_ReservationID, "Cancelled From Expedia", SdlDB.LordaliaUserID, false, false, true))
                                                    {
                                                        olderRes.IsActive = false;
                                                        olderRes.CRS_MustBeCanceled = true;
                                                        olderRes.CancelAmendedDate = DateTime.Now;
                                                        olderRes.CancelUser = "Expedia";
                                                        olderRes.CancelReason = "Cancelled From Expedia";

                                                        // These removals send no notification to Expedia.
                                                        if (!saveRes(olderRes, null, pVenue))
                                                        {
                                                            error = true;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // Runs after each hotel code, so a venue with two codes may write the
                            // same timestamp twice.
                            if (!error)
                            {
                                setExpediaLastPoll(pVenue.VenueID, dtCurrentPolling);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SdlDB.APIWriteLog(pVenue.VenueID, ex, SdlDB.LogType.Expedia);
            }
        }

        /// <summary>
        /// Prepares and saves one reservation and returns whether save() succeeded. Posting
        /// failures after a successful save are logged but do not change the result.
        /// </summary>
        private bool saveRes(SdlReservation newRes, SdlReservation pOldRes, SdlVenues.APIVenue pVenue)
        {
            // When updating an existing row, its status is kept, and its room is kept only when
            // the room type is unchanged; otherwise the incoming ProductID stands.
            if (pOldRes != null && pOldRes.Row_ReservationID > 0)
            {
                if (pOldRes.ProductTypeID == newRes.ProductTypeID)// Check if it is the same room type
                {
                    newRes.ProductID = pOldRes.ProductID;// Set the ProductID to the oldres' ProductID
                }
                newRes.ReservationStatusID = pOldRes.ReservationStatusID;
            }
            if (pOldRes != null && pOldRes.ReservationID > 0)// Set the old LordaliaReference to preserve it (Modify)
            {
                newRes.ReservationID = pOldRes.ReservationID;
            }
            // Tries a stored contact through load(10) and otherwise builds one with the last name
            // "Unspecified", so the save always has at least one contact.
            if (newRes.Contacts == null || newRes.Contacts.Length == 0)
            {
                SdlContact contact = new SdlContact();
                if (!contact.load(10))
                {
                    contact = new SdlContact();
                    contact.LastName = "Unspecified"; // Contact must have at least a last name
                }
                newRes.addContact(contact);
            }
            // Keeps the first 10 characters, so "UNITED KINGDOM" becomes "UNITED KIN".
            if (newRes.Contacts != null && newRes.Contacts.Length >= 1 && !String.IsNullOrEmpty(newRes.Contacts[0].AddressCode) && newRes.Contacts[0].AddressCode.Length > 10)// Patch to truncate long country codes (ex. IRELAND)
            {
                newRes.Contacts[0].AddressCode = newRes.Contacts[0].AddressCode.Substring(0, 10);
            }

            bool saveSuccess = newRes.save();
            if (!saveSuccess)
            {
                // Collects the reservation's key fields into one log message for a failed save.
                string errString = "Could not save reservation.";
                errString += "\n\nLO # : " + newRes.VenueID.ToString();
                errString += "\nDate : " + DateTime.Now.ToString();
                errString += "\nArrival : " + newRes.DateArrival.ToShortDateString();
                errString += "\nDeparture : " + newRes.DateDeparture.ToShortDateString();
                errString += "\nWeb Ref # : " + newRes.WebResNumber;
                errString += "\nProductID : " + newRes.ProductID.ToString();
                errString += "\nProductTypeID : " + newRes.ProductTypeID.ToString();
                errString += "\nContact : " + (newRes.Contacts == null || newRes.Contacts.Length == 0 ? "None" : newRes.Contacts[0].getDisplayName());

                // Only the first matching reason is added, checked in this order; when none
                // matches, the message has no Reason line.
                if (newRes.VenueID <= 0)
                {
                    errString += "\n\nReason : No LO # specified.";
                }
                else if (newRes.Contacts == null)
                {
                    errString += "\n\nReason : No contact specified.";
                }
                else if (newRes.Contacts.Length == 0)
                {
                    errString += "\n\nReason : No contacts specified.";
                }
                else if (newRes.ProductID <= 0)
                {
                    errString += "\n\nReason : No room specified.";
                }
                SdlDB.APIWriteLog(newRes.VenueID, new Exception(errString), SdlDB.LogType.Expedia);
            }
            else
            {
                // Transactions are posted only for non-cancel statuses; a null status also skips
                // posting.
                if (newRes.ReservationStatus != null && !newRes.ReservationStatus.Contains("Cancel"))
                {
                    try
                    {
                        if (newRes.ReservationStatus != null && newRes.ReservationStatus.Contains("Modify")) // Cancel previously created transactions
                        {
                            SdlTransaction.CancelAllTransactions(newRes.Row_ReservationID, "Cancelled From Expedia", SdlDB.LordaliaUserID, false, false, true);
                        }
                        SdlTransaction.ChargeIntegrators(newRes, pVenue, false); // Post Transactions
                    }
                    catch (Exception ex)
                    {
                        // Posting errors are logged here so that a saved reservation is still
                        // reported as saved.
                        SdlDB.APIWriteLog(newRes.VenueID, ex, SdlDB.LogType.Expedia);
                    }
                }
            }
            return saveSuccess;
        }

        /// <summary>
        /// Standard disposal of the component container, followed by the base service cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the container that Dispose releases and sets the service name reported to the
        /// service control manager.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "ExpediaReceive1";
        }
    }
}
